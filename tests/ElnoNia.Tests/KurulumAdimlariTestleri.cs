/*
 * Runs the fresh install's steps one at a time by calling MainForm's private methods through
 * Arayuz, with each test opening a main window for one edition year through Ortam.AnaPencere and
 * closing it with Ortam.Kapat. Every test starts and ends with Ortam.Temizle and owns a unique
 * temp folder, so program folders, registry keys and scratch scripts stay within one test. Shell
 * scripts written by Betik play the setup programs: they record their arguments or pick an exit
 * code. Assertions read the log box, the state file, the registry and the KurulumHatasi reason.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace ElnoNia.Tests
{
    /// <summary>
    /// The fresh install's steps, run from their own methods (a whole fresh run stops under Mono at
    /// the disk check, whose Environment.SystemDirectory is empty), and the rules they rest on.
    /// </summary>
    public class KurulumAdimlariTestleri : IDisposable
    {
        /// <summary>
        /// A unique folder per test class instance. xUnit builds a new instance for each test, so
        /// each test gets a folder of its own, which Dispose deletes recursively.
        /// </summary>
        readonly string gecici = Path.Combine(Path.GetTempPath(), "adimlar_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Cleanup runs before the test as well as after it, so state left by a run that ended
        /// before Dispose cannot affect this one.
        /// </summary>
        public KurulumAdimlariTestleri() { Ortam.Temizle(); Directory.CreateDirectory(gecici); }
        public void Dispose() { Ortam.Temizle(); Directory.Delete(gecici, true); }

        /// <summary>An executable shell script standing for a setup program of the test's own.</summary>
        static string Betik(string klasor, string ad, string govde)
        {
            // Creates the folder first, so callers can name a subfolder that does not exist yet.
            Directory.CreateDirectory(klasor);
            string yol = Path.Combine(klasor, ad);
            File.WriteAllText(yol, "#!/bin/sh\n" + govde + "\n");
            // Waits for chmod to finish so the script can be started as soon as it is returned.
            // The path is quoted so spaces in the temp path survive the shell.
            Process.Start("chmod", "+x \"" + yol + "\"").WaitForExit();
            return yol;
        }

        static Task<bool> Indir(MainForm f, string url, string hedef)
        {
            // Passes the label "İndirme" and the fixed arguments 1 and false. The tests expect
            // true only when a valid cached file is reused, and false after a fresh download.
            return (Task<bool>)Arayuz.Cagir(f, "IndirVeyaOnbellektenAsync", url, hedef, "İndirme", 1, false);
        }

        [Fact]
        public void Yeni_kurulum_medyayi_hazirlar_ve_sql_kurar()
        {
            Arayuz.Calistir(async () =>
            {
                MainForm f = await Ortam.AnaPencere("2022");
                string onbellek = Arayuz.Alan<string>(f, "onbellekKlasoru");
                // All three paths sit inside the form's private cache folder: the downloader, the
                // folder for the downloaded package, and the folder for the extracted files.
                string boot = Path.Combine(onbellek, "SQL2022-SSEI-Expr.exe"), media = Path.Combine(onbellek, "SQLMedia"), extract = Path.Combine(onbellek, "SQLExtract");
                Directory.CreateDirectory(onbellek);
                // The cache starts empty, so this is a fresh download and false is expected.
                Assert.False(await Indir(f, Surum.SqlUrl, boot));

                // The bootstrapper downloads the package into SQLMedia; it is extracted into SQLExtract.
                string setup = await (Task<string>)Arayuz.Cagir(f, "KurulumMedyasiHazirlaAsync", boot, media, extract, null);
                // A null package argument means no pre-verified package. The step must end with
                // setup.exe at the top of the extract folder, with the package in SQLMedia and the
                // tamam.txt marker written next to the extraction.
                Assert.Equal(Path.Combine(extract, "setup.exe"), setup);
                Assert.True(File.Exists(Path.Combine(media, "SQLEXPR_x64_ENU.exe")));
                Assert.True(File.Exists(Path.Combine(extract, "tamam.txt")));

                // A verified cached package and a marked extraction are reused.
                string paket = (string)Arayuz.Cagir(f, "GecerliSqlPaketiBul", media);
                // The package path that GecerliSqlPaketiBul returns is passed back in. The second
                // run must return the same setup path and log the reuse instead of extracting
                // again.
                Assert.Equal(setup, await (Task<string>)Arayuz.Cagir(f, "KurulumMedyasiHazirlaAsync", boot, media, extract, paket));
                Assert.Contains("Önceden açılmış kurulum dosyaları kullanılıyor: " + extract, Ortam.LogMetni(f));

                // A package that leaves no setup.exe.
                string bosPaket = Betik(gecici, "SQLEXPR_x64_ENU.exe", "exit 0");
                var hata = await Assert.ThrowsAsync<KurulumHatasi>(() => (Task<string>)Arayuz.Cagir(f, "KurulumMedyasiHazirlaAsync", boot, media, Path.Combine(gecici, "bos"), bosPaket));
                Assert.StartsWith("Microsoft indirme aracı başarılı göründü ancak SQL Server kurulum programı (setup.exe) bulunamadı", hata.Neden);

                // SQL setup registers the instance and records the stage.
                Arayuz.AlanYaz(f, "instance", "ERP12");
                await (Task)Arayuz.Cagir(f, "SqlKurAsync", setup);
                // The state file is expected with \n line ends, with the stage first, then the
                // instance, then SaVarsayilan=1.
                Assert.Contains("Asama=SqlKuruldu\nInstance=ERP12\nSaVarsayilan=1", File.ReadAllText(Ortam.DurumDosyasi("2022")));
                Assert.Contains("Çalıştırılıyor: " + setup + " /Q /ACTION=Install", Ortam.LogMetni(f));
                // Installing must leave a value named after the instance under the SQL
                // instance-names key.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Ortam.InstanceAnahtari))
                    Assert.NotNull(k.GetValue("ERP12"));
                Ortam.Kapat(f);
            });
        }

        [Fact]
        public void Sql_kurulumu_guncelleme_denetimi_hatasinda_denetimsiz_tekrar_denenir()
        {
            string cagrilar = Path.Combine(gecici, "cagrilar.txt");
            // The script appends its whole argument line to cagrilar.txt. When the arguments
            // contain UpdateEnabled=True it prints an update error and exits 1, and otherwise it
            // exits 0. A correct run therefore makes exactly two calls.
            string setup = Betik(gecici, "setup.exe",
                "printf '%s\\n' \"$*\" >> \"" + cagrilar + "\"\ncase \"$*\" in *UpdateEnabled=True*) echo 'Error result: UpdateResult 0x84B40003'; exit 1;; esac\nexit 0");
            Arayuz.Calistir(async () =>
            {
                MainForm f = await Ortam.AnaPencere("2019");
                // Only the cache folder is created, because no download happens here. The setup
                // program is the script itself.
                Directory.CreateDirectory(Arayuz.Alan<string>(f, "onbellekKlasoru"));
                Arayuz.AlanYaz(f, "instance", "ERP12_7");
                await (Task)Arayuz.Cagir(f, "SqlKurAsync", setup);
                string[] satirlar = File.ReadAllLines(cagrilar);
                Assert.Equal(2, satirlar.Length);
                Assert.EndsWith("/UpdateEnabled=True", satirlar[0]);
                Assert.EndsWith("/UpdateEnabled=False", satirlar[1]);
                Assert.Contains("güncelleme denetimi kapalı olarak otomatik tekrar kuruluyor", Ortam.LogMetni(f));
                Assert.StartsWith("Asama=SqlKuruldu", File.ReadAllText(Ortam.DurumDosyasi("2019")));
                Ortam.Kapat(f);
            });
        }

        [Fact]
        public void Indirme_onbellegi_dogrular_gecersizi_yeniden_indirir_yeni_gecersizi_siler()
        {
            // The file served for the 2017 download, inside the folder named by ELNONIA_SUNUCU.
            // The finally block copies the 2019 file back over it, so later tests download a valid
            // file again.
            string sunulan = Path.Combine(Ortam.Sunucu, "SQL2017-SSEI-Expr.exe");
            try
            {
                Arayuz.Calistir(async () =>
                {
                    MainForm f = await Ortam.AnaPencere("2017");
                    string hedef = Path.Combine(gecici, "boot.exe");
                    // "yarım" has 5 characters but is 6 bytes in UTF-8, because ı takes two bytes.
                    // That is the "6 bayt" the log must report.
                    File.WriteAllText(hedef, "yarım");
                    Assert.False(await Indir(f, Surum.SqlUrl, hedef));
                    Assert.Contains("Önbellekteki dosya kullanılamaz (dosya çok küçük (6 bayt)); yeniden indirilecek.", Ortam.LogMetni(f));
                    // The first call replaced the cached file with a valid download, so this call
                    // reuses it and returns true.
                    Assert.True(await Indir(f, Surum.SqlUrl, hedef));

                    // The server now hands out an unsigned file: it is deleted and reported.
                    File.Copy(typeof(Uri).Assembly.Location, sunulan, true);
                    // Removes the valid cached copy so the next call has to download again instead
                    // of reusing it.
                    File.Delete(hedef);
                    var hata = await Assert.ThrowsAsync<KurulumHatasi>(() => Indir(f, Surum.SqlUrl, hedef));
                    Assert.StartsWith("İndirilen dosya doğrulanamadı: dijital imza geçersiz", hata.Neden);
                    // A file that fails verification must not be left behind, or a later run could
                    // pick it up from the cache.
                    Assert.False(File.Exists(hedef));
                    Ortam.Kapat(f);
                });
            }
            finally
            {
                File.Copy(Path.Combine(Ortam.Sunucu, "SQL2019-SSEI-Expr.exe"), sunulan, true);
            }
        }

        [Fact]
        public void Indirme_yalnizca_gecici_hatalarda_tekrar_denenir()
        {
            // WebRequest.DefaultWebProxy is process-wide, so it is saved here and restored in
            // finally; otherwise every later download would go through the dead proxy.
            IWebProxy vekil = WebRequest.DefaultWebProxy;
            try
            {
                Arayuz.Calistir(async () =>
                {
                    MainForm f = await Ortam.AnaPencere("2017");
                    string hedef = Path.Combine(gecici, "x.exe");
                    // A 404 counts as a permanent failure: the error carries the status and no
                    // retry line may be logged.
                    var kalici = await Assert.ThrowsAsync<KurulumHatasi>(() => (Task)Arayuz.Cagir(f, "DownloadAsync", "https://aka.ms/yok", hedef, "Kalıcı", 1, false));
                    Assert.Contains("(HTTP 404)", kalici.Neden);
                    Assert.DoesNotContain("Kalıcı: tekrar deneniyor", Ortam.LogMetni(f));

                    // Nothing listens on the proxy's port: a connect failure is tried three times.
                    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
                    var gecicisi = await Assert.ThrowsAsync<KurulumHatasi>(() => (Task)Arayuz.Cagir(f, "DownloadAsync", "https://aka.ms/ssmsfullsetup", hedef, "Geçici", 1, false));
                    Assert.Contains("bağlantı kurulamadı", gecicisi.Neden);
                    // "(3/3)" is the last retry line, so a connect failure is attempted three more
                    // times before KurulumHatasi is raised.
                    Assert.Contains("Geçici: tekrar deneniyor (3/3)", Ortam.LogMetni(f));
                    Ortam.Kapat(f);
                });
            }
            finally
            {
                WebRequest.DefaultWebProxy = vekil;
            }
        }

        [Fact]
        public void En_uygun_setup_en_sig_ve_x64_disi_olandir()
        {
            // FindBestSetupExe is static, so it is called on the type, searching below the temp
            // folder. An empty folder gives null.
            Func<string> bul = () => (string)Arayuz.Cagir(typeof(MainForm), "FindBestSetupExe", gecici);
            Assert.Null(bul());
            foreach (string yol in new[] { "a/b/setup.exe", "x64/setup.exe", "a/setup.exe" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(gecici, yol)));
                File.WriteAllText(Path.Combine(gecici, yol), "");
            }
            // Of the candidates at depth 2, depth 1 under x64 and depth 1 under a, the expected
            // pick is the shallowest one not under x64.
            Assert.Equal(Path.Combine(gecici, "a", "setup.exe"), bul());
            File.WriteAllText(Path.Combine(gecici, "setup.exe"), "");
            // A setup.exe directly in the searched folder is shallower still and wins over
            // a/setup.exe.
            Assert.Equal(Path.Combine(gecici, "setup.exe"), bul());
        }

        [Fact]
        public void Durum_dosyasi_okunurken_kurallar()
        {
            Arayuz.Calistir(async () =>
            {
                MainForm f = await Ortam.AnaPencere("2025");
                // KaldigiYerdenInstance reads the state file of the edition chosen in AnaPencere
                // (2025 here).
                Func<string> oku = () => (string)Arayuz.Cagir(f, "KaldigiYerdenInstance");

                // Not registered: the state is dropped.
                Ortam.DurumYaz("2025", "Asama=SqlKuruldu\r\nInstance=ERP12_4\r\n");
                // The state names ERP12_4, but no such value exists under the instance-names key.
                // The result is null and the file is deleted.
                Assert.Null(oku());
                Assert.False(File.Exists(Ortam.DurumDosyasi("2025")));

                // Registered, a line without '=' ignored, a custom password not known.
                Ortam.Kaydet(Ortam.InstanceAnahtari, "ERP12_4", "MSSQL17.ERP12_4");
                Ortam.DurumYaz("2025", "Asama=SqlKuruldu\r\nkayıt\r\nInstance=ERP12_4\r\nSaVarsayilan=0\r\n");
                Assert.Equal("ERP12_4", oku());
                // SaVarsayilan=0 makes SaGosterim report a password set in the earlier install
                // instead of showing one.
                Assert.Equal("önceki kurulumda belirlenen şifre", Arayuz.Cagir(f, "SaGosterim"));

                // A repeated key or a missing Instance gives nothing and leaves the file.
                Ortam.DurumYaz("2025", "Asama=SqlKuruldu\r\nAsama=SqlKuruldu\r\nInstance=ERP12_4\r\n");
                Assert.Null(oku());
                Ortam.DurumYaz("2025", "Asama=SqlKuruldu\r\n");
                Assert.Null(oku());
                // Unlike an unregistered instance, malformed content leaves the state file in
                // place.
                Assert.True(File.Exists(Ortam.DurumDosyasi("2025")));
                Ortam.Kapat(f);
            });
        }
    }
}
