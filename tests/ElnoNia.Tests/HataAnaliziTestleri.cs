/*
 * Checks how HataAnalizi turns download errors, failed process starts, SQL Server and Management
 * Studio setup results, and unexpected exceptions into a KurulumHatasi. That result carries a
 * reason (Neden), suggested solutions (Cozumler), technical text (Teknik) and sometimes an extra
 * log folder. The tests also check the reasons ImzaKontrol gives when it judges a file's
 * Authenticode signer. Each test gets its own temporary folder, made current for the test, and a
 * chosen SQL Server version; Dispose restores the previous folder and deletes the temporary one.
 * Many assertions match only the opening of the reason text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace ElnoNia.Tests
{
    public class HataAnaliziTestleri : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format is 32 hex digits without hyphens, so each instance gets its own
        /// folder.
        /// </summary>
        readonly string gecici = Path.Combine(Path.GetTempPath(), "hata_" + Guid.NewGuid().ToString("N"));
        readonly string eskiKlasor = Environment.CurrentDirectory;

        public HataAnaliziTestleri()
        {
            Directory.CreateDirectory(gecici);
            // Program Files is empty under Mono, so the setup log folder is relative to this.
            Environment.CurrentDirectory = gecici;
            // The Summary.txt test below expects the setup log for this chosen version under the
            // 160 folder.
            Surum.Sec(Surum.Tumu[2]);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = eskiKlasor;
            Directory.Delete(gecici, true);
        }

        /// <summary>
        /// This makes a real request, so the exception carries an actual HTTP response. The network
        /// must be reachable, and if the request succeeds the helper throws instead of returning.
        /// </summary>
        static WebException Hata404()
        {
            try { using (WebRequest.Create("https://aka.ms/yok").GetResponse()) { } }
            catch (WebException e) { return e; }
            throw new InvalidOperationException("404 beklenirdi");
        }

        static IOException DiskDolu() { return new IOException("disk dolu", unchecked((int)0x80070070)); }

        /// <summary>
        /// A fixed step name and download address are passed with a null target path, and only the
        /// reason is kept.
        /// </summary>
        static string Neden(Exception e) { return HataAnalizi.Indirme(e, "İndirme", "https://go.microsoft.com/fwlink/?linkid=2215160", null).Neden; }

        [Fact]
        public void Indirme_hatasi_once_disk_ve_erisim_sonra_durum_ve_http_koduna_gore()
        {
            // Inner exceptions are checked first: a disk or access failure wins even when the
            // outer status is ConnectFailure or ReceiveFailure.
            Assert.StartsWith("Dosya indirilirken disk doldu", Neden(new WebException("x", DiskDolu(), WebExceptionStatus.ConnectFailure, null)));
            Assert.StartsWith("İndirilen dosya diske yazılamadı", Neden(new WebException("x", new UnauthorizedAccessException(), WebExceptionStatus.ReceiveFailure, null)));
            Assert.StartsWith("Microsoft sunucusunun adresi (go.microsoft.com) bulunamadı", Neden(new WebException("x", WebExceptionStatus.NameResolutionFailure)));
            Assert.StartsWith("Windows'ta tanımlı proxy", Neden(new WebException("x", WebExceptionStatus.ProxyNameResolutionFailure)));
            Assert.StartsWith("Microsoft sunucusuna (go.microsoft.com) bağlantı kurulamadı", Neden(new WebException("x", WebExceptionStatus.ConnectFailure)));
            Assert.StartsWith("İndirme sırasında internet bağlantısı koptu", Neden(new WebException("x", WebExceptionStatus.Timeout)));
            Assert.StartsWith("Microsoft sunucusuyla güvenli (HTTPS / TLS 1.2)", Neden(new WebException("x", WebExceptionStatus.TrustFailure)));
            // A real 404 with a target path gives the link-removed reason and puts the status code
            // into Teknik.
            KurulumHatasi h = HataAnalizi.Indirme(Hata404(), "İndirme", "https://aka.ms/yok", "/tmp/x");
            Assert.StartsWith("Microsoft indirme linkini kaldırmış veya değiştirmiş (HTTP 404)", h.Neden);
            Assert.Contains("HTTP durum kodu: 404", h.Teknik);
            // A null exception still gives a reason, the unknown-error text.
            Assert.Equal("Dosya indirilemedi: bilinmeyen hata", Neden(null));
        }

        [Fact]
        public void Tekrar_denenebilirlik()
        {
            // Only a plain ConnectFailure counts as retryable. A disk error inside it, a trust
            // failure, a real 404, and a ProtocolError with no response do not.
            Assert.False(HataAnalizi.TekrarDenenebilir(new WebException("x", DiskDolu(), WebExceptionStatus.ConnectFailure, null)));
            Assert.False(HataAnalizi.TekrarDenenebilir(new WebException("x", WebExceptionStatus.TrustFailure)));
            Assert.False(HataAnalizi.TekrarDenenebilir(Hata404()));
            Assert.False(HataAnalizi.TekrarDenenebilir(new WebException("x", null, WebExceptionStatus.ProtocolError, null)));
            Assert.True(HataAnalizi.TekrarDenenebilir(new WebException("x", WebExceptionStatus.ConnectFailure)));
        }

        [Fact]
        public void Baslatilamadi_win32_koduna_gore()
        {
            // Each Win32Exception native code picks its own reason. An unlisted code, 1455 here,
            // falls back to a generic "could not start" prefix ending in a colon.
            Func<int, string> neden = kod => HataAnalizi.Baslatilamadi(new Win32Exception(kod), "/x/setup.exe", "Adım").Neden;
            Assert.StartsWith("Kurulum dosyası diskte bulunamadı", neden(3));
            Assert.StartsWith("Kurulum dosyasını çalıştırma izni reddedildi", neden(5));
            Assert.StartsWith("Kurulum dosyası bozuk", neden(216));
            Assert.StartsWith("Windows Defender / antivirüs", neden(225));
            Assert.StartsWith("Bu kurulum adımı yönetici yetkisi gerektiriyor", neden(740));
            Assert.StartsWith("Kurulum dosyası başlatılamadı: ", neden(1455));
        }

        static KurulumHatasi Sql(int kod, string cikti)
        {
            // The start time is now, which is what decides whether a Summary.txt file counts as
            // belonging to this setup.
            return HataAnalizi.SqlKurulum(new ProcessSonucu { ExitCode = kod, Cikti = cikti }, "ERP12", DateTime.Now);
        }

        [Fact]
        public void Sql_kurulum_hatasi_zincir_sirasiyla()
        {
            // Engine start failure: fsutil and the ERRORLOG are read.
            KurulumHatasi motor = Sql(-2061893606, "");
            Assert.Contains("('Wait on the Database Engine recovery handle failed')", motor.Neden);
            Assert.Contains("PhysicalBytesPerSectorForAtomicity", motor.Teknik);
            Assert.Contains("(ERRORLOG bulunamadı: ", motor.Teknik);
            // fsutil's output comes through KomutCiktisi, which reads both streams at once, so a
            // command that fills its error pipe still ends.
            string cikti = null;
            // 200,000 bytes on stderr go well past the default 64 KiB Linux pipe buffer before the
            // single stdout line. The background thread and the 30-second Join turn a hang into a
            // failure instead of a stuck run.
            var komut = new System.Threading.Thread(() => cikti = SistemBilgisi.KomutCiktisi("/bin/sh", "-c \"yes hata | head -c 200000 >&2; echo tamam\"")) { IsBackground = true };
            komut.Start();
            Assert.True(komut.Join(30000));
            Assert.StartsWith("tamam", cikti);
            // Each output also contains text that a later rule would match, so these cases fix the
            // order. Update failure beats pending restart, restart text beats the 1618 in the
            // output, and exit code 1618 beats the disk-space text.
            Assert.StartsWith("SQL Server kurulumu, Microsoft Update üzerinden", Sql(1, "UpdateResult: failed; pending restart").Neden);
            Assert.StartsWith("Windows yeniden başlatma bekliyor", Sql(1, "A pending restart blocks setup (1618).").Neden);
            Assert.StartsWith("Aynı anda başka bir kurulum", Sql(1618, "Not enough disk space.").Neden);
            // The name-in-use case is checked through its second suggested solution, which lists
            // the next free instance names.
            KurulumHatasi ad = Sql(1, "The instance name ERP12 is already in use.");
            Assert.Equal("Bilgisayarı yeniden başlatıp bu programı tekrar çalıştırın; program bir sonraki boş adı (ERP12_2, ERP12_3...) kullanır.", ad.Cozumler[1]);
            // The output also says "access is denied", yet the password rule is checked first and
            // wins.
            Assert.StartsWith("SA şifresi bu bilgisayarın", Sql(1, "The password does not meet policy; access is denied").Neden);
            Assert.StartsWith("SQL Server kurulumu için diskte yeterli boş alan", Sql(1, "There is not enough space; 1603").Neden);
            Assert.StartsWith("Kurulum sırasında bir dosyaya", Sql(1, "Insufficient privileges to start the service.").Neden);
            // With empty output, exit code 1603 alone selects the Windows Installer reason.
            Assert.StartsWith("SQL Server bileşenlerinden biri Windows Installer", Sql(1603, "").Neden);
            // With null output and no Summary.txt, the code is shown in decimal and as eight hex
            // digits, 5 (0x00000005), followed by a note that setup left no message.
            Assert.Equal("SQL Server kurulumu hata verdi (5 (0x00000005)).\r\n\r\nMicrosoft kurulum programı ayrıntılı bir mesaj bırakmadı; teknik detaydaki çıktı satırlarına bakın.", Sql(5, null).Neden);
        }

        [Fact]
        public void Sql_kurulum_hatasi_yalnizca_bu_kurulumun_summary_dosyasini_okur()
        {
            // Because this path is relative, the log folder is created inside gecici.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft SQL Server", "160", "Setup Bootstrap", "Log");
            Directory.CreateDirectory(log);
            string ozet = Path.Combine(log, "Summary.txt");
            // Summary.txt lines: the exit message, the next step, the help link and a feature
            // status.
            File.WriteAllText(ozet, "Overall summary:\r\n  Exit message:   Setup stopped early.\r\n  Next Step:  Run the repair.\r\n  Error help link:  https://go.microsoft.com/help\r\n  Feature: Engine  Status: Failed\r\n");

            KurulumHatasi taze = Sql(5, "");
            // Exit message goes to Neden, Next Step to Cozumler[0], the help link to Cozumler[1],
            // feature lines to Teknik, and the folder to EkLogKlasoru.
            Assert.Equal("SQL Server kurulumu hata verdi (5 (0x00000005)).\r\n\r\nMicrosoft'un mesajı: Setup stopped early.", taze.Neden);
            Assert.Equal("Microsoft'un önerisi: Run the repair.", taze.Cozumler[0]);
            Assert.Equal("Microsoft'un açıklaması için bağlantıyı açın: https://go.microsoft.com/help", taze.Cozumler[1]);
            Assert.Contains("Feature: Engine  Status: Failed", taze.Teknik);
            Assert.Equal(log, taze.EkLogKlasoru);

            // Backdated ten minutes before the run's start, the file counts as another setup's
            // summary and is ignored.
            File.SetLastWriteTime(ozet, DateTime.Now.AddMinutes(-10));
            KurulumHatasi eski = Sql(5, "");
            Assert.Contains("Summary.txt: (bu kuruluma ait Summary.txt bulunamadı)", eski.Teknik);
            Assert.DoesNotContain("Setup stopped early", eski.Neden);
        }

        [Fact]
        public void Ssms_hatasi_cikis_koduna_gore()
        {
            // Every case has the same output, so only the exit code picks the reason.
            Func<int, KurulumHatasi> ssms = kod => HataAnalizi.Ssms(new ProcessSonucu { ExitCode = kod, Cikti = "son satır" });
            Assert.StartsWith("Visual Studio Installer şu anda başka", ssms(1001).Neden);
            Assert.StartsWith("SQL Server Management Studio şu anda açık", ssms(8006).Neden);
            Assert.StartsWith("Bu bilgisayar SSMS'in sistem gereksinimlerini", ssms(8010).Neden);
            // Exit code 8002 gets an exact sentence that carries the code and no more text.
            Assert.Equal("SSMS kurulum ön kontrolü başarısız oldu (Microsoft kodu 8002).", ssms(8002).Neden);
            Assert.StartsWith("SSMS kurulumu iptal edildi", ssms(-1073741510).Neden);
            Assert.StartsWith("SSMS kurulum paketleri Microsoft sunucusundan indirilemedi", ssms(5003).Neden);
            KurulumHatasi diger = ssms(42);
            // 42 is shown in decimal and as eight hex digits, 0x0000002A. The output is copied
            // into Teknik, and the temp folder is offered for further logs.
            Assert.StartsWith("SSMS kurulumu 42 (0x0000002A) koduyla başarısız oldu.", diger.Neden);
            Assert.Contains("son satır", diger.Teknik);
            Assert.Equal(Path.GetTempPath(), diger.EkLogKlasoru);
        }

        [Fact]
        public void Guncelleme_denetimi_hatasi_ve_beklenmeyen_hata()
        {
            // An update-check failure is recognised either by one specific exit code or by
            // updateresult in the output. Exit code 1 with no output is not one.
            Assert.True(HataAnalizi.GuncellemeDenetimiHatasi(new ProcessSonucu { ExitCode = -2022834173 }));
            Assert.True(HataAnalizi.GuncellemeDenetimiHatasi(new ProcessSonucu { ExitCode = 1, Cikti = "error: updateresult" }));
            Assert.False(HataAnalizi.GuncellemeDenetimiHatasi(new ProcessSonucu { ExitCode = 1 }));

            // An existing KurulumHatasi is returned as the same object, not wrapped again.
            var bilinen = new KurulumHatasi("A", "B", null, "C");
            Assert.Same(bilinen, HataAnalizi.Beklenmeyen("Program", bilinen));
            // The disk error is found as the inner exception of an InvalidOperationException.
            Assert.Equal("Diskte yer kalmadı.", HataAnalizi.Beklenmeyen("Program", new InvalidOperationException("x", DiskDolu())).Neden);
            Assert.StartsWith("Bir dosya veya klasöre erişim reddedildi: ", HataAnalizi.Beklenmeyen("Program", new UnauthorizedAccessException()).Neden);
            Assert.Equal("Beklenmeyen bir hata oluştu: boş", HataAnalizi.Beklenmeyen("Program", new Exception("boş")).Neden);
        }

        [Fact]
        public void Imza_kontrolu_nedenleri()
        {
            string neden;
            // A missing file, and then a 1000-byte file, are rejected before any signature is
            // read, each with its own reason.
            Assert.False(ImzaKontrol.MicrosoftImzali(Path.Combine(gecici, "yok.exe"), out neden));
            Assert.Equal("dosya yok", neden);

            string kucuk = Path.Combine(gecici, "kucuk.exe");
            File.WriteAllBytes(kucuk, new byte[1000]);
            Assert.False(ImzaKontrol.MicrosoftImzali(kucuk, out neden));
            Assert.Equal("dosya çok küçük (1000 bayt)", neden);

            // An unsigned assembly, then the same signed by someone else.
            string baska = Path.Combine(gecici, "baska.exe");
            // A copy of a runtime assembly has no Authenticode signature, and the reason carries
            // the returned code in hex.
            File.Copy(typeof(Uri).Assembly.Location, baska);
            Assert.False(ImzaKontrol.MicrosoftImzali(baska, out neden));
            Assert.Equal("dijital imza geçersiz, dosya eksik veya bozuk (0x800B0100)", neden);
            Action<string, string> imzala = (ad, dosya) =>
            {
                // makecert builds a certificate with the given subject, cert2spc turns it into an
                // SPC, and signcode signs the file in gecici. Single quotes are stripped so each
                // command fits inside sh -c '...'.
                foreach (string komut in new[] { "makecert -n \"" + ad + "\" -sv k.pvk k.cer", "cert2spc k.cer k.spc", "signcode -spc k.spc -v k.pvk " + dosya })
                {
                    var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c '" + komut.Replace("'", "") + "'") { WorkingDirectory = gecici, UseShellExecute = false, RedirectStandardOutput = true });
                    // Standard output is drained before WaitForExit, so a full pipe cannot block
                    // the tool.
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
            };
            imzala("CN=Baska, O=Baska Yazilim", "baska.exe");
            Assert.False(ImzaKontrol.MicrosoftImzali(baska, out neden));
            // The rejection names the signer with the subject's parts reversed: "CN=Baska, O=Baska
            // Yazilim" becomes "O=Baska Yazilim, CN=Baska".
            Assert.Equal("dosya Microsoft tarafından imzalanmamış (O=Baska Yazilim, CN=Baska)", neden);
            // An organisation that only begins with Microsoft's name is another signer.
            File.Copy(typeof(Uri).Assembly.Location, Path.Combine(gecici, "benzer.exe"));
            // The organisation has to match exactly, not just start with Microsoft Corporation.
            imzala("CN=Baska, O=Microsoft Corporation Baska", "benzer.exe");
            Assert.False(ImzaKontrol.MicrosoftImzali(Path.Combine(gecici, "benzer.exe"), out neden));
            Assert.Equal("dosya Microsoft tarafından imzalanmamış (O=Microsoft Corporation Baska, CN=Baska)", neden);

            // vs_SSMS.exe served from Ortam.Sunucu passes, because its certificate's organisation
            // is exactly Microsoft Corporation.
            Assert.True(ImzaKontrol.MicrosoftImzali(Path.Combine(Ortam.Sunucu, "vs_SSMS.exe"), out neden));
        }
    }
}
