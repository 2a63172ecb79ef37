/*
 * Tests the edition picker: Program.Main opening SurumSecForm, the incompatibility reason on each
 * card built from the registry's Windows build and .NET release, choosing by click, Space and
 * Vazgeç, and preselecting a card whose install was left half done. Cards are read through the
 * form's private field kartlar. Input is driven by invoking the cards' protected OnMouseDown and
 * OnKeyDown through reflection. The registry values a test changes are written back in finally.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ElnoNia.Tests
{
    public class SurumSecimiTestleri : IDisposable
    {
        public SurumSecimiTestleri() { Ortam.Temizle(); }
        public void Dispose() { Ortam.Temizle(); }

        static System.Collections.Generic.List<SurumKarti> Kartlar(SurumSecForm f)
        {
            return Arayuz.Alan<System.Collections.Generic.List<SurumKarti>>(f, "kartlar");
        }

        static void Tikla(Control kart)
        {
            // A left-button press at (30, 30) inside the card, which the tests treat as a click.
            Arayuz.Cagir(kart, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 30, 30, 0));
        }

        [Fact]
        public void Baslangic_yonetici_olarak_surum_secimini_acar()
        {
            // Asserted first, so a run without administrator rights fails here rather than later
            // inside Main.
            Assert.True(Program.IsAdministrator());
            string acilan = null;
            Arayuz.Calistir(() =>
            {
                // When SurumSecForm opens, the handler records its title and card count and then
                // presses Vazgeç to close it.
                Arayuz.Yakala("SurumSecForm", f =>
                {
                    acilan = f.Text + " / " + Kartlar((SurumSecForm)f).Count;
                    Arayuz.Buton(f, "Vazgeç").PerformClick();
                });
                Arayuz.Cagir(typeof(Program), "Main");
                return Task.CompletedTask;
            });
            // Four cards are expected, one for each edition.
            Assert.Equal("RALVANOR SQL Server Express Kurulumu - Sürüm seçimi / 4", acilan);
        }

        [Fact]
        public void Kartlar_ilk_engeli_gosterir_ve_secim_kurallarina_uyar()
        {
            // The keys holding the Windows build number and the .NET 4 release value that the
            // cards check.
            const string cv = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", net = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            try
            {
                Arayuz.Calistir(async () =>
                {
                    // Windows 8.1 with .NET 4.6: the build is the first failing reason where both fail.
                    Ortam.Kaydet(cv, "CurrentBuildNumber", "9600");
                    Ortam.Kaydet(net, "Release", 393295);
                    using (var f = new SurumSecForm())
                    {
                        f.Show();
                        var k = Kartlar(f);
                        Assert.Null(k[0].UyumsuzlukNedeni);
                        Assert.Equal("en az Windows 10 / Server 2016 gerekir (bu bilgisayar: Windows 10 Pro 22H2)", k[1].UyumsuzlukNedeni);
                        Assert.StartsWith("en az Windows 10 (1607)", k[3].UyumsuzlukNedeni);

                        // An incompatible card refuses; a compatible one is chosen; nothing chosen yet
                        // makes Devam warn.
                        Tikla(k[1]);
                        // An incompatible card refuses the click, so nothing is chosen.
                        Assert.Null(f.Secilen);
                        var mesaj = Arayuz.Yakala("MessageBox");
                        Arayuz.Alan<ModernButton>(f, "devam").PerformClick();
                        // The message box is captured instead of shown, and the test waits until
                        // exactly one has been recorded.
                        await Arayuz.Bekle(() => mesaj.Count == 1);
                        Assert.StartsWith("Sürüm seçilmedi", mesaj[0]);
                        Label etiket = Arayuz.Alan<Label>(f, "seciliEtiket");
                        Assert.Equal(Tema.Tehlike, etiket.ForeColor);
                        // After the refused Devam, only the first card, the compatible one, is
                        // flagged with Uyari.
                        Assert.Equal(new[] { true, false, false, false }, k.Select(x => x.Uyari).ToArray());
                        Assert.True(f.Visible);

                        Tikla(k[0]);
                        Assert.Same(Surum.Tumu[0], f.Secilen);
                        Assert.Equal("Seçilen: SQL Server 2017 Express", etiket.Text);
                        // Choosing a card clears its warning flag and updates the label with the
                        // edition's name.
                        Assert.False(k[0].Uyari);
                    }

                    // Windows 10 22H2 with .NET 4.6.2: only the 2022 and 2025 cards fail, on .NET.
                    Ortam.Kaydet(cv, "CurrentBuildNumber", "19045");
                    Ortam.Kaydet(net, "Release", 394802);
                    using (var f = new SurumSecForm())
                    {
                        f.Show();
                        var k = Kartlar(f);
                        Assert.Null(k[1].UyumsuzlukNedeni);
                        Assert.Equal(".NET Framework 4.7.2 veya üstü gerekir", k[2].UyumsuzlukNedeni);
                        // Space chooses like a click; Vazgeç ends with Cancel.
                        Arayuz.Cagir(k[1], "OnKeyDown", new KeyEventArgs(Keys.Space));
                        Assert.Same(Surum.Tumu[1], f.Secilen);
                        Arayuz.Buton(f, "Vazgeç").PerformClick();
                        // Vazgeç sets DialogResult to Cancel.
                        Assert.Equal(DialogResult.Cancel, f.DialogResult);
                    }
                });
            }
            finally
            {
                // Writes back build 19045 and release 528040, the values the other tests expect to
                // find.
                Ortam.Kaydet(cv, "CurrentBuildNumber", "19045");
                Ortam.Kaydet(net, "Release", 528040);
            }
        }

        [Fact]
        public void Yarim_kalan_kurulum_rozetle_ve_secili_gelir()
        {
            // A state file for 2019, written before the form is built, since the badge and
            // preselection come from it.
            Ortam.DurumYaz("2019", "Asama=SqlKuruldu\r\nInstance=ERP12\r\nSaVarsayilan=1\r\n");
            Arayuz.Calistir(() =>
            {
                using (var f = new SurumSecForm())
                {
                    f.Show();
                    var k = Kartlar(f);
                    Assert.Equal(new[] { false, true, false, false }, k.Select(x => x.YarimKalan).ToArray());
                    Assert.Same(Surum.Tumu[1], f.Secilen);
                    // The label gains a second line, after CRLF, saying the half-finished install
                    // resumes where it stopped.
                    Assert.Equal("Seçilen: SQL Server 2019 Express\r\nYarım kalan kurulum kaldığı yerden devam eder", Arayuz.Alan<Label>(f, "seciliEtiket").Text);
                }
                return Task.CompletedTask;
            });
        }
    }
}
