/*
 * Drives the main setup window end to end on the shared UI thread from Arayuz, with Ortam writing
 * the saved run state and registry keys that the window reads when it opens. The tests cover
 * restoring or dropping an earlier run, the SA password rules, finishing the Management Studio
 * steps, showing an error and retrying, writing the log, and refusing or asking before closing.
 * xUnit builds a new instance for each test, and the tests run one at a time. The constructor and
 * Dispose both clear Ortam's state, so every test starts from nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ElnoNia.Tests
{
    public class AnaPencereTestleri : IDisposable
    {
        /// <summary>
        /// Step indexes passed to Ortam.Adim: 3 is the SQL Server install, 4 the Management Studio
        /// download and 5 its install. Other steps are checked by plain index.
        /// </summary>
        const int AdimSqlKur = 3, AdimSsmsIndir = 4, AdimSsmsKur = 5;

        /// <summary>
        /// State is cleared both before and after each test, so anything a failed test leaves
        /// behind does not reach the next one.
        /// </summary>
        public AnaPencereTestleri() { Ortam.Temizle(); }
        public void Dispose() { Ortam.Temizle(); }

        /// <summary>State of a run whose SQL Server is installed: ERP12 registered, default password.</summary>
        static void SqlKurulmusDurum()
        {
            // The state text is key=value lines joined by CRLF. The matching Instance Names value
            // is written next, so the restored instance is also really registered.
            Ortam.DurumYaz("2019", "Asama=SqlKuruldu\r\nInstance=ERP12\r\nSaVarsayilan=1\r\n");
            Ortam.Kaydet(Ortam.InstanceAnahtari, "ERP12", "MSSQL15.ERP12");
        }

        [Fact]
        public void Acilis_instance_onizler_kurulu_calismayi_geri_yukler_yarim_kalani_birakir()
        {
            Arayuz.Calistir(async () =>
            {
                // A registered ERP12 and a leftover MSSQL$ERP12_2 service key are both skipped.
                Ortam.Kaydet(Ortam.InstanceAnahtari, "ERP12", "MSSQL15.ERP12");
                Ortam.Kaydet(@"SYSTEM\CurrentControlSet\Services\MSSQL$ERP12_2", "Start", 3);
                MainForm f = await Ortam.AnaPencere("2019");
                // ERP12 is taken through its registration and ERP12_2 only through its leftover
                // service key. The preview therefore moves on to the first free suffix, 3.
                Assert.Equal(Environment.MachineName + "\\ERP12_3", Arayuz.Alan<Label>(f, "instanceDeger").Text);
                Assert.Equal("Kurulumu Başlat", Ortam.Baslat(f).Text);
                Ortam.Kapat(f);

                // SqlKuruldu with ERP12 still registered: restored, four steps done, password locked.
                SqlKurulmusDurum();
                f = await Ortam.AnaPencere("2019");
                // A restored run offers to continue instead of start. The password box is locked
                // because the instance already has its SA password.
                Assert.Equal("Kuruluma Devam Et", Ortam.Baslat(f).Text);
                Assert.True(Arayuz.Alan<TextBox>(f, "saKutusu").ReadOnly);
                // Indexes 0 to 3, up to and including the SQL install, are done. Index 4, the SSMS
                // download, is still waiting.
                Assert.Equal(new[] { AdimDurum.Tamam, AdimDurum.Tamam, AdimDurum.Tamam, AdimDurum.Tamam, AdimDurum.Bekliyor },
                    Enumerable.Range(0, 5).Select(i => Ortam.Adim(f, i)).ToArray());
                Assert.Equal("Önceki kurulum yarıda kalmış", Ortam.DurumBasligi(f));
                Ortam.Kapat(f);

                // A run cut off during SQL setup is warned about and its state dropped.
                Ortam.DurumYaz("2019", "Asama=SqlKuruluyor\r\nInstance=ERP12\r\nSaVarsayilan=1\r\n");
                f = await Ortam.AnaPencere("2019");
                Assert.Contains("ERP12 instance'ının kurulumu yarıda kesilmiş", Ortam.LogMetni(f));
                Assert.False(File.Exists(Ortam.DurumDosyasi("2019")));
                Assert.Equal("Kurulumu Başlat", Ortam.Baslat(f).Text);
                Ortam.Kapat(f);
            });
        }

        [Fact]
        public void Sa_sifresi_kurallari()
        {
            Arayuz.Calistir(async () =>
            {
                MainForm f = await Ortam.AnaPencere("2022");
                TextBox kutu = Arayuz.Alan<TextBox>(f, "saKutusu");
                // Each pair holds a rejected password and a phrase the message must contain: a
                // double quote, fewer than 8 characters, and only two kinds of character where
                // three are required.
                foreach (var durum in new[]
                {
                    new[] { "Abc\"12345", "çift tırnak" },
                    new[] { "Ab1.", "en az 8 karakter" },
                    new[] { "abcdefg1", "en az üçünü" }
                })
                {
                    kutu.Text = durum[0];
                    // Yakala is armed before the click because the message box is modal. Its timer
                    // ticks inside the dialog's loop, records the text and closes the box, so
                    // PerformClick returns.
                    var mesaj = Arayuz.Yakala("MessageBox");
                    Ortam.Baslat(f).PerformClick();
                    await Arayuz.Bekle(() => mesaj.Count == 1);
                    Assert.StartsWith("SA şifresi uygun değil", mesaj[0]);
                    Assert.Contains(durum[1], mesaj[0]);
                    // A rejected password starts nothing: the box stays editable and the status
                    // stays ready.
                    Assert.False(kutu.ReadOnly);
                    Assert.Equal("Kuruluma hazır", Ortam.DurumBasligi(f));
                }

                // A whitespace-only box is accepted. The default password is then written both
                // into the box and into the saSifre field.
                kutu.Text = "  ";
                Assert.True((bool)Arayuz.Cagir(f, "SaSifresiniAl"));
                Assert.Equal("Ornek1234.", kutu.Text);
                Assert.Equal("Ornek1234.", Arayuz.Alan<string>(f, "saSifre"));
                Ortam.Kapat(f);
            });
        }

        [Fact]
        public void Ssms_asamasindan_devam_tamamlanir()
        {
            // The state must exist before AnaPencere builds the window, because the window reads
            // it on startup.
            SqlKurulmusDurum();
            Arayuz.Calistir(async () =>
            {
                MainForm f = await Ortam.AnaPencere("2019");
                // The run goes on after the click, so the test polls the status title until it
                // shows success.
                Ortam.Baslat(f).PerformClick();
                await Arayuz.Bekle(() => Ortam.DurumBasligi(f) == "Kurulum başarıyla tamamlandı");
                // The detail line joins the server name and the SA password with a spaced middle
                // dot. The password is the default because SaVarsayilan=1.
                Assert.Equal(Environment.MachineName + "\\ERP12  ·  SA şifresi: Ornek1234.", Arayuz.Alan<Label>(f, "durumDetay").Text);
                Assert.Equal(AdimDurum.Tamam, Ortam.Adim(f, AdimSsmsKur));
                // After success the downloaded layout folder and the state file are both gone, so
                // a later launch starts fresh.
                Assert.Contains("önceden indirilen paketler silindi", Ortam.LogMetni(f));
                Assert.False(Directory.Exists(Path.Combine(Ortam.ProgramKlasoru, "SSMS", "Layout")));
                Assert.False(File.Exists(Ortam.DurumDosyasi("2019")));
                // This is the Uninstall entry that the quiet Management Studio install writes;
                // 21.0.0 is the version it records.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Ortam.KaldirAnahtari + @"\SSMS21"))
                    Assert.Equal("21.0.0", k.GetValue("DisplayVersion"));
                // Once finished, the main button becomes Kapat and closes the window. Either a
                // disposed or a hidden form is accepted.
                Assert.Equal("Kapat", Ortam.Baslat(f).Text);
                Ortam.Baslat(f).PerformClick();
                Assert.True(f.IsDisposed || !f.Visible);
            });
        }

        [Fact]
        public void Ssms_zaten_kuruluysa_iki_adim_atlanir()
        {
            SqlKurulmusDurum();
            // An existing SSMS20 Uninstall entry with a Management Studio display name is enough
            // for both SSMS steps to be marked skipped.
            Ortam.Kaydet(Ortam.KaldirAnahtari + @"\SSMS20", "DisplayName", "Microsoft SQL Server Management Studio 20");
            Ortam.Kaydet(Ortam.KaldirAnahtari + @"\SSMS20", "DisplayVersion", "20.2.30.0");
            Arayuz.Calistir(async () =>
            {
                MainForm f = await Ortam.AnaPencere("2019");
                Ortam.Baslat(f).PerformClick();
                await Arayuz.Bekle(() => Ortam.DurumBasligi(f) == "Kurulum başarıyla tamamlandı");
                Assert.Equal(AdimDurum.Atlandi, Ortam.Adim(f, AdimSsmsIndir));
                Assert.Equal(AdimDurum.Atlandi, Ortam.Adim(f, AdimSsmsKur));
                Assert.Contains("SSMS kurulumu atlandı", Ortam.LogMetni(f));
                Ortam.Kapat(f);
            });
        }

        [Fact]
        public void Hata_adimi_kirmizi_yapar_hata_ekranini_gosterir_ve_tekrar_denenir()
        {
            SqlKurulmusDurum();
            // With vs_SSMS.exe moved aside, the served download answers HTTP 404. The finally
            // block puts the file back even if an assertion fails, so later tests still find it.
            string ssms = Path.Combine(Ortam.Sunucu, "vs_SSMS.exe"), yedek = ssms + ".yedek";
            File.Move(ssms, yedek);
            try
            {
                Arayuz.Calistir(async () =>
                {
                    MainForm f = await Ortam.AnaPencere("2019");
                    string kopya = null;
                    // The handler runs while the error window is open. It reads the clipboard only
                    // if the button text confirms the copy; otherwise kopya stays null and the
                    // Contains checks below fail.
                    var hata = Arayuz.Yakala("HataForm", h =>
                    {
                        ModernButton kopyala = Arayuz.Buton(h, "Detayları Kopyala");
                        kopyala.PerformClick();
                        kopya = kopyala.Text == "Kopyalandı ✓" ? Clipboard.GetText() : null;
                    });
                    Ortam.Baslat(f).PerformClick();
                    // The test waits for the error window and for calisiyor to turn false, so the
                    // assertions see the finished state.
                    await Arayuz.Bekle(() => hata.Count == 1 && !Arayuz.Alan<bool>(f, "calisiyor"));

                    Assert.StartsWith("RALVANOR SQL Kurulum - Hata", hata[0]);
                    Assert.Contains("Adım: SQL Server Management Studio indiriliyor", kopya);
                    Assert.Contains("Neden: Microsoft indirme linkini kaldırmış veya değiştirmiş (HTTP 404)", kopya);
                    Assert.Contains("1. Bu hatayı Nova Bilişim destek ekibine bildirin", kopya);
                    Assert.Contains("HTTP durum kodu: 404", kopya);
                    // Only the failed step is marked as an error and the SQL step stays done. The
                    // button offers to retry just the SSMS part.
                    Assert.Equal(AdimDurum.Hata, Ortam.Adim(f, AdimSsmsIndir));
                    Assert.Equal(AdimDurum.Tamam, Ortam.Adim(f, AdimSqlKur));
                    Assert.Equal("SSMS Kurulumunu Tekrar Dene", Ortam.Baslat(f).Text);
                    Assert.Contains("Çözüm 1: Bu hatayı Nova Bilişim", Ortam.LogMetni(f));
                    // The same technical detail also reaches the log file named by the logFile
                    // field.
                    string logDosyasi = Arayuz.Alan<string>(f, "logFile");
                    Assert.Contains("HTTP durum kodu: 404", File.ReadAllText(logDosyasi));

                    // With the file served again, the retry redoes only the SSMS steps.
                    File.Move(yedek, ssms);
                    // The retry must reach success without any system-check line in the log.
                    Ortam.Baslat(f).PerformClick();
                    await Arayuz.Bekle(() => Ortam.DurumBasligi(f) == "Kurulum başarıyla tamamlandı");
                    Assert.DoesNotContain("Sistem kontrolleri yapılıyor", Ortam.LogMetni(f));
                    Ortam.Kapat(f);
                });
            }
            finally
            {
                // This runs only if the file was not already moved back inside the body.
                if (File.Exists(yedek)) File.Move(yedek, ssms);
            }
        }

        [Fact]
        public void Log_ekrana_ve_dosyaya_yazilir_klasor_acilir()
        {
            Arayuz.Calistir(async () =>
            {
                MainForm f = await Ortam.AnaPencere("2017");
                string logDosyasi = Arayuz.Alan<string>(f, "logFile");
                // The same line ends with \n on screen and with Environment.NewLine in the file,
                // so the two outputs use different line endings.
                Assert.Contains("  Log dosyası: " + logDosyasi + "\n", Ortam.LogMetni(f));
                Assert.Contains("  Log dosyası: " + logDosyasi + Environment.NewLine, File.ReadAllText(logDosyasi));

                // EXPLORER_KAYDI names a file that receives the arguments of the explorer command
                // the log button runs. Deleting it first makes Bekle wait for a fresh write.
                string kayit = Environment.GetEnvironmentVariable("EXPLORER_KAYDI");
                File.Delete(kayit);
                Arayuz.Alan<ModernButton>(f, "logButonu").PerformClick();
                await Arayuz.Bekle(() => File.Exists(kayit));
                // /select, followed by a path opens the folder with that file highlighted.
                Assert.Contains("/select," + logDosyasi, File.ReadAllText(kayit));
                Ortam.Kapat(f);
            });
        }

        [Fact]
        public void Kurulum_surerken_kapatilamaz()
        {
            SqlKurulmusDurum();
            Arayuz.Calistir(async () =>
            {
                MainForm f = await Ortam.AnaPencere("2019");
                Ortam.Baslat(f).PerformClick();
                // Yakala is armed before Close, because Close is expected to show a message
                // instead of closing the window.
                var mesaj = Arayuz.Yakala("MessageBox");
                f.Close();
                await Arayuz.Bekle(() => mesaj.Count == 1);
                // Yakala records the caption, then \n, then the message, so the caption comes
                // first here.
                Assert.StartsWith("ERP12 SQL Kurulum\nKurulum devam ediyor", mesaj[0]);
                Assert.False(f.IsDisposed);
                await Arayuz.Bekle(() => Ortam.DurumBasligi(f) == "Kurulum başarıyla tamamlandı");
                Ortam.Kapat(f);
            });
        }

        [Fact]
        public void Arka_plan_indirmesi_surerken_kapatma_sorar_evet_sureci_agaciyla_bitirir()
        {
            // A background process with a child of its own; the first line it prints is the child's id.
            var psi = new ProcessStartInfo("bash", "-c \"sleep 300 & echo $!; wait\"") { UseShellExecute = false, RedirectStandardOutput = true };
            Process surec = Process.Start(psi);
            int cocuk = int.Parse(surec.StandardOutput.ReadLine());
            // In /proc/<pid>/stat the state letter follows the ) that closes the command name; for
            // example "812 (sleep) S 800 ..." gives S. Z (zombie) counts as dead.
            Func<int, bool> yasiyor = pid => File.Exists("/proc/" + pid + "/stat") && File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Trim()[0] != 'Z';
            try
            {
                Arayuz.Calistir(async () =>
                {
                    // No run is going (calisiyor is false, as after a run that ended); Mono's MessageBox
                    // buttons say Yes and No.
                    MainForm f = await Ortam.AnaPencere("2019");
                    // Setting arkaPlanSureci makes the window treat this process as a running
                    // background download.
                    Arayuz.AlanYaz(f, "arkaPlanSureci", surec);
                    foreach (string cevap in new[] { "No", "Yes" })
                    {
                        var mesaj = Arayuz.Yakala("MessageBox", m => m.Controls.OfType<Button>().First(b => b.Text == cevap).PerformClick());
                        f.Close();
                        await Arayuz.Bekle(() => mesaj.Count == 1);
                        Assert.Contains("SSMS paketleri arka planda inmeye devam ediyor", mesaj[0]);
                        // No must leave the window, the process and its child all alive. Yes must
                        // break at least one of them at once, and the lines below then require all
                        // of them to end.
                        Assert.Equal(cevap == "No", !f.IsDisposed && !surec.HasExited && yasiyor(cocuk));
                    }
                    // After Yes, the test waits up to 10 seconds for the parent and its child to
                    // end.
                    await Arayuz.Bekle(() => surec.HasExited && !yasiyor(cocuk), 10);
                    Assert.True(f.IsDisposed);
                });
            }
            finally
            {
                // Anything still alive is killed, so no stray process outlives the test.
                if (!surec.HasExited) surec.Kill();
                if (yasiyor(cocuk)) Process.GetProcessById(cocuk).Kill();
            }
        }
    }
}
