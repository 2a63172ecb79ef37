/*
 * Runs the whole installation from one window. A start click runs KurulumuCalistirAsync on the UI
 * thread, which checks the system, gets and verifies the database server package, prepares the
 * setup media, installs the engine and then installs the management tool. Every external program
 * goes through RunProcessAsync and every download through IndirVeyaOnbellektenAsync. While the
 * engine installs, SsmsOnIndirAsync downloads the tool's files in parallel, and the main flow
 * awaits that shared task later. A state file in the cache folder records when the engine is being
 * installed or is installed, so the next start can resume at the tool; cached files are reused
 * only after they pass ImzaKontrol.MicrosoftImzali.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElnoNia
{
    public class MainForm : Form
    {
        /// <summary>
        /// Address the tool's bootstrapper is downloaded from; it is saved as vs_SSMS.exe in
        /// ssmsKlasoru, either by the background task or, if that failed early, in the foreground.
        /// </summary>
        const string SsmsUrl = "https://aka.ms/ssmsfullsetup";
        /// <summary>
        /// Arguments for the online install run by the bootstrapper itself; used only when no
        /// layout was prepared or installing from the layout did not succeed.
        /// </summary>
        const string SsmsArgs = "--quiet --wait --norestart --addProductLang en-US --locale en-US";
        // Yalnızca zorunlu çekirdek editör bileşeni; opsiyonel paketler indirilmez.
        const string SsmsCekirdek = "Microsoft.VisualStudio.Component.CoreEditor";
        /// <summary>
        /// Format string for the background layout download: {0} becomes the layout folder, and
        /// only the core editor component and English are fetched.
        /// </summary>
        const string SsmsLayoutArgs = "--layout \"{0}\" --add " + SsmsCekirdek + " --lang en-US --quiet --wait";
        /// <summary>
        /// Arguments for installing from the prepared layout; --noWeb keeps the installer offline,
        /// so it can only succeed if the layout holds everything the core component needs.
        /// </summary>
        const string SsmsLayoutKurArgs = "--quiet --wait --norestart --noWeb --add " + SsmsCekirdek + " --addProductLang en-US --locale en-US";
        /// <summary>
        /// Channel address set on the installed tool by GuncellemeKaynaginiAyarlaAsync; only after
        /// that succeeds is the local layout deleted.
        /// </summary>
        const string SsmsKanal = "https://aka.ms/ssms/22/release/channel";

        // Varsayılan SA şifresi: kutu boşsa bu değer kullanılır.
        const string VarsayilanSaSifre = "Ornek1234.";

        /// <summary>
        /// Indices into the step list. They must match the order of the entries added in
        /// AdimlariSifirla, because every Ayarla, Detay and AktifAdimAdi call addresses a step by
        /// these numbers.
        /// </summary>
        const int AdimKontrol = 0, AdimSqlIndir = 1, AdimMedya = 2, AdimSqlKur = 3, AdimSsmsIndir = 4, AdimSsmsKur = 5;

        readonly string computer;
        readonly string logFile;
        /// <summary>
        /// Per-year cache folder for the bootstrapper, SQLMedia, SQLExtract and the state file. It
        /// is assigned in the constructor before logFile, because LogKlasoruSec can fall back to
        /// it.
        /// </summary>
        readonly string onbellekKlasoru;
        /// <summary>
        /// Read once at startup by KaldigiYerdenInstance; DurumYaz writes the same path.
        /// </summary>
        readonly string durumDosyasi;
        /// <summary>
        /// Serialises appends to the log file in LogDosyaya.
        /// </summary>
        readonly object logKilidi = new object();
        /// <summary>
        /// Measures one run: restarted on every start click, stopped on error and again in the
        /// finally block.
        /// </summary>
        readonly Stopwatch sure = new Stopwatch();
        /// <summary>
        /// A Windows Forms timer, so its one-second ticks run on the UI thread and can update
        /// sureEtiketi directly.
        /// </summary>
        readonly Timer sureZamanlayici = new Timer { Interval = 1000 };

        Label instanceDeger, durumBaslik, durumDetay, sureEtiketi;
        ModernProgress progress;
        AdimListesi adimlar;
        RichTextBox logBox;
        ModernButton baslatButonu, logButonu;
        /// <summary>
        /// calisiyor blocks a second start and closing the window. sqlKuruldu skips the engine
        /// stages. tamamlandi turns the start button into a close button. yenidenBaslatmaGerekli is
        /// set by exit codes 3010 or 1641 and adds a restart hint to the final message.
        /// </summary>
        bool calisiyor, sqlKuruldu, tamamlandi, yenidenBaslatmaGerekli;
        TextBox saKutusu;
        /// <summary>
        /// Password passed to engine setup. KaldigiYerdenInstance sets it to null when a resumed
        /// installation used a custom password, and SaGosterim then shows placeholder text instead.
        /// </summary>
        string saSifre = VarsayilanSaSifre;
        string instance;
        /// <summary>
        /// Index of the running step, or -1 before the first one; the error handler marks this step
        /// as failed and uses its name in the error.
        /// </summary>
        int aktifAdim = -1;

        // SSMS paketleri, SQL Server kurulurken arka planda indirilir; SSMS aşamasında
        // önceden inen paketlerden (--noWeb) kurulum yapılır.
        readonly string ssmsKlasoru;
        /// <summary>
        /// Shared task for the background tool download. It is started at most once per run and
        /// reset to null after it is awaited, so a retry starts a new one.
        /// </summary>
        Task<SsmsHazirlik> ssmsOnIndirme;
        /// <summary>
        /// Holds the background child process only while it runs, so FormKapaniyor can end it
        /// together with its child processes.
        /// </summary>
        Process arkaPlanSureci;

        /// <summary>
        /// Result of SsmsOnIndirAsync. A field stays null when its part did not succeed, and the
        /// main flow then downloads the bootstrapper itself or installs online.
        /// </summary>
        class SsmsHazirlik
        {
            public string Bootstrapper;   // indirilmiş vs_SSMS.exe
            public string LayoutKurucu;   // arka planda hazırlanmış layout kurucusu (yoksa null)
        }

        public MainForm()
        {
            computer = Environment.MachineName;
            // The tool's files live in a sibling of the per-year cache folder, so
            // OnbellegiTemizle, which works inside the cache folder, never deletes them.
            ssmsKlasoru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALVANOR_SQL_Kurulum", "SSMS");

            Text = "ERP12 SQL Server " + Surum.SqlYil + " Express Kurulumu";
            Icon = Tema.Ikon;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(940, 690);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Tema.Yuzey;
            Font = Tema.Normal;

            // Önbelleği SQL yılına göre ayrı klasörlerde tutuyoruz. Daha eski SQL
            // (ör. 2022) kurulumuyla, daha yeni SQL (ör. 2025) kurulumunu yarım
            // kalmış dosyalar üzerinde karıştırmamak için eski klasörler kalıyor.
            onbellekKlasoru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALVANOR_SQL_Kurulum", "SQL" + Surum.SqlYil);
            durumDosyasi = Path.Combine(onbellekKlasoru, "durum.txt");

            // One log file per run, named by its start time to the second; all later Log and
            // LogDosyaya calls append to this one file.
            logFile = Path.Combine(LogKlasoruSec(), "ERP12_SQL" + Surum.SqlYil + "_Kurulum_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");

            // The fill panel is added first, so it gets only the space left after the header, the
            // three-pixel strip and the bottom bar. Windows Forms docks from the back of the
            // z-order, which is the last control added, so the header ends up above the strip.
            var icerik = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Yuzey };
            Controls.Add(icerik);
            Controls.Add(AltCubukOlustur());
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Tema.Bordo });
            Controls.Add(BaslikOlustur());

            icerik.Controls.Add(BilgiKartiOlustur());
            icerik.Controls.Add(AdimKartiOlustur());
            icerik.Controls.Add(DurumKartiOlustur());
            icerik.Controls.Add(LogAlaniOlustur());

            sureZamanlayici.Tick += (s, e) => SureyiGuncelle();
            FormClosing += FormKapaniyor;
            // Startup inspection waits for Shown, when the window and logBox exist, so the Log
            // calls it makes can write to the box directly.
            Shown += (s, e) => AcilisDurumunuGoster();
        }

        // Log dosyası, yazılabiliyorsa programın bulunduğu klasöre; yazılamıyorsa
        // önbellek klasörüne yazılır.
        string LogKlasoruSec()
        {
            // Tests whether the program folder is writable by creating and deleting an empty probe
            // file. Any failure, such as missing rights, sends the log to the cache folder
            // instead, which is created first so later appends have a place to go.
            string progDir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                string test = Path.Combine(progDir, ".erp12_yazma_testi");
                File.WriteAllText(test, "");
                File.Delete(test);
                return progDir;
            }
            catch
            {
                Directory.CreateDirectory(onbellekKlasoru);
                return onbellekKlasoru;
            }
        }

        Control BaslikOlustur()
        {
            var panel = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Tema.Siyah };
            panel.Controls.Add(new Label
            {
                Text = "ERP12 SQL Server " + Surum.SqlYil + " Express Kurulumu",
                ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 17f), AutoSize = true, Location = new Point(22, 10)
            });
            panel.Controls.Add(new Label
            {
                Text = "Demo Yazılım  ·  SQL Server + SQL Server Management Studio otomatik kurulum  ·  v" + Surum.UygulamaSurumu,
                ForeColor = Tema.AcikGri, Font = Tema.Normal, AutoSize = true, Location = new Point(25, 47)
            });
            var yonetici = new Label
            {
                Text = Program.IsAdministrator() ? "●  Yönetici olarak çalışıyor" : "●  Yönetici yetkisi YOK",
                ForeColor = Tema.AcikGri, Font = Tema.Kucuk, AutoSize = true
            };
            panel.Controls.Add(yonetici);
            // Right-aligns the admin label on every layout pass, since its width depends on which
            // of the two texts it shows.
            panel.Layout += (s, e) => yonetici.Location = new Point(panel.Width - yonetici.Width - 22, 50);
            return panel;
        }

        Control AltCubukOlustur()
        {
            var panel = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
            // Draws a one-pixel border along the top edge of the bottom bar.
            panel.Paint += (s, e) =>
            {
                using (var kenar = new Pen(Tema.Kenar))
                    e.Graphics.DrawLine(kenar, 0, 0, panel.Width, 0);
            };
            panel.Controls.Add(new Label
            {
                Text = "Kurulum, internet hızına göre 15-40 dakika sürebilir. Bu sürede bilgisayarı kapatmayın.\r\nYarıda kalırsa tekrar çalıştırın; indirilmiş dosyalar yeniden indirilmez.",
                ForeColor = Tema.Gri, Font = Tema.Kucuk, AutoSize = true, Location = new Point(22, 16), BackColor = Color.White
            });

            baslatButonu = Tema.Buton("Kurulumu Başlat", Tema.Bordo, 210);
            baslatButonu.Location = new Point(708, 13);
            // The async lambda lets the click handler return while the installation continues;
            // BaslatTiklandiAsync itself ignores clicks during a run.
            baslatButonu.Click += async (s, e) => await BaslatTiklandiAsync();

            logButonu = Tema.Buton("Log Klasörünü Aç", Tema.Gri, 160);
            // Placed 10 pixels left of the start button: 708 - 10 - 160 = 538.
            logButonu.Location = new Point(baslatButonu.Left - 10 - 160, 13);
            // Passes the log file path, so Explorer opens with the file selected, or opens its
            // folder if the file does not exist yet.
            logButonu.Click += (s, e) => KlasorAc(logFile);

            panel.Controls.Add(baslatButonu);
            panel.Controls.Add(logButonu);
            return panel;
        }

        Control BilgiKartiOlustur()
        {
            var kart = Tema.Kart(20, 18, 330, 196);
            kart.Controls.Add(Tema.KartBasligi("Kurulum bilgileri"));

            string[] etiketler = { "Bilgisayar", "SQL instance", "Kimlik doğrulama", "SA şifresi", "Yönetim aracı" };
            // The empty fourth value is never shown; that row gets the password text box instead.
            string[] degerler = { computer, "hesaplanıyor...", "SQL + Windows (Mixed)", "", "SSMS (English)" };

            for (int i = 0; i < etiketler.Length; i++)
            {
                int y = 50 + i * 27;
                kart.Controls.Add(new Label { Text = etiketler[i], ForeColor = Tema.Gri, AutoSize = true, Location = new Point(16, y), BackColor = Color.White });
                if (i == 3)
                {
                    // SA şifresi boş bırakılınca varsayılan kullanılır; kutu açık bırakılıyor.
                    saKutusu = new TextBox
                    {
                        Text = VarsayilanSaSifre, Font = Tema.Kalin, ForeColor = Tema.Murekkep, BorderStyle = BorderStyle.FixedSingle,
                        Width = 186, MaxLength = 128, Location = new Point(130, y - 3)
                    };
                    new ToolTip().SetToolTip(saKutusu, "İsterseniz başka bir şifre yazabilirsiniz. Boş bırakılırsa Ornek1234. kullanılır.");
                    kart.Controls.Add(saKutusu);
                }
                else
                {
                    var deger = new Label
                    {
                        Text = degerler[i], ForeColor = Tema.Murekkep, Font = Tema.Kalin, AutoSize = false, Width = 190, Height = 20,
                        AutoEllipsis = true, Location = new Point(130, y), BackColor = Color.White
                    };
                    kart.Controls.Add(deger);
                    // Keeps the instance label so startup and the run can fill in the computed
                    // name later.
                    if (i == 1) instanceDeger = deger;
                }
            }
            return kart;
        }

        Control AdimKartiOlustur()
        {
            var kart = Tema.Kart(20, 228, 330, 298);
            kart.Controls.Add(Tema.KartBasligi("Kurulum adımları"));
            adimlar = new AdimListesi { Left = 16, Top = 48, Width = 300, Height = 240 };
            // Fills the six entries in the order the step constants expect.
            AdimlariSifirla();
            kart.Controls.Add(adimlar);
            return kart;
        }

        void AdimlariSifirla()
        {
            // Clears first, so a second call never leaves duplicate entries.
            adimlar.Adimlar.Clear();
            adimlar.Ekle("Sistem kontrolleri", "Windows, .NET, disk alanı, internet");
            adimlar.Ekle("SQL Server " + Surum.SqlYil + " Express indiriliyor", "Microsoft sunucusundan");
            adimlar.Ekle("Kurulum dosyaları hazırlanıyor", "Yaklaşık 250-300 MB");
            adimlar.Ekle("SQL Server " + Surum.SqlYil + " kuruluyor", "Database Engine");
            adimlar.Ekle("SSMS indiriliyor", "SQL Server Management Studio");
            adimlar.Ekle("SSMS kuruluyor", "Yalnızca temel bileşenler · English");
        }

        Control DurumKartiOlustur()
        {
            var kart = Tema.Kart(364, 18, 556, 100);
            durumBaslik = new Label
            {
                Text = "Kuruluma hazır", Font = new Font("Segoe UI Semibold", 13f), ForeColor = Tema.Murekkep,
                AutoSize = true, Location = new Point(16, 12), BackColor = Color.White
            };
            durumDetay = new Label
            {
                Text = "Başlamak için 'Kurulumu Başlat' butonuna basın. Başka hiçbir işlem gerekmez.",
                ForeColor = Tema.Gri, AutoSize = false, Width = 520, Height = 20, AutoEllipsis = true,
                Location = new Point(17, 44), BackColor = Color.White
            };
            sureEtiketi = new Label
            {
                Text = "", ForeColor = Tema.Gri, Font = Tema.Kucuk, AutoSize = false, Width = 160, Height = 18,
                TextAlign = ContentAlignment.MiddleRight, Location = new Point(380, 16), BackColor = Color.White
            };
            // Thin bar driven through Deger, Belirsiz and DolguRengi by the download, process and
            // error code.
            progress = new ModernProgress { Left = 16, Top = 74, Width = 524, Height = 8 };
            kart.Controls.Add(durumBaslik);
            kart.Controls.Add(durumDetay);
            kart.Controls.Add(sureEtiketi);
            kart.Controls.Add(progress);
            return kart;
        }

        Control LogAlaniOlustur()
        {
            var kart = new Panel { Left = 364, Top = 132, Width = 556, Height = 394, BackColor = Tema.Siyah };

            var baslik = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Tema.Antrasit };
            baslik.Controls.Add(new Label
            {
                Text = "Kurulum günlüğü", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10f),
                AutoSize = true, Location = new Point(12, 9)
            });
            var kirmizi = new Panel { Dock = DockStyle.Top, Height = 2, BackColor = Tema.Vurgu };

            logBox = new RichTextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Tema.Siyah,
                ForeColor = Tema.LogMetin, Font = Tema.Log, DetectUrls = false, WordWrap = true
            };
            var logIc = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 4, 8), BackColor = Tema.Siyah };
            logIc.Controls.Add(logBox);

            // Same docking rule as the form: the title bar, added last, docks at the very top, the
            // red strip below it, and the log area fills the rest.
            kart.Controls.Add(logIc);
            kart.Controls.Add(kirmizi);
            kart.Controls.Add(baslik);
            return kart;
        }

        /// <summary>
        /// On startup, either restores a run whose engine is already installed, or previews the
        /// instance name and reports whether reusable downloads exist.
        /// </summary>
        void AcilisDurumunuGoster()
        {
            Log("ERP12 SQL Server " + Surum.SqlYil + " Express kurulum aracı v" + Surum.UygulamaSurumu, LogTur.Baslik);
            Log("Log dosyası: " + logFile);

            // Önceki bir çalıştırmada SQL Server başarıyla kurulmuşsa, bir daha kurulmaması için önce SSMS'e geçirilir.
            string oncekiInstance = KaldigiYerdenInstance();
            // A non-null name means the state file says the engine was installed and the instance
            // is still registered. The first four steps are then shown as done, and a start click
            // goes straight to the management tool.
            if (oncekiInstance != null)
            {
                sqlKuruldu = true;
                instance = oncekiInstance;
                instanceDeger.Text = computer + "\\" + instance;
                adimlar.Ayarla(AdimKontrol, AdimDurum.Tamam, "Önceki çalıştırmada yapıldı");
                adimlar.Ayarla(AdimSqlIndir, AdimDurum.Tamam, "Önceki çalıştırmada yapıldı");
                adimlar.Ayarla(AdimMedya, AdimDurum.Tamam, "Önceki çalıştırmada yapıldı");
                adimlar.Ayarla(AdimSqlKur, AdimDurum.Tamam, computer + "\\" + instance + " kurulu");
                baslatButonu.Text = "Kuruluma Devam Et";
                // Özel şifre durum dosyasında tutulmadığı için yalnızca varsayılan şifre gösterilebilir.
                saKutusu.Text = SaGosterim();
                // The password of an existing instance cannot be changed here, so the box is
                // locked.
                saKutusu.ReadOnly = true;
                Durum("Önceki kurulum yarıda kalmış", "SQL Server (" + computer + "\\" + instance + ") kurulu. Devam edince yalnızca SSMS kurulacak.", Tema.Bordo);
                Log("Önceki çalıştırmada SQL Server kurulmuş: " + computer + "\\" + instance + ". Devam edilince SQL Server tekrar kurulmayacak, SSMS aşamasından devam edilecek.", LogTur.Uyari);
                return;
            }

            // Only a preview: the name is searched again when the run starts, and a failing lookup
            // shows a dash instead of stopping the window.
            try { instanceDeger.Text = computer + "\\" + FindFreeInstanceName(); }
            catch { instanceDeger.Text = "-"; }
            Log("Kurulacak instance: " + instanceDeger.Text);
            // Only a hint in the log; whether cached files are really used is decided later by
            // their check.
            if (OnbellekteDosyaVar())
                Log("Önceki çalıştırmadan indirilmiş kurulum dosyaları bulundu; doğrulanıp tekrar kullanılacak.", LogTur.Uyari);
        }

        async Task BaslatTiklandiAsync()
        {
            // After success the button reads Kapat, so a further click closes the form.
            if (tamamlandi) { Close(); return; }
            // Ignores clicks while a run is active.
            if (calisiyor) return;

            // The password is validated only while the engine is still to be installed; on a
            // resumed run engine setup is skipped, so no password is needed.
            if (!sqlKuruldu && !SaSifresiniAl())
                return;

            await KurulumuCalistirAsync();
        }

        async Task KurulumuCalistirAsync()
        {
            // Marks the run active and disables the button for its whole duration; the finally
            // block undoes both.
            calisiyor = true;
            baslatButonu.Enabled = false;
            progress.DolguRengi = Tema.Bordo;
            sure.Restart();
            sureZamanlayici.Start();
            SureyiGuncelle();

            // Tekrar denemelerde başarılı olanları değil, hatalıları sıfırla
            for (int i = 0; i < adimlar.Adimlar.Count; i++)
                if (adimlar.Adimlar[i].Durum == AdimDurum.Hata) adimlar.Ayarla(i, AdimDurum.Bekliyor, null);

            try
            {
                // Makes the HTTPS downloads of this process use TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Directory.CreateDirectory(onbellekKlasoru);
                string bootstrapper = Path.Combine(onbellekKlasoru, "SQL" + Surum.SqlYil + "-SSEI-Expr.exe");
                string mediaDir = Path.Combine(onbellekKlasoru, "SQLMedia");
                string extractDir = Path.Combine(onbellekKlasoru, "SQLExtract");

                // Engine stages run only when no earlier run installed the engine; otherwise
                // control goes straight to the management tool part.
                if (!sqlKuruldu)
                {
                    AdimBaslat(AdimKontrol);
                    await SistemKontrolleriAsync();
                    AdimBitir(AdimKontrol, "Tüm kontroller geçti");

                    // The name is fixed here, after the checks, and stays in instance for the
                    // setup arguments, the state file and every message.
                    instance = FindFreeInstanceName();
                    instanceDeger.Text = computer + "\\" + instance;
                    Log("Bilgisayar adı: " + computer);
                    Log("Kurulacak instance: " + computer + "\\" + instance);
                    // Only the default password is written to the log; a custom one never is.
                    Log("SA kullanıcı şifresi: " + (saSifre == VarsayilanSaSifre ? saSifre + " (varsayılan)" : "kurulumu yapan kişi tarafından belirlendi (güvenlik için loga yazılmadı)"));
                    Log("Önbellek klasörü: " + onbellekKlasoru);

                    // Looking for a verified package before the download step lets a cached
                    // package skip both the bootstrapper download and the media download. The
                    // search runs on the thread pool, and its Log calls are marshalled back to the
                    // UI.
                    string hazirPaket = await Task.Run(() => GecerliSqlPaketiBul(mediaDir));
                    AdimBaslat(AdimSqlIndir);
                    if (hazirPaket != null)
                    {
                        Log("SQL Server kurulum paketi önbellekte bulundu ve imzası doğrulandı: " + hazirPaket, LogTur.Basari);
                        AdimBitir(AdimSqlIndir, "Önbellekten kullanıldı, indirilmedi");
                    }
                    else
                    {
                        bool onbellektenKullanildi = await IndirVeyaOnbellektenAsync(Surum.SqlUrl, bootstrapper, "SQL Server " + Surum.SqlYil + " Express indiriliyor", AdimSqlIndir);
                        // IndirVeyaOnbellektenAsync returns true when the cached file was reused
                        // and false after a fresh download, which picks the step text.
                        AdimBitir(AdimSqlIndir, onbellektenKullanildi ? "Önbellekten kullanıldı, indirilmedi" : "İndirildi");
                    }

                    AdimBaslat(AdimMedya);
                    string setupExe = await KurulumMedyasiHazirlaAsync(bootstrapper, mediaDir, extractDir, hazirPaket);
                    AdimBitir(AdimMedya, "Hazır");

                    // SQL Server kurulurken SSMS paketleri arka planda indirilir.
                    if (ssmsOnIndirme == null && MevcutSsmsBul() == null)
                        ssmsOnIndirme = SsmsOnIndirAsync();

                    // If the background tool download was just started, it now runs alongside the
                    // engine setup below; it is started only once and only when no suitable tool
                    // is installed.
                    AdimBaslat(AdimSqlKur);
                    adimlar.Detay(AdimSqlKur, computer + "\\" + instance + " · 5-15 dk sürebilir");
                    await SqlKurAsync(setupExe);
                    AdimBitir(AdimSqlKur, computer + "\\" + instance + " kuruldu");
                }

                string mevcutSsms = MevcutSsmsBul();
                if (mevcutSsms != null)
                {
                    Log("Bilgisayarda zaten SSMS kurulu: " + mevcutSsms + ". SSMS kurulumu atlandı.", LogTur.Uyari);
                    adimlar.Ayarla(AdimSsmsIndir, AdimDurum.Atlandi, "Gerek yok, zaten kurulu");
                    adimlar.Ayarla(AdimSsmsKur, AdimDurum.Atlandi, mevcutSsms);
                }
                else
                {
                    // Set directly, without AdimBaslat, so a failure while waiting for the
                    // background task is charged to the download step without changing how that
                    // step is shown.
                    aktifAdim = AdimSsmsIndir;
                    if (ssmsOnIndirme == null)
                        ssmsOnIndirme = SsmsOnIndirAsync();

                    // Waiting is only shown when the background task is still running; a finished
                    // task is awaited without delay.
                    if (!ssmsOnIndirme.IsCompleted)
                    {
                        Durum("SSMS paketlerinin inmesi bekleniyor", "SQL Server kuruldu. SSMS paketleri iniyor; biter bitmez SSMS kurulumu başlayacak.", Tema.Bordo);
                        Log("SQL Server kuruldu; arka planda inen SSMS paketleri bekleniyor...", LogTur.Baslik);
                        progress.Belirsiz = true;
                    }

                    // SsmsOnIndirAsync catches its own failures, so awaiting it normally yields a
                    // result rather than an exception; its null fields tell what still has to be
                    // done.
                    var hazirlik = await ssmsOnIndirme;
                    ssmsOnIndirme = null;
                    progress.Belirsiz = false;

                    string ssmsExe = hazirlik.Bootstrapper;
                    // A null bootstrapper means the background part failed before the installer
                    // file was ready, so it is downloaded now in the foreground with full
                    // progress.
                    if (ssmsExe == null)
                    {
                        AdimBaslat(AdimSsmsIndir);
                        ssmsExe = Path.Combine(ssmsKlasoru, "vs_SSMS.exe");
                        Directory.CreateDirectory(ssmsKlasoru);
                        bool onbellektenKullanildi = await IndirVeyaOnbellektenAsync(SsmsUrl, ssmsExe, "SQL Server Management Studio indiriliyor", AdimSsmsIndir);
                        AdimBitir(AdimSsmsIndir, onbellektenKullanildi ? "Önbellekten kullanıldı, indirilmedi" : "İndirildi");
                    }

                    AdimBaslat(AdimSsmsKur);
                    adimlar.Detay(AdimSsmsKur, hazirlik.LayoutKurucu != null ? "Önceden inen paketlerden · English" : "English · 10-25 dk sürebilir");
                    await SsmsKurAsync(ssmsExe, hazirlik.LayoutKurucu);
                    AdimBitir(AdimSsmsKur, "Kuruldu (English)");
                }

                KurulumTamamlandi();
            }
            catch (Exception ex)
            {
                // Known failures arrive as KurulumHatasi; anything else is wrapped by
                // HataAnalizi.Beklenmeyen with the active step's name.
                var hata = ex as KurulumHatasi ?? HataAnalizi.Beklenmeyen(AktifAdimAdi(), ex);
                if (string.IsNullOrEmpty(hata.Adim)) hata.Adim = AktifAdimAdi();
                // Once the engine is in place and the failure happened in a tool step, the error
                // carries a note that a retry installs only the management tool.
                if (sqlKuruldu && aktifAdim >= AdimSsmsIndir)
                    hata.EkNot = "SQL Server başarıyla kuruldu (" + computer + "\\" + instance + ", SA şifresi: " + SaGosterim() + "). Yalnızca SSMS kurulamadı. Sorunu giderip programı tekrar çalıştırdığınızda SQL Server yeniden kurulmaz, yalnızca SSMS kurulur.";

                adimlar.Ayarla(aktifAdim, AdimDurum.Hata, "Hata oluştu, ayrıntı için hata penceresine bakın");
                progress.Belirsiz = false;
                progress.DolguRengi = Tema.Tehlike;
                // A full bar in the danger color marks the failed run.
                progress.Deger = 100;
                Durum("Kurulum tamamlanamadı", hata.Neden, Tema.Tehlike);
                Log("HATA (" + hata.Adim + "): " + hata.Neden, LogTur.Hata);

                // Solutions are numbered from 1 in the log, in the order HataAnalizi supplied
                // them.
                for (int i = 0; i < hata.Cozumler.Length; i++)
                    Log("  Çözüm " + (i + 1) + ": " + hata.Cozumler[i], LogTur.Uyari);

                // Technical details go only to the log file, not to the on-screen log.
                if (!string.IsNullOrEmpty(hata.Teknik))
                    LogDosyaya("Teknik detay:" + Environment.NewLine + hata.Teknik);

                // The button text tells the user what a retry will do, based on whether the engine
                // is already installed.
                baslatButonu.Text = sqlKuruldu ? "SSMS Kurulumunu Tekrar Dene" : "Kurulumu Tekrar Dene";
                sure.Stop();
                sureZamanlayici.Stop();
                // Hands the error and the log path to HataForm.Goster.
                HataForm.Goster(this, hata, logFile);
            }
            finally
            {
                // Runs on success and on error, so the button always comes back and the password
                // box reflects the final state.
                calisiyor = false;
                baslatButonu.Enabled = true;
                // Hata sonrası tekrar denemek mümkün olsun diye SA şifresi kilitlenmiyor; yalnızca tamamlanınca/kurulu başladıysa kilitleniyor.
                saKutusu.ReadOnly = sqlKuruldu || tamamlandi;
                sure.Stop();
                sureZamanlayici.Stop();
            }
        }

        void KurulumTamamlandi()
        {
            // Set first, so the finally block of the run locks the password box and the button
            // then closes the form.
            tamamlandi = true;
            // Deleting the state file makes the next start a fresh installation instead of a
            // resume.
            DurumDosyasiniSil();
            // Frees the downloaded engine media; the tool folder lives elsewhere and is not
            // touched.
            OnbellegiTemizle();
            progress.Belirsiz = false;
            progress.DolguRengi = Tema.Basari;
            progress.Deger = 100;

            string bilgi = computer + "\\" + instance + "  ·  SA şifresi: " + SaGosterim();
            if (yenidenBaslatmaGerekli) bilgi += "  ·  Windows'u yeniden başlatmanız önerilir";
            Durum("Kurulum başarıyla tamamlandı", bilgi, Tema.Basari);

            Log("Kurulum tamamlandı.", LogTur.Basari);
            Log("Instance: " + computer + "\\" + instance, LogTur.Basari);
            // As in the start log, only the default password is ever written out.
            Log("SA şifresi: " + (saSifre == VarsayilanSaSifre ? saSifre : "kurulumu yapan kişinin belirlediği şifre"), LogTur.Basari);
            Log("Sürüm kontrolü için SSMS'te: SELECT SERVERPROPERTY('Edition')  →  Beklenen: Express Edition", LogTur.Basari);
            if (yenidenBaslatmaGerekli)
                Log("Not: Kurulum programları Windows'un yeniden başlatılmasını istedi. Uygun bir zamanda bilgisayarı yeniden başlatın.", LogTur.Uyari);

            baslatButonu.Text = "Kapat";
            baslatButonu.BackColor = Tema.Siyah;
        }

        // ------------------------------------------------------------- kontroller

        async Task SistemKontrolleriAsync()
        {
            // Checks run in a fixed order, and the first hard failure throws a KurulumHatasi that
            // stops the run: 64-bit Windows, Windows build, .NET release, free disk space, then
            // internet access. A pending restart or another running installer only adds a warning.
            Log("Sistem kontrolleri yapılıyor...", LogTur.Baslik);
            Durum("Sistem kontrol ediliyor", "Windows sürümü, .NET Framework, disk alanı ve internet bağlantısı", Tema.Bordo);
            progress.Belirsiz = true;

            if (!Environment.Is64BitOperatingSystem)
                throw new KurulumHatasi("Sistem kontrolleri",
                    "Bu bilgisayarda 32 bit (x86) Windows kurulu. SQL Server " + Surum.SqlYil + " Express ve SSMS yalnızca 64 bit Windows üzerine kurulabilir.",
                    new[] { "Kurulumu 64 bit Windows 10/11 veya Windows Server kurulu bir bilgisayarda yapın.", "Windows türünü görmek için: Ayarlar > Sistem > Hakkında > 'Sistem türü' satırına bakın." },
                    "Environment.Is64BitOperatingSystem = false");
            Log("İşletim sistemi 64 bit: Evet");

            string winAd;
            int winBuild;
            SistemBilgisi.WindowsSurumu(out winAd, out winBuild);
            Log("Windows: " + winAd + " (build " + winBuild + ")");
            // A build of 0 is treated as unknown and does not block; only a known build below
            // Surum.MinWindowsBuild fails.
            if (winBuild > 0 && winBuild < Surum.MinWindowsBuild)
                throw new KurulumHatasi("Sistem kontrolleri",
                    "Bu Windows sürümü (" + winAd + ", build " + winBuild + ") SQL Server " + Surum.SqlYil + " tarafından desteklenmiyor. En az " + Surum.MinWindowsMetin + " gerekir.",
                    new[] { "Windows'u desteklenen bir sürüme yükseltin veya kurulumu daha yeni Windows'lu bir bilgisayarda yapın.", "Eski Windows sürümlerinde daha eski bir SQL Server (ör. SQL Server 2017) kurulum aracını kullanabilirsiniz." },
                    "Windows build: " + winBuild + ", gereken en düşük build: " + Surum.MinWindowsBuild);

            int net = SistemBilgisi.NetFrameworkRelease();
            Log(".NET Framework release: " + net + " (gereken en az " + Surum.MinNetRelease + " = " + Surum.MinNetMetin + ")");
            if (net < Surum.MinNetRelease)
                throw new KurulumHatasi("Sistem kontrolleri",
                    "SQL Server " + Surum.SqlYil + " kurulumu için .NET Framework " + Surum.MinNetMetin + " veya üstü gerekiyor; bu bilgisayardaki sürüm daha eski.",
                    new[] { ".NET Framework 4.8'i Microsoft'tan indirip kurun: https://dotnet.microsoft.com/download/dotnet-framework/net48", "Alternatif olarak Windows Update ile bekleyen tüm güncellemeleri yükleyin.", "Kurulumdan sonra bilgisayarı yeniden başlatın ve bu programı tekrar çalıştırın." },
                    @"HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full Release = " + net);

            // The system drive needs 6 GB because both programs install there. The cache drive is
            // checked for 2 GB only when it is a different root, so one drive is never tested
            // twice.
            DiskKontrol(Path.GetPathRoot(Environment.SystemDirectory), 6, "Windows (SQL Server ve SSMS buraya kurulur)");
            string kokSurucu = Path.GetPathRoot(onbellekKlasoru);
            if (!string.Equals(kokSurucu, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase))
                DiskKontrol(kokSurucu, 2, "kurulum dosyalarının indirildiği");

            // Bu kontroller kurulumu durdurmaz; ama kurulumun yarıda kesilmesinin
            // nedeni çoğu zaman bunlardır, bu yüzden görünür şekilde loglanıyor.
            string reboot = SistemBilgisi.BekleyenYenidenBaslatma();
            if (reboot != null)
                Log("Uyarı: Windows yeniden başlatma bekliyor (" + reboot + "). SQL Server kurulumu bu yüzden durabilir; hata alırsanız bilgisayarı yeniden başlatıp tekrar deneyin.", LogTur.Uyari);

            if (SistemBilgisi.BaskaKurulumCalisiyor())
                Log("Uyarı: Şu anda başka bir Windows Installer kurulumu çalışıyor (Windows Update olabilir). Kurulum bunun bitmesini beklemek zorunda kalabilir.", LogTur.Uyari);

            Log("İnternet bağlantısı kontrol ediliyor...");
            // Runs on the thread pool to keep the window responsive; any exception becomes a
            // download error for the same address the package is fetched from later.
            try { await Task.Run(() => SistemBilgisi.InternetKontrol(Surum.SqlUrl)); }
            catch (Exception ex) { throw HataAnalizi.Indirme(ex, "İnternet bağlantı kontrolü", Surum.SqlUrl, null); }
            Log("İnternet bağlantısı: Microsoft sunucusuna erişilebiliyor", LogTur.Basari);

            progress.Belirsiz = false;
        }

        void DiskKontrol(string kok, int gerekenGb, string aciklama)
        {
            // Converts free bytes to GB by dividing by 1024 three times. For example,
            // 5,798,205,850 bytes is about 5.4 GB; with 6 required, that throws with cleanup
            // suggestions and the byte count.
            var surucu = new DriveInfo(kok);
            double gb = surucu.AvailableFreeSpace / 1024d / 1024d / 1024d;
            Log(kok + " sürücüsünde boş alan: " + gb.ToString("0.0") + " GB (gereken en az " + gerekenGb + " GB)");
            if (gb < gerekenGb)
            {
                string neden = kok + " sürücüsünde (" + aciklama + " sürücü) yeterli boş alan yok. Boş alan " + gb.ToString("0.0") + " GB, en az " + gerekenGb + " GB gerekiyor.";
                string[] cozumler = {
                    "Windows Ayarlar > Sistem > Depolama bölümünden 'Geçici dosyalar'ı temizleyin.",
                    "Disk Temizleme (cleanmgr) aracında 'Sistem dosyalarını temizle' seçeneğini kullanın.",
                    "Geri dönüşüm kutusunu boşaltın, gereksiz büyük dosyaları başka bir diske taşıyın.",
                    "Yeterli alan açtıktan sonra 'Kurulumu Tekrar Dene' butonuna basın."
                };
                throw new KurulumHatasi("Sistem kontrolleri", neden, cozumler, "Sürücü: " + kok + ", boş: " + surucu.AvailableFreeSpace + " bayt");
            }
        }

        // ------------------------------------------------------------- indirme

        async Task<bool> IndirVeyaOnbellektenAsync(string url, string hedef, string baslik, int adim, bool arkaPlan = false)
        {
            // Returns true when an existing target passes ImzaKontrol.MicrosoftImzali and is
            // reused, and false after a fresh download that passes the same check. A cached file
            // that fails is deleted and downloaded again; a fresh file that fails is deleted and a
            // KurulumHatasi is thrown, so a failing file never stays at the target path.
            if (File.Exists(hedef))
            {
                Log("Önbellekte dosya bulundu, doğrulanıyor: " + hedef);
                string neden = null;
                bool gecerli = await Task.Run(() => ImzaKontrol.MicrosoftImzali(hedef, out neden));
                if (gecerli)
                {
                    Log("Dosya tam ve Microsoft imzalı; yeniden indirilmeyecek.", LogTur.Basari);
                    return true;
                }
                Log("Önbellekteki dosya kullanılamaz (" + neden + "); yeniden indirilecek.", LogTur.Uyari);
                DosyaSil(hedef);
            }

            await DownloadAsync(url, hedef, baslik, adim, arkaPlan);

            string imzaNedeni = null;
            bool imzaGecerli = await Task.Run(() => ImzaKontrol.MicrosoftImzali(hedef, out imzaNedeni));
            if (!imzaGecerli)
            {
                // The size is read before deleting so the error can report how much arrived.
                long boyut = new FileInfo(hedef).Length;
                DosyaSil(hedef);
                throw new KurulumHatasi(baslik,
                    "İndirilen dosya doğrulanamadı: " + imzaNedeni + ". Dosya eksik/bozuk indi veya araya giren bir proxy/web filtresi gerçek dosya yerine başka bir içerik döndürdü.",
                    new[] { "'Kurulumu Tekrar Dene' butonuna basın; dosya baştan indirilecek.", "Şirket ağındaysanız proxy / web filtresinin download.microsoft.com ve download.visualstudio.microsoft.com adreslerine izin verdiğinden emin olun.", "Sorun sürerse farklı bir internet bağlantısı (ör. cep telefonu hotspot) ile deneyin." },
                    "URL: " + url + "\r\nDosya: " + hedef + "\r\nBoyut: " + boyut + " bayt\r\nİmza sonucu: " + imzaNedeni);
            }
            Log("Dosya Microsoft imzası ile doğrulandı.", LogTur.Basari);
            return false;
        }

        async Task DownloadAsync(string url, string hedef, string baslik, int adim, bool arkaPlan = false)
        {
            // Up to three attempts, with a 3-second pause before the second and third. A
            // WebException is retried only when HataAnalizi.TekrarDenenebilir allows it;
            // file-system and access errors stop at once. The last error is then turned into a
            // download error by HataAnalizi.Indirme. Other exception types are not caught here and
            // pass through unchanged.
            Exception son = null;
            for (int deneme = 1; deneme <= 3; deneme++)
            {
                try
                {
                    if (deneme > 1)
                    {
                        Log(baslik + ": tekrar deneniyor (" + deneme + "/3)...", LogTur.Uyari);
                        await Task.Delay(3000);
                    }
                    await TekIndirmeAsync(url, hedef, baslik, adim, arkaPlan);
                    return;
                }
                catch (WebException ex)
                {
                    son = ex;
                    Log("İndirme hatası: " + ex.Message, LogTur.Uyari);
                    if (!HataAnalizi.TekrarDenenebilir(ex)) break;
                }
                catch (IOException ex) { son = ex; break; }
                catch (UnauthorizedAccessException ex) { son = ex; break; }
            }
            throw HataAnalizi.Indirme(son, baslik, url, hedef);
        }

        async Task TekIndirmeAsync(string url, string hedef, string baslik, int adim, bool arkaPlan)
        {
            // Downloads into a .part side file and moves it onto the target only when the transfer
            // finished, so an interrupted transfer never leaves a complete-looking target; a
            // leftover .part is deleted first.
            string gecici = hedef + ".part";
            DosyaSil(gecici);

            Log(baslik + ": " + url, LogTur.Baslik);
            // A background download leaves the status card and main progress bar to the foreground
            // stage and only updates its own step's detail text.
            if (!arkaPlan)
            {
                Durum(baslik, "Bağlanılıyor...", Tema.Bordo);
                progress.Belirsiz = false;
                progress.Deger = 0;
            }

            using (var wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "ElnoNia");
                DownloadProgressChangedEventHandler olay = (s, e) =>
                {
                    // Example: 47,185,920 of 104,857,600 bytes at 45 percent reads "%45 · 45.0 MB
                    // / 100.0 MB"; when the total is unknown (0 or less), only the received amount
                    // is shown.
                    string bilgi = "%" + e.ProgressPercentage + "  ·  " + Mb(e.BytesReceived) + (e.TotalBytesToReceive > 0 ? " / " + Mb(e.TotalBytesToReceive) : "");
                    if (!arkaPlan)
                    {
                        progress.Deger = e.ProgressPercentage;
                        durumDetay.Text = bilgi;
                    }
                    adimlar.Detay(adim, (arkaPlan ? "Arka planda · " : "") + bilgi);
                };
                wc.DownloadProgressChanged += olay;

                await wc.DownloadFileTaskAsync(new Uri(url), gecici);
            }

            long boyut = new FileInfo(gecici).Length;
            // Any older target is removed first because File.Move does not overwrite an existing
            // file.
            DosyaSil(hedef);
            File.Move(gecici, hedef);
            Log("İndirildi: " + hedef + " (" + Mb(boyut) + ")", LogTur.Basari);
        }

        // ------------------------------------------- SQL kurulum medyası (/Q dosyadan kurulum)

        async Task<string> KurulumMedyasiHazirlaAsync(string bootstrapper, string mediaDir, string extractDir, string hazirPaket)
        {
            // Two paths lead to setup.exe. Without a verified package, a media folder from an
            // earlier run is reused if it has setup.exe and the tamam.txt marker; otherwise it is
            // wiped and the bootstrapper downloads the media into it. A verified package, cached
            // or just downloaded, is extracted into SQLExtract, again reusing an earlier marked
            // extraction. A marker is written only after setup.exe was found, so an unmarked
            // folder always counts as unfinished.
            string gecerliSetup = null, sqlPaketi = hazirPaket;

            if (sqlPaketi == null)
            {
                // Önceki çalıştırmadan tamamlanmış bir medya klasörü kaldıysa tekrar kullanılır.
                gecerliSetup = FindBestSetupExe(mediaDir);
                if (gecerliSetup == null || !File.Exists(Path.Combine(mediaDir, "tamam.txt")))
                {
                    // tamam.txt yoksa indirme bitmemiş olabilir (kapatıldı, disk doldu); sıfırdan başla.
                    KlasoruTemizle(mediaDir);
                    Directory.CreateDirectory(mediaDir);
                    Durum("SQL Server kurulum dosyaları indiriliyor", "Yaklaşık 250-300 MB, internet hızına göre birkaç dakika sürebilir", Tema.Bordo);
                    var dl = await RunProcessAsync(bootstrapper,
                        "/ACTION=Download /MEDIATYPE=Core /MEDIAPATH=\"" + mediaDir + "\" /QUIET",
                        "SQL Server kurulum dosyaları indiriliyor", onbellekKlasoru, "Kurulum dosyaları hazırlanıyor");
                    if (dl.ExitCode != 0) throw HataAnalizi.SqlMedyaIndirme(dl, mediaDir);
                    sqlPaketi = await Task.Run(() => GecerliSqlPaketiBul(mediaDir));
                    gecerliSetup = FindBestSetupExe(mediaDir);
                    // The marker is written only when no package came down. If one did, the
                    // extraction below writes its own marker, and on the next start
                    // GecerliSqlPaketiBul finds the package, so this folder is not checked again.
                    if (sqlPaketi == null && gecerliSetup != null)
                        File.WriteAllText(Path.Combine(mediaDir, "tamam.txt"), DateTime.Now.ToString("s"));
                }
                else
                    Log("Önceden hazırlanmış kurulum klasörü kullanılıyor: " + mediaDir, LogTur.Basari);
            }

            if (sqlPaketi != null)
            {
                string tamamMarkeri = Path.Combine(extractDir, "tamam.txt");
                gecerliSetup = FindBestSetupExe(extractDir);
                if (gecerliSetup != null && File.Exists(tamamMarkeri))
                    Log("Önceden açılmış kurulum dosyaları kullanılıyor: " + extractDir, LogTur.Basari);
                else
                {
                    KlasoruTemizle(extractDir);
                    Directory.CreateDirectory(extractDir);
                    Log("SQL Express paketi açılıyor: " + sqlPaketi);
                    // Runs the package with quiet extract-to-folder arguments in the cache folder;
                    // a non-zero exit code becomes a PaketAcma error.
                    var acma = await RunProcessAsync(sqlPaketi, "/Q /X:\"" + extractDir + "\"",
                        "SQL Express paketi açılıyor", onbellekKlasoru, "Kurulum dosyaları hazırlanıyor");
                    if (acma.ExitCode != 0) throw HataAnalizi.PaketAcma(acma, sqlPaketi, extractDir);
                    gecerliSetup = FindBestSetupExe(extractDir);
                    if (gecerliSetup != null) File.WriteAllText(tamamMarkeri, DateTime.Now.ToString("s"));
                }
            }

            // Final guard for both paths: throws when no setup.exe was found or it has since
            // disappeared.
            if (gecerliSetup == null || !File.Exists(gecerliSetup))
                throw HataAnalizi.MedyaBulunamadi(mediaDir, extractDir);

            Log("SQL setup.exe bulundu: " + gecerliSetup, LogTur.Basari);
            return gecerliSetup;
        }

        // Önbellekte Microsoft imzası doğrulanmış bir SQL Express paketi varsa yolunu döndürür;
        // kullanılamayan paketler yalnızca loglanır.
        string GecerliSqlPaketiBul(string mediaDir)
        {
            // Searches the folder and all subfolders for x64-named packages, falling back to any
            // SQLEXPR*.exe only when none match. The first candidate that passes the check wins,
            // and each rejected one is logged with its reason. A missing folder returns null at
            // once.
            if (!Directory.Exists(mediaDir)) return null;
            string[] adaylar = Directory.GetFiles(mediaDir, "SQLEXPR*_x64*.exe", SearchOption.AllDirectories);
            if (adaylar.Length == 0)
                adaylar = Directory.GetFiles(mediaDir, "SQLEXPR*.exe", SearchOption.AllDirectories);
            foreach (string aday in adaylar)
            {
                string neden;
                if (ImzaKontrol.MicrosoftImzali(aday, out neden)) return aday;
                Log("Önbellekteki SQL paketi kullanılamaz (" + neden + "): " + aday, LogTur.Uyari);
            }
            return null;
        }

        bool OnbellekteDosyaVar()
        {
            try
            {
                // Only an informational hint for the startup log; any file-system error counts as
                // no files.
                return Directory.Exists(onbellekKlasoru) &&
                       Directory.GetFiles(onbellekKlasoru, "*.exe", SearchOption.AllDirectories).Length > 0;
            }
            catch { return false; }
        }

        async Task SqlKurAsync(string setupExe)
        {
            // Records SqlKuruluyor before setup starts, so a run cut off during setup is detected
            // and warned about at the next start. An ordinary setup failure deletes the file again
            // below, so that warning appears only after an interrupted run.
            DurumYaz("SqlKuruluyor");
            DateTime kurulumBasladi = DateTime.Now;

            Durum("SQL Server " + Surum.SqlYil + " Express kuruluyor", computer + "\\" + instance + "  ·  Bu adım 5-15 dakika sürebilir, lütfen bekleyin", Tema.Bordo);

            // A non-null reason turns the update check off from the first attempt.
            string windowsUpdateNedeni = SistemBilgisi.WindowsUpdateKullanilamazNedeni();
            if (windowsUpdateNedeni != null)
                Log("Windows Update kullanılamıyor (" + windowsUpdateNedeni + "). SQL Server, güncelleme denetimi kapalı olarak kurulacak.", LogTur.Uyari);

            var sonuc = await SqlSetupCalistirAsync(setupExe, windowsUpdateNedeni == null);

            // Microsoft Update denetimi yüzünden kurulum başarısız olduysa ve instance
            // oluşmadıysa, kurulum güncelleme denetimi kapalı olarak bir kez daha denenir.
            if (windowsUpdateNedeni == null && sonuc.ExitCode != 0 && sonuc.ExitCode != 3010
                && HataAnalizi.GuncellemeDenetimiHatasi(sonuc) && !InstanceKayitli(instance))
            {
                // The second attempt runs only when the first had the update check on, ended with
                // a code other than 0 or 3010, HataAnalizi.GuncellemeDenetimiHatasi recognises its
                // result, and InstanceKayitli finds no instance registered under this name.
                Log("Microsoft Update denetimi başarısız oldu (ExitCode " + sonuc.ExitCode + "). SQL Server, güncelleme denetimi kapalı olarak otomatik tekrar kuruluyor...", LogTur.Uyari);
                Durum("SQL Server " + Surum.SqlYil + " Express kuruluyor (2. deneme)", "Microsoft Update'e ulaşılamadı; kurulum güncelleme denetimi olmadan tekrar deneniyor", Tema.Bordo);
                // The start time is reset, so analysis of a failed second attempt is based only on
                // the second run.
                kurulumBasladi = DateTime.Now;
                sonuc = await SqlSetupCalistirAsync(setupExe, false);
                if (sonuc.ExitCode == 0 || sonuc.ExitCode == 3010)
                    Log("Not: Kurulum sırasında SQL Server güncellemeleri eklenemedi; Windows Update ile sonradan yüklenebilir.", LogTur.Uyari);
            }

            // 3010 counts as success with a restart pending; any other non-zero code deletes the
            // state file and throws the analysed setup error.
            if (sonuc.ExitCode == 3010)
            {
                yenidenBaslatmaGerekli = true;
                Log("SQL Server kuruldu; Windows yeniden başlatma istiyor (ExitCode 3010).", LogTur.Uyari);
            }
            else if (sonuc.ExitCode != 0)
            {
                DurumDosyasiniSil();
                throw HataAnalizi.SqlKurulum(sonuc, instance, kurulumBasladi);
            }

            // The flag and the SqlKuruldu record are set only after success; from here on, a
            // failure or a restart resumes at the management tool.
            sqlKuruldu = true;
            DurumYaz("SqlKuruldu");
            Log("SQL Server " + Surum.SqlYil + " Express kuruldu: " + computer + "\\" + instance, LogTur.Basari);
        }

        Task<ProcessSonucu> SqlSetupCalistirAsync(string setupExe, bool guncellemeDenetimi)
        {
            // The current Windows user and the local Administrators group become sysadmins. The
            // instance gets only the database engine, mixed authentication with the chosen sa
            // password, TCP enabled and named pipes disabled. The double-quote rule in
            // SaSifresiniAl keeps the quoted /SAPWD value from breaking the command line.
            string sqlAdmins = Environment.UserDomainName + "\\" + Environment.UserName;

            string args = "/Q /ACTION=Install " +
                          "/FEATURES=SQLEngine " +
                          "/INSTANCENAME=\"" + instance + "\" " +
                          "/SECURITYMODE=SQL " +
                          "/SAPWD=\"" + saSifre + "\" " +
                          "/SQLSYSADMINACCOUNTS=\"" + sqlAdmins + "\" \"BUILTIN\\Administrators\" " +
                          "/TCPENABLED=1 " +
                          "/NPENABLED=0 " +
                          "/IACCEPTSQLSERVERLICENSETERMS " +
                          "/UpdateEnabled=" + (guncellemeDenetimi ? "True" : "False");

            // The password is passed as gizle, so RunProcessAsync replaces it with asterisks in
            // the logged command line; setup runs with its own folder as the working directory.
            return RunProcessAsync(setupExe, args,
                "SQL Server " + Surum.SqlYil + " Express kuruluyor" + (guncellemeDenetimi ? "" : " (güncelleme denetimi kapalı)"),
                Path.GetDirectoryName(setupExe), "SQL Server kurulumu", gizle: saSifre);
        }

        static bool InstanceKayitli(string ad)
        {
            // Checks the 64-bit and then the 32-bit registry view; a missing key or a read error
            // in one view only moves on, so the result is false unless a value with this name is
            // found.
            RegistryView[] viewlar = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in viewlar)
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                        if (key != null && key.GetValue(ad) != null) return true;
                }
                catch { }
            }
            return false;
        }

        // SSMS kurucusu ve paketleri arka planda, SQL Server kurulumuyla aynı anda indirilir.
        async Task<SsmsHazirlik> SsmsOnIndirAsync()
        {
            // First gets the bootstrapper through IndirVeyaOnbellektenAsync in background mode,
            // then downloads a layout of the core component into the Layout folder. LayoutKurucu
            // is filled only when the layout run exits with 0 and the layout contains its own
            // vs_SSMS.exe. Every failure is logged as a warning and swallowed, so the returned
            // object tells the main flow what is still missing.
            var haz = new SsmsHazirlik();
            adimlar.Ayarla(AdimSsmsIndir, AdimDurum.Suruyor, "Arka planda, SQL kurulumuyla aynı anda");
            try
            {
                Directory.CreateDirectory(ssmsKlasoru);
                string bootstrapper = Path.Combine(ssmsKlasoru, "vs_SSMS.exe");
                await IndirVeyaOnbellektenAsync(SsmsUrl, bootstrapper, "[SSMS] SSMS kurucusu indiriliyor (arka planda)", AdimSsmsIndir, true);
                haz.Bootstrapper = bootstrapper;

                string layout = Path.Combine(ssmsKlasoru, "Layout");
                adimlar.Detay(AdimSsmsIndir, "Arka planda · SSMS paketleri iniyor");
                // Runs with arkaPlan, so the main progress bar stays with engine setup and
                // FormKapaniyor can end this process.
                var sonuc = await RunProcessAsync(bootstrapper, string.Format(SsmsLayoutArgs, layout),
                    "SSMS paketleri önceden indiriliyor (arka planda, yalnızca temel bileşenler, English)",
                    ssmsKlasoru, "SSMS indirme", arkaPlan: true);

                string kurucu = Path.Combine(layout, "vs_SSMS.exe");
                if (sonuc.ExitCode == 0 && File.Exists(kurucu))
                {
                    long boyut = await Task.Run(() => KlasorBoyutu(layout));
                    haz.LayoutKurucu = kurucu;
                    Log("[SSMS] Paketler önceden indirildi (" + Mb(boyut) + "). SQL Server biter bitmez kurulacak.", LogTur.Basari);
                    adimlar.Ayarla(AdimSsmsIndir, AdimDurum.Tamam, "İndirildi (" + Mb(boyut) + "), kurulmayı bekliyor");
                }
                else
                {
                    Log("[SSMS] Paketler önceden indirilemedi (ExitCode " + sonuc.ExitCode + "). SSMS, kurulum sırasında internetten indirilecek.", LogTur.Uyari);
                    adimlar.Ayarla(AdimSsmsIndir, AdimDurum.Tamam, "Kurucu hazır; paketler kurulumda inecek");
                }
            }
            catch (Exception ex)
            {
                var kh = ex as KurulumHatasi;
                Log("[SSMS] Arka planda indirme yapılamadı: " + (kh != null ? kh.Neden : ex.Message) + " SSMS, SQL Server'dan sonra normal şekilde kurulacak.", LogTur.Uyari);
                // If the bootstrapper is already there, the download step is shown as skipped;
                // otherwise it is left waiting, because the main flow downloads it later.
                adimlar.Ayarla(AdimSsmsIndir, haz.Bootstrapper != null ? AdimDurum.Atlandi : AdimDurum.Bekliyor, "SQL Server'dan sonra indirilecek");
            }
            return haz;
        }

        async Task SsmsKurAsync(string bootstrapper, string layoutKurucu)
        {
            // Tries the layout first; on success the update source is switched and the method
            // returns. If that fails, or no layout exists, the bootstrapper installs online, and
            // only a failure of that run throws.
            if (layoutKurucu != null)
            {
                Durum("SQL Server Management Studio kuruluyor", "Önceden indirilen paketlerden, English  ·  5-15 dakika sürebilir, lütfen bekleyin", Tema.Bordo);
                var sonuc = await RunProcessAsync(layoutKurucu, SsmsLayoutKurArgs,
                    "SQL Server Management Studio önceden indirilen paketlerden kuruluyor (sessiz, English)",
                    Path.GetDirectoryName(layoutKurucu), "SSMS kurulumu");
                if (SsmsBasarili(sonuc))
                {
                    await GuncellemeKaynaginiAyarlaAsync(bootstrapper);
                    return;
                }
                Log("Önceden indirilen paketlerle SSMS kurulamadı (ExitCode " + sonuc.ExitCode + "). İnternetten kurulum deneniyor...", LogTur.Uyari);
            }

            Durum("SQL Server Management Studio kuruluyor", "Tamamen otomatik, English  ·  10-25 dakika sürebilir, lütfen bekleyin", Tema.Bordo);
            var internetten = await RunProcessAsync(bootstrapper, SsmsArgs,
                "SQL Server Management Studio kuruluyor (sessiz, English)", ssmsKlasoru, "SSMS kurulumu");
            if (!SsmsBasarili(internetten))
                throw HataAnalizi.Ssms(internetten);
        }

        /// <summary>
        /// Exit codes 3010 and 1641 count as success that needs a restart, 0 is plain success, and
        /// every other code is failure and leaves the restart flag unchanged.
        /// </summary>
        bool SsmsBasarili(ProcessSonucu r)
        {
            if (r.ExitCode == 3010 || r.ExitCode == 1641)
            {
                yenidenBaslatmaGerekli = true;
                Log("SSMS kuruldu; Windows yeniden başlatma istiyor (ExitCode " + r.ExitCode + ").", LogTur.Uyari);
                return true;
            }
            if (r.ExitCode != 0) return false;
            Log("SQL Server Management Studio kuruldu.", LogTur.Basari);
            return true;
        }

        // SSMS önceden indirilen paketlerden kurulduğunda güncelleme kaynağı Microsoft'un
        // SSMS kanalına çevrilir; bu başarılı olursa indirilen paketler silinir.
        async Task GuncellemeKaynaginiAyarlaAsync(string bootstrapper)
        {
            try
            {
                // Without the install folder the update command cannot run, so the layout is kept.
                // Every failure here is only a warning, because the tool is already installed.
                string klasor = SsmsKurulumKlasoru();
                if (klasor == null)
                {
                    Log("SSMS kurulum klasörü bulunamadı; güncelleme kaynağı değiştirilmedi, indirilen paketler yerinde bırakıldı: " + ssmsKlasoru, LogTur.Uyari);
                    return;
                }
                var r = await RunProcessAsync(bootstrapper,
                    "update --installPath \"" + klasor + "\" --channelUri " + SsmsKanal + " --quiet --wait --norestart",
                    "SSMS güncelleme kaynağı Microsoft olarak ayarlanıyor", ssmsKlasoru, "SSMS güncelleme ayarı");
                if (r.ExitCode == 0 || r.ExitCode == 3010)
                {
                    // Reached only after the switch succeeded with 0 or 3010; otherwise the layout
                    // stays in place.
                    KlasoruTemizle(Path.Combine(ssmsKlasoru, "Layout"));
                    Log("SSMS güncellemeleri artık Microsoft'tan alınacak; önceden indirilen paketler silindi.", LogTur.Basari);
                }
                else
                    Log("SSMS güncelleme kaynağı değiştirilemedi (ExitCode " + r.ExitCode + "). SSMS çalışır durumda; güncellemeler için paketler yerinde bırakıldı: " + Path.Combine(ssmsKlasoru, "Layout"), LogTur.Uyari);
            }
            catch (Exception ex)
            {
                Log("SSMS güncelleme kaynağı ayarlanamadı (önemli değil): " + ex.Message, LogTur.Uyari);
            }
        }

        /// <summary>
        /// Scans the uninstall entries of both views for a Management Studio entry whose version
        /// starts with 21 or more and whose InstallLocation exists. A trailing backslash is trimmed
        /// so the quoted --installPath argument ends with the folder name.
        /// </summary>
        static string SsmsKurulumKlasoru()
        {
            // x86 hive SOFTWARE\WOW6432Node'a yönlendirilir; her iki hive ayrı taranmalı.
            RegistryView[] viewlar = { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (RegistryView view in viewlar)
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey kok = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (kok == null) continue;
                        foreach (string alt in kok.GetSubKeyNames())
                        {
                            using (RegistryKey k = kok.OpenSubKey(alt))
                            {
                                string ad = k == null ? null : k.GetValue("DisplayName") as string;
                                string yol = k == null ? null : k.GetValue("InstallLocation") as string;
                                string surum = k == null ? null : k.GetValue("DisplayVersion") as string;
                                if (ad == null || ad.IndexOf("Management Studio", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                if (surum == null) continue;
                                int major;
                                // Only the part before the first dot is parsed; a value that does
                                // not parse, or a major number below 21, is skipped.
                                if (!int.TryParse(surum.Split('.')[0], out major) || major < 21) continue;   // SSMS 21+ (VS2022 tabanı)
                                if (!string.IsNullOrEmpty(yol) && Directory.Exists(yol))
                                    return yol.TrimEnd('\\');
                            }
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        static long KlasorBoyutu(string klasor)
        {
            // Adds up the sizes of all files below the folder; any error returns 0, which affects
            // only the logged size.
            try { return Directory.GetFiles(klasor, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
            catch { return 0; }
        }

        /// <summary>
        /// Looks for an uninstall entry whose name contains both Management Studio and SQL Server
        /// and whose version's first number is at least 19, the lower threshold next to
        /// SsmsKurulumKlasoru's 21. Returns the name with the version in parentheses, for the log
        /// and step text; null means the tool must be installed.
        /// </summary>
        static string MevcutSsmsBul()
        {
            RegistryView[] viewlar = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in viewlar)
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey kok = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (kok == null) continue;
                        foreach (string alt in kok.GetSubKeyNames())
                        {
                            using (RegistryKey k = kok.OpenSubKey(alt))
                            {
                                if (k == null) continue;
                                string ad = k.GetValue("DisplayName") as string;
                                string surum = k.GetValue("DisplayVersion") as string;
                                if (ad == null || ad.IndexOf("Management Studio", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                if (ad.IndexOf("SQL Server", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                if (surum == null) continue;
                                int major;
                                if (int.TryParse(surum.Split('.')[0], out major) && major >= 19)   // SSMS 19+
                                    return ad + " (" + surum + ")";
                            }
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        // ------------------------------------------------------------- süreç çalıştır

        async Task<ProcessSonucu> RunProcessAsync(string exe, string args, string baslik, string workingDirectory, string adimAdi, bool arkaPlan = false, string gizle = null)
        {
            // Starts a program without a window, sends every output line to the log and waits off
            // the UI thread. The result holds the exit code and the last 300 output lines for
            // error analysis. In background mode, lines get a prefix, the main progress bar is
            // left alone and the process is exposed through arkaPlanSureci.
            string onek = arkaPlan ? "[SSMS] " : "";
            Log(onek + baslik, LogTur.Baslik);
            Log(onek + "Çalıştırılıyor: " + exe + " " + (string.IsNullOrEmpty(gizle) ? args : args.Replace(gizle, "********")));
            if (!arkaPlan) progress.Belirsiz = true;

            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            // Child console output is decoded with the current culture's OEM code page, the code
            // page Windows console programs write in, so non-ASCII characters in installer
            // messages come through.
            var kodlama = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            psi.StandardOutputEncoding = kodlama;
            psi.StandardErrorEncoding = kodlama;
            if (!string.IsNullOrWhiteSpace(workingDirectory) && Directory.Exists(workingDirectory))
                psi.WorkingDirectory = workingDirectory;

            // Keeps only the last 300 non-empty lines; output and error events arrive on separate
            // threads, hence the lock around the queue.
            var sonSatirlar = new Queue<string>();
            object kilit = new object();
            DataReceivedEventHandler handler = (s, e) =>
            {
                // Blank lines are neither logged nor kept.
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                Log(onek + e.Data);
                lock (kilit)
                {
                    sonSatirlar.Enqueue(e.Data);
                    while (sonSatirlar.Count > 300) sonSatirlar.Dequeue();
                }
            };

            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.OutputDataReceived += handler;
                p.ErrorDataReceived += handler;
                // A program that cannot be started, for example a missing file, becomes a
                // HataAnalizi.Baslatilamadi error after the indeterminate bar is switched off.
                try { p.Start(); }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    if (!arkaPlan) progress.Belirsiz = false;
                    throw HataAnalizi.Baslatilamadi(ex, exe, adimAdi);
                }
                // Recorded only for background runs and cleared once the process exits;
                // FormKapaniyor reads it.
                if (arkaPlan) arkaPlanSureci = p;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // Waiting happens on the thread pool so the UI stays responsive; the parameterless
                // WaitForExit also waits until the redirected streams are drained, so the queue is
                // complete afterwards.
                await Task.Run(() => p.WaitForExit());
                if (arkaPlan) arkaPlanSureci = null;
                else progress.Belirsiz = false;

                // The exit code is logged in decimal and as eight hex digits, for example 3010 as
                // 0x00000BC2; any non-zero code is logged as a warning.
                Log(onek + "ExitCode: " + p.ExitCode + " (0x" + p.ExitCode.ToString("X8") + ")", p.ExitCode == 0 ? LogTur.Normal : LogTur.Uyari);
                var sonuc = new ProcessSonucu { ExitCode = p.ExitCode };
                lock (kilit) sonuc.Cikti = string.Join(Environment.NewLine, sonSatirlar.ToArray());
                return sonuc;
            }
        }

        /// <summary>
        /// Of all setup.exe files below the root, prefers the fewest path parts, then one outside
        /// an x64 folder. For example, root\setup.exe beats root\x64\setup.exe by one part; at
        /// equal depth, a path containing \x64\ sorts after one that does not. Returns null for an
        /// empty or missing root or no match.
        /// </summary>
        static string FindBestSetupExe(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return null;
            string[] bulunan = Directory.GetFiles(root, "setup.exe", SearchOption.AllDirectories);
            if (bulunan.Length == 0) return null;
            return bulunan
                .OrderBy(f => f.Split(Path.DirectorySeparatorChar).Length)
                .ThenBy(f => f.IndexOf(Path.DirectorySeparatorChar + "x64" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
                .FirstOrDefault();
        }

        // ------------------------------------------------------------- SQL instance adı

        // x86 hive SOFTWARE\WOW6432Node'a yönlendirilir; her iki hive taranmalı.
        static string FindFreeInstanceName()
        {
            // Collects registered instance names from both registry views, then tries ERP12,
            // ERP12_2 and so on up to ERP12_99, skipping any name that is registered or still has
            // a service key. For example, with ERP12 and ERP12_2 taken the result is ERP12_3.
            // Comparison ignores case.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            RegistryView[] viewlar = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in viewlar)
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                        if (key != null)
                            foreach (string ad in key.GetValueNames())
                                existing.Add(ad);
                }
                catch { }
            }

            Func<string, bool> serviceExists = ad =>
            {
                if (existing.Contains(ad)) return true;
                // Kayıtlı instance olmasa bile servis kaydı kalmış olabilir; o ad da kullanılmaz.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\MSSQL$" + ad))
                    return key != null;
            };

            if (!serviceExists("ERP12")) return "ERP12";
            for (int i = 2; i < 100; i++)
                if (!serviceExists("ERP12_" + i)) return "ERP12_" + i;

            // Reached only when all 99 candidate names are taken; the error lists the registered
            // names found.
            throw new KurulumHatasi("Sistem kontrolleri",
                "Bu bilgisayarda ERP12 ile ERP12_99 arasındaki tüm instance adları kullanımda.",
                new[] { "Kullanılmayan ERP12_x instance'larını Denetim Masası > Programlar ve Özellikler > Microsoft SQL Server bölümünden kaldırın." },
                "Bulunan instance'lar: " + string.Join(", ", existing.ToArray()));
        }

        // -------------------------------------------------- tekrar deneme için durum ve temizlik

        string KaldigiYerdenInstance()
        {
            // Parses key=value lines; lines without = are ignored, and a duplicate key makes
            // ToDictionary throw, which the catch turns into null. Returns the instance only for
            // stage SqlKuruldu with the instance still registered, restoring saSifre on the way:
            // SaVarsayilan=0 gives null, anything else the default. Any other readable state is
            // deleted, after a warning when the stage was SqlKuruluyor.
            try
            {
                if (!File.Exists(durumDosyasi)) return null;
                var d = File.ReadAllLines(durumDosyasi).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
                string asama, buInstance;
                if (!d.TryGetValue("Asama", out asama) || !d.TryGetValue("Instance", out buInstance))
                    return null;

                // Reads only the process's own registry view here, unlike FindFreeInstanceName and
                // InstanceKayitli, which read both views.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                {
                    bool kayitli = key != null && key.GetValue(buInstance) != null;
                    if (asama == "SqlKuruldu" && kayitli)
                    {
                        string varsayilan;
                        saSifre = d.TryGetValue("SaVarsayilan", out varsayilan) && varsayilan == "0" ? null : VarsayilanSaSifre;
                        return buInstance;
                    }
                    if (asama == "SqlKuruluyor")
                        Log("Uyarı: Önceki çalıştırmada " + buInstance + " instance'ının kurulumu yarıda kesilmiş. " + (kayitli ? "Yarım kalan instance, Denetim Masası > Programlar ve Özellikler'den kaldırılmalıdır. Yeni kurulum bir sonraki boş adla yapılacak." : "Instance oluşmamış; kurulum aynı adla tekrar denenecek."), LogTur.Uyari);
                }
                DurumDosyasiniSil();
            }
            catch { }
            return null;
        }

        // Şifre durum dosyasına yazılmaz; yalnızca varsayılan şifrenin kullanılıp kullanılmadığı kaydedilir.
        void DurumYaz ( string asama )
        {
            // Overwrites the whole file with the stage, the instance, the default-password flag
            // and a sortable timestamp; write errors are ignored, so at worst the resume
            // information is lost.
            try { File.WriteAllText ( durumDosyasi,
                  "Asama=" + asama + Environment.NewLine +
                  "Instance=" + instance + Environment.NewLine +
                  "SaVarsayilan=" + ( saSifre == VarsayilanSaSifre ? "1" : "0" ) + Environment.NewLine +
                  "Tarih=" + DateTime.Now.ToString ( "s" ) + Environment.NewLine ); }
            catch { }
        }

        void DurumDosyasiniSil() { DosyaSil(durumDosyasi); }

        // Kurulum tamamlanınca indirilen SQL medya klasörleri ve kurulum dosyaları silinir.
        void OnbellegiTemizle()
        {
            // Errors while deleting are only logged, because the installation has already
            // succeeded at this point.
            try
            {
                KlasoruTemizle(Path.Combine(onbellekKlasoru, "SQLMedia"));
                KlasoruTemizle(Path.Combine(onbellekKlasoru, "SQLExtract"));
                // The *.exe* pattern also matches leftover .exe.part files; only the top level of
                // the cache folder is searched.
                foreach (string dosya in Directory.GetFiles(onbellekKlasoru, "*.exe*"))
                    DosyaSil(dosya);
                Log("İndirilen kurulum dosyaları temizlendi: " + onbellekKlasoru);
            }
            catch (Exception ex) { Log("Önbellek temizlenemedi (önemli değil): " + ex.Message, LogTur.Uyari); }
        }

        static void KlasoruTemizle(string klasor)
        {
            // No catch here: a failed delete throws to the caller, which ends the run with an
            // error in KurulumMedyasiHazirlaAsync and is caught and logged elsewhere.
            if (Directory.Exists(klasor)) Directory.Delete(klasor, true);
        }

        static void DosyaSil(string yol) { try { if (File.Exists(yol)) File.Delete(yol); } catch { } }

        /// <summary>
        /// Example: 1,572,864 bytes gives 1.5 MB.
        /// </summary>
        static string Mb(long bayt) { return (bayt / 1024d / 1024d).ToString("0.0") + " MB"; }

        /// <summary>
        /// A file is shown selected in its folder, a folder is opened itself, and a path that does
        /// not exist yet opens its parent folder; start errors are ignored.
        /// </summary>
        public static void KlasorAc(string dosya)
        {
            try
            {
                if (File.Exists(dosya)) Process.Start("explorer.exe", "/select,\"" + dosya + "\"");
                else if (Directory.Exists(dosya)) Process.Start("explorer.exe", "\"" + dosya + "\"");
                else Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(dosya) + "\"");
            }
            catch { }
        }

        // ------------------------------------------------------------- SA şifresi

        string SaGosterim()
        {
            // Null saSifre means a resumed installation whose custom password this run does not
            // know.
            return saSifre ?? "önceki kurulumda belirlenen şifre";
        }

        // Kutu boşsa varsayılan yazılır; hatalıysa kurulum denemeden kullanıcı uyarılır.
        bool SaSifresiniAl()
        {
            // Rules in order: no double quote, at least 8 characters, and at least three of upper
            // case, lower case, digit and other characters. For example, abcdefg1 has only lower
            // case and a digit, two groups, so it is rejected; abcdefg1! adds a symbol and passes.
            // On success the password is stored and the box locked; on failure nothing is stored
            // and the box gets focus.
            string sifre = saKutusu.Text;
            if (string.IsNullOrWhiteSpace(sifre))
            {
                sifre = VarsayilanSaSifre;
                saKutusu.Text = sifre;
            }

            string neden = null;
            if (sifre.Contains("\""))
                neden = "Şifre çift tırnak (\") karakteri içeremez.";
            else if (sifre.Length < 8)
                neden = "Şifre en az 8 karakter olmalıdır.";
            else
            {
                int grup = (sifre.Any(char.IsUpper) ? 1 : 0) + (sifre.Any(char.IsLower) ? 1 : 0) + (sifre.Any(char.IsDigit) ? 1 : 0) + (sifre.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
                if (grup < 3)
                    neden = "Şifre şu dört gruptan en az üçünü içermelidir: büyük harf, küçük harf, rakam, sembol (. ! @ # vb.).";
            }

            if (neden != null)
            {
                MessageBox.Show(this, neden + "\n\nSQL Server güçlü bir SA şifresi ister; uygun olmayan şifreyle kurulum yarıda hata verir.\n\nÖrnek uygun şifre: Ornek1234.\nKutuyu boş bırakırsanız Ornek1234. kullanılır.",
                    "SA şifresi uygun değil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                saKutusu.Focus();
                saKutusu.SelectAll();
                return false;
            }

            saSifre = sifre;
            saKutusu.ReadOnly = true;
            return true;
        }

        // ------------------------------------------------------------- yardımcılar

        void AdimBaslat(int i) { aktifAdim = i; adimlar.Ayarla(i, AdimDurum.Suruyor, null); }
        /// <summary>
        /// Marks a step done with its result text; unlike AdimBaslat it leaves aktifAdim unchanged.
        /// </summary>
        void AdimBitir(int i, string detay) { adimlar.Ayarla(i, AdimDurum.Tamam, detay); }

        string AktifAdimAdi()
        {
            // Falls back to the general name when no step is active or the index is outside the
            // list.
            if (aktifAdim < 0 || aktifAdim >= adimlar.Adimlar.Count) return "Kurulum";
            return adimlar.Adimlar[aktifAdim].Metin;
        }

        void Durum(string baslik, string detay, Color renk)
        {
            durumBaslik.Text = baslik;
            // Bordo is the normal working color and shows the title in the ink color; only the
            // success and danger colors tint the title.
            durumBaslik.ForeColor = renk == Tema.Bordo ? Tema.Murekkep : renk;
            durumDetay.Text = detay;
        }

        void SureyiGuncelle()
        {
            TimeSpan t = sure.Elapsed;
            // Minutes are total minutes, so a run past an hour keeps counting: 3725 seconds show
            // as 62:05.
            sureEtiketi.Text = "Geçen süre: " + ((int)t.TotalMinutes).ToString("00") + ":" + t.Seconds.ToString("00");
        }

        void FormKapaniyor(object sender, FormClosingEventArgs e)
        {
            // Closing is refused while a run is active, since a setup program could be cut off.
            if (calisiyor)
            {
                MessageBox.Show(this, "Kurulum devam ediyor. Şu anda kapatırsanız SQL Server / SSMS yarım kalabilir.\n\nLütfen kurulumun bitmesini bekleyin.",
                    "ERP12 SQL Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
                return;
            }
            // A background process can outlive a failed run, when calisiyor is already false; the
            // user may then close the window and end it.
            var surec = arkaPlanSureci;
            if (surec != null && !surec.HasExited)
            {
                var sec = MessageBox.Show(this, "SSMS paketleri arka planda inmeye devam ediyor.\n\nKapatırsanız indirme durdurulur; inen kısım silinmez ve programı tekrar çalıştırdığınızda kaldığı yerden devam eder.\n\nKapatılsın mı?",
                    "ERP12 SQL Kurulum", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (sec != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // Arka plandaki indirme, alt süreçleriyle birlikte sonlandırılır.
                SistemBilgisi.KomutCiktisi("taskkill", "/T /F /PID " + surec.Id);
            }
        }

        // ------------------------------------------------------------- log

        void Log(string text)
        {
            Log(text, LogTur.Normal);
        }

        void Log(string text, LogTur tur)
        {
            // Child process output handlers call this from other threads; those calls are
            // re-posted to the UI thread with BeginInvoke, which does not wait, so the caller's
            // thread never blocks.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, LogTur>(Log), text, tur);
                return;
            }

            string saat = DateTime.Now.ToString("HH:mm:ss");
            Color renk;
            switch (tur)
            {
                case LogTur.Baslik: renk = Color.White; break;
                case LogTur.Basari: renk = Tema.LogBasari; break;
                case LogTur.Uyari: renk = Tema.LogUyari; break;
                case LogTur.Hata: renk = Tema.LogHata; break;
                default: renk = Tema.LogMetin; break;
            }

            // Moves the selection to the end so the colors set next apply only to the appended
            // text: the time in grey, then the message in the type's color.
            logBox.SelectionStart = logBox.TextLength;
            logBox.SelectionLength = 0;
            logBox.SelectionColor = Tema.Gri;
            logBox.AppendText(saat + "  ");
            logBox.SelectionColor = renk;
            logBox.AppendText((tur == LogTur.Baslik ? "▸ " : "") + text + Environment.NewLine);
            logBox.ScrollToCaret();
            // Every on-screen line also goes to the file, without color and with a full date.
            LogDosyaya(text);
        }

        void LogDosyaya(string text)
        {
            string satir = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine;
            lock (logKilidi)
            {
                // File errors are ignored so logging can never stop the installation, and the lock
                // keeps lines from different threads apart.
                try { File.AppendAllText(logFile, satir, Encoding.UTF8); }
                catch { }
            }
        }
    }
}
