/*
 * Builds two dialogs: a screen for choosing the one server edition to install, and a screen that
 * explains a failed setup step. SurumSecForm reads the machine's Windows build, .NET Framework
 * release and 64-bit flag once. It turns each entry of Surum.Tumu into a SurumKarti carrying
 * either null or a blocking reason, and lays the cards out in a two-column grid. A click or Space
 * on a card raises Secildi; the form's Sec then marks exactly that card, and Onayla closes with OK
 * only after Secilen is set. HataForm is opened through its static Goster and stacks a
 * KurulumHatasi as cause, numbered fixes, technical text and log path, and can copy the same
 * content to the clipboard as plain text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ElnoNia
{
    /// <summary>Kurulacak SQL Server sürümü seçim kartı.</summary>
    internal class SurumKarti : Control
    {
        /// <summary>
        /// Set once in the constructor. Both painting and the form's selection logic read the
        /// edition data from here.
        /// </summary>
        public readonly SurumBilgisi Bilgi;
        /// <summary>
        /// Null means the edition can be installed here. Any other value marks the card
        /// incompatible and is shown after the cross line at the bottom of the card.
        /// </summary>
        public readonly string UyumsuzlukNedeni;
        /// <summary>
        /// Evaluated once when the card is built, so a later change on disk does not reach an open
        /// card.
        /// </summary>
        public readonly bool YarimKalan;

        /// <summary>
        /// Selection, hover and warning state only affect painting; each change is followed by
        /// Invalidate so the border and dot are redrawn.
        /// </summary>
        private bool secili;
        private bool hover;
        private bool uyari;

        public SurumKarti(SurumBilgisi bilgi, string uyumsuzlukNedeni)
        {
            Bilgi = bilgi;
            UyumsuzlukNedeni = uyumsuzlukNedeni;
            YarimKalan = bilgi.YarimKalanKurulumVar();
            // The card paints its whole surface in OnPaint into a double buffer. ResizeRedraw
            // repaints on size changes, and Selectable lets it take focus so Space and the focus
            // border work.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Incompatible cards show the No cursor and are left out of Tab order, so keyboard
            // users only reach cards that can be chosen.
            Cursor = uyumsuzlukNedeni == null ? Cursors.Hand : Cursors.No;
            TabStop = uyumsuzlukNedeni == null;
            AccessibleName = "SQL Server " + bilgi.Yil + " Express";
            // Exposed as a radio button because the form lets only one card be selected at a time.
            AccessibleRole = AccessibleRole.RadioButton;
        }

        public bool Uyumlu
        {
            get { return UyumsuzlukNedeni == null; }
        }

        public bool Secili
        {
            get { return secili; }
            set { secili = value; Invalidate(); }
        }

        public bool Uyari
        {
            get { return uyari; }
            set { uyari = value; Invalidate(); }
        }

        public event EventHandler Secildi;
        public event EventHandler OnaylandiCiftTik;

        /// <summary>
        /// Does not set Secili itself; it only takes focus and raises Secildi, and the listener
        /// decides which card becomes selected. Incompatible cards return before focusing, so they
        /// never raise the event.
        /// </summary>
        private void Sec()
        {
            if (!Uyumlu)
            {
                return;
            }
            Focus();
            if (Secildi != null)
            {
                Secildi(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                Sec();
            }
        }

        /// <summary>
        /// The first click of a double-click has already selected the card through OnMouseDown.
        /// This only adds the confirm signal, and only for compatible cards.
        /// </summary>
        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            if (Uyumlu && OnaylandiCiftTik != null)
            {
                OnaylandiCiftTik(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Hover only changes the border of compatible cards, but it is tracked for every card.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Focus changes the border color, so the card is repainted when focus arrives or leaves.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        /// <summary>
        /// Marks Space as an input key so it reaches OnKeyDown, where it selects the card like a
        /// left click.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        {
            return k == Keys.Space || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Space)
            {
                Sec();
            }
        }

        /// <summary>
        /// Every position below is a fixed pixel offset laid out for the 362 by 172 size the form
        /// gives each card.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Incompatible cards always use the surface color, even if Secili were set; compatible
            // cards get a light tint when selected and white otherwise.
            Color dolgu = !Uyumlu ? Tema.Yuzey : (secili ? Color.FromArgb(252, 244, 245) : Color.White);
            // Clearing with the parent's color makes the corners outside the rounded path blend
            // into the panel behind the card.
            g.Clear(Parent != null ? Parent.BackColor : Tema.Yuzey);
            // Inset by one pixel and shrunk by three so the 2.5 pixel border pen stays inside the
            // control bounds.
            Rectangle rect = new Rectangle(1, 1, Width - 3, Height - 3);
            using (GraphicsPath yol = Tema.Yuvarlak(rect, 8))
            {
                using (SolidBrush f = new SolidBrush(dolgu))
                {
                    g.FillPath(f, yol);
                }
                // Border precedence is selected, then warning, then hover on a compatible card or
                // focus, then the default. Focus counts even on an incompatible card.
                Color kenar = secili ? Tema.Bordo : (uyari ? Tema.Tehlike : (hover && Uyumlu || Focused ? Tema.AcikGri : Tema.Kenar));
                using (Pen p = new Pen(kenar, (secili || uyari) ? 2.5f : 1f))
                {
                    g.DrawPath(p, yol);
                }
            }

            // Radyo noktası
            Rectangle daire = new Rectangle(20, 22, 20, 20);
            using (SolidBrush f = new SolidBrush(Uyumlu ? Color.White : Tema.Yuzey))
            {
                g.FillEllipse(f, daire);
            }
            using (Pen p = new Pen(secili ? Tema.Bordo : Tema.AcikGri, 2f))
            {
                g.DrawEllipse(p, daire);
            }
            // The 10 by 10 dot offset by 5 sits centered inside the 20 by 20 ring.
            if (secili)
            {
                using (SolidBrush f = new SolidBrush(Tema.Bordo))
                {
                    g.FillEllipse(f, new Rectangle(daire.X + 5, daire.Y + 5, 10, 10));
                }
            }

            Color renk = Uyumlu ? Tema.Murekkep : Tema.AcikGri;
            Color golge = Uyumlu ? Tema.Gri : Tema.AcikGri;
            TextRenderer.DrawText(g, "SQL Server " + Bilgi.Yil + " Express", BaslikFont, new Point(50, 17), renk);
            TextRenderer.DrawText(g, Bilgi.Aciklama, Tema.Normal, new Point(51, 47), golge);
            TextRenderer.DrawText(g, "Windows", Tema.Kucuk, new Point(51, 80), golge);
            TextRenderer.DrawText(g, "en az " + Bilgi.MinWindowsMetin, Tema.Normal, new Point(120, 78), renk);
            TextRenderer.DrawText(g, ".NET", Tema.Kucuk, new Point(51, 103), golge);
            TextRenderer.DrawText(g, "en az " + Bilgi.MinNetMetin, Tema.Normal, new Point(120, 101), renk);

            using (Pen p = new Pen(Tema.Kenar))
            {
                g.DrawLine(p, 20, 134, Width - 20, 134);
            }
            // Area below the separator at y 134, used for the wrapped incompatibility reason.
            Rectangle alan = new Rectangle(20, 140, Width - 40, Height - 146);
            if (Uyumlu)
            {
                using (Pen p = new Pen(Tema.Basari, 2f))
                {
                    // Three points form a check mark left of the compatibility text.
                    g.DrawLines(p, new[] { new Point(22, 154), new Point(26, 158), new Point(33, 150) });
                }
                TextRenderer.DrawText(g, "Bu bilgisayarla uyumlu", Tema.Kalin, new Rectangle(40, 144, Width - 60, 20),
                    Tema.Basari, TextFormatFlags.EndEllipsis);
            }
            else
            {
                // WordBreak lets a long reason wrap inside alan, and EndEllipsis cuts whatever
                // still does not fit.
                TextRenderer.DrawText(g, "✕  Bu bilgisayarda kurulamaz: " + UyumsuzlukNedeni, Tema.Kucuk, alan,
                    Tema.Tehlike, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
            }

            // Yarım kalan kurulum rozeti
            if (YarimKalan)
            {
                string rozet = "Yarım kalan kurulum";
                Size olcu = TextRenderer.MeasureText(rozet, RozetFont);
                // Right-aligned: x is Width minus text width minus 34 and the width is text width
                // plus 14, so the badge always ends at Width - 20, the same margin as the
                // separator line.
                Rectangle rr = new Rectangle(Width - olcu.Width - 34, 143, olcu.Width + 14, 22);
                using (GraphicsPath yol = Tema.Yuvarlak(rr, 4))
                using (SolidBrush f = new SolidBrush(Tema.BordoAcik))
                {
                    g.FillPath(f, yol);
                }
                TextRenderer.DrawText(g, rozet, RozetFont, rr, Tema.Bordo, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Static fonts are shared by all cards for the life of the process.
        /// </summary>
        private static readonly Font BaslikFont = new Font("Segoe UI Semibold", 13f);
        private static readonly Font RozetFont = new Font("Segoe UI Semibold", 8f);
    }

    /// <summary>Sürüm seçim ekranı.</summary>
    internal class SurumSecForm : Form
    {
        /// <summary>
        /// Kept in Surum.Tumu order. Sec and Onayla walk this list to keep a single selection and
        /// to set or clear warnings.
        /// </summary>
        private readonly System.Collections.Generic.List<SurumKarti> kartlar = new System.Collections.Generic.List<SurumKarti>();
        private readonly Label seciliEtiket;
        private readonly ModernButton devam;

        /// <summary>
        /// Null until a compatible card is chosen. The caller reads it after the dialog returns OK.
        /// </summary>
        public SurumBilgisi Secilen { get; private set; }

        public SurumSecForm()
        {
            Text = "RALVANOR SQL Server Express Kurulumu - Sürüm seçimi";
            Icon = Tema.Ikon;
            // Scaling is switched off because cards and buttons are placed at fixed pixel
            // positions.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(780, 600);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Tema.Yuzey;
            Font = Tema.Normal;

            Panel orta = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Yuzey };
            Panel alt = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
            alt.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Tema.Kenar))
                {
                    e.Graphics.DrawLine(p, 0, 0, alt.Width, 0);
                }
            };

            // Docking runs from the last added control to the first. The header docks at the top
            // first, then the thin colored strip below it, then the footer at the bottom, and orta
            // fills what remains.
            Controls.Add(orta);
            Controls.Add(alt);
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Tema.Bordo });
            Controls.Add(Baslik());

            orta.Controls.Add(new Label
            {
                Text = "Hangi SQL Server sürümü kurulsun?",
                Font = new Font("Segoe UI Semibold", 13f),
                ForeColor = Tema.Murekkep,
                AutoSize = true,
                Location = new Point(22, 18)
            });
            orta.Controls.Add(new Label
            {
                Text = "Yalnızca bir sürüm seçebilirsiniz. Seçimden sonra kurulum ekranı açılır; SSMS, SA şifresi ve diğer ayarlar aynıdır.",
                ForeColor = Tema.Gri,
                AutoSize = true,
                Location = new Point(24, 50)
            });

            string winMetin;
            int build;
            // A build of zero or below skips the Windows check in the loop, so an unreadable
            // version does not block any edition.
            SistemBilgisi.WindowsSurumu(out winMetin, out build);
            int netRelease = SistemBilgisi.NetFrameworkRelease();
            bool x64 = Environment.Is64BitOperatingSystem;

            // Checks run in a fixed order: 32-bit Windows, then Windows build, then .NET release.
            // Only the first failing check becomes the card's reason.
            for (int i = 0; i < Surum.Tumu.Length; i++)
            {
                SurumBilgisi bilgi = Surum.Tumu[i];
                string engel = null;
                if (!x64)
                {
                    engel = "64 bit Windows gerekir (bu bilgisayar 32 bit)";
                }
                else if (build > 0 && build < bilgi.MinWindowsBuild)
                {
                    engel = "en az " + bilgi.MinWindowsMetin + " gerekir (bu bilgisayar: " + winMetin + ")";
                }
                else if (netRelease < bilgi.MinNetRelease)
                {
                    engel = ".NET Framework " + bilgi.MinNetMetin + " veya üstü gerekir";
                }
                // Two columns, filled left to right. For example, i = 3 gives Left 22 + 1*376 =
                // 398 and Top 84 + 1*182 = 266, the second column of the second row.
                SurumKarti kart = new SurumKarti(bilgi, engel)
                {
                    Left = 22 + i % 2 * 376,
                    Top = 84 + i / 2 * 182,
                    Width = 362,
                    Height = 172
                };
                kart.Secildi += delegate(object o, EventArgs e) { Sec((SurumKarti)o); };
                // Double-click selects and confirms at once; Sec ignores incompatible cards, but
                // Onayla still runs and reports if nothing is selected.
                kart.OnaylandiCiftTik += delegate(object o, EventArgs e) { Sec((SurumKarti)o); Onayla(); };
                kartlar.Add(kart);
                orta.Controls.Add(kart);
            }

            seciliEtiket = new Label
            {
                Text = "Henüz bir sürüm seçilmedi.",
                ForeColor = Tema.Gri,
                AutoSize = false,
                Size = new Size(415, 44),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Location = new Point(22, 10),
                BackColor = Color.White
            };
            alt.Controls.Add(seciliEtiket);

            devam = Tema.Buton("Devam", Tema.Bordo, 180);
            devam.Location = new Point(578, 13);
            devam.Click += delegate { Onayla(); };
            alt.Controls.Add(devam);
            ModernButton vazgec = Tema.Buton("Vazgeç", Tema.Gri, 120);
            // Placed 10 pixels left of the Devam button: 578 - 10 - 120 = 448.
            vazgec.Location = new Point(devam.Left - 10 - 120, 13);
            vazgec.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            alt.Controls.Add(vazgec);
            // Enter triggers Devam and therefore Onayla; Escape triggers Vazgeç and closes with
            // Cancel.
            AcceptButton = devam;
            CancelButton = vazgec;

            // Önceki kurulum kaldığı yerden devam edilecekse, geçen sürüm ilk seçili gelsin.
            SurumKarti varsayilan = kartlar.FirstOrDefault(delegate(SurumKarti k) { return k.YarimKalan && k.Uyumlu; });
            if (varsayilan != null)
            {
                Sec(varsayilan);
            }
        }

        /// <summary>
        /// Header band for the selection screen. The admin status label is positioned in the Layout
        /// handler because its right alignment needs the panel's final width.
        /// </summary>
        private Control Baslik()
        {
            Panel panel = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Tema.Siyah };
            panel.Controls.Add(new Label
            {
                Text = "RALVANOR SQL Server Express Kurulumu",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 17f),
                AutoSize = true,
                Location = new Point(22, 10)
            });
            panel.Controls.Add(new Label
            {
                Text = "Örnek Bilişim  ·  SQL Server + SQL Server Management Studio otomatik kurulum  ·  v" + Surum.UygulamaSurumu,
                ForeColor = Tema.AcikGri,
                AutoSize = true,
                Location = new Point(25, 47)
            });
            Label yonetici = new Label
            {
                Text = Program.IsAdministrator() ? "●  Yönetici olarak çalışıyor" : "●  Yönetici yetkisi YOK",
                ForeColor = Tema.AcikGri,
                Font = Tema.Kucuk,
                AutoSize = true
            };
            panel.Controls.Add(yonetici);
            panel.Layout += delegate { yonetici.Location = new Point(panel.Width - yonetici.Width - 22, 50); };
            return panel;
        }

        /// <summary>
        /// Makes the given card the only selected one, stores its data in Secilen and clears any
        /// warning borders left by a failed Onayla. Incompatible cards are ignored, so Secilen
        /// always points to a compatible edition.
        /// </summary>
        private void Sec(SurumKarti kart)
        {
            if (!kart.Uyumlu)
            {
                return;
            }
            foreach (SurumKarti k in kartlar)
            {
                k.Secili = (k == kart);
            }
            Secilen = kart.Bilgi;
            // A second line is added when the chosen edition has a half-finished install to
            // resume.
            seciliEtiket.Text = "Seçilen: SQL Server " + kart.Bilgi.Yil + " Express" +
                (kart.YarimKalan ? "\r\nYarım kalan kurulum kaldığı yerden devam eder" : "");
            seciliEtiket.ForeColor = Tema.Murekkep;
            foreach (SurumKarti k in kartlar)
            {
                k.Uyari = false;
            }
        }

        /// <summary>
        /// With nothing selected, the form stays open: the label turns red, every compatible card
        /// gets a warning border and a message box is shown. Otherwise it closes with OK so the
        /// caller can read Secilen.
        /// </summary>
        private void Onayla()
        {
            if (Secilen == null)
            {
                seciliEtiket.Text = "Devam etmek için kurulacak SQL Server sürümünü seçmelisiniz.";
                seciliEtiket.ForeColor = Tema.Tehlike;
                foreach (SurumKarti k in kartlar)
                {
                    k.Uyari = k.Uyumlu;
                }
                MessageBox.Show(this,
                    "Lütfen kurulacak SQL Server sürümünü seçin.\n\nKartlardan birine tıklayarak seçim yapabilirsiniz; yalnızca bir sürüm seçilebilir.",
                    "Sürüm seçilmedi", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Açıklamalı kurulum hata ekranı.</summary>
    internal class HataForm : Form
    {
        /// <summary>
        /// Width of the content column. CozumSatiri's two columns (30 + 610) and the label wrap
        /// limits are sized to match it.
        /// </summary>
        private const int IcGenislik = 640;

        private readonly KurulumHatasi hata;
        private readonly string logDosyasi;

        /// <summary>
        /// Shows the dialog modally and disposes it on return. Without an owner, CenterParent has
        /// nothing to center on, so the dialog is centered on the screen instead.
        /// </summary>
        public static void Goster(IWin32Window sahip, KurulumHatasi hata, string logDosyasi)
        {
            using (HataForm form = new HataForm(hata, logDosyasi))
            {
                if (sahip == null)
                {
                    form.StartPosition = FormStartPosition.CenterScreen;
                }
                form.ShowDialog(sahip);
            }
        }

        private HataForm(KurulumHatasi hata, string logDosyasi)
        {
            this.hata = hata;
            this.logDosyasi = logDosyasi;

            Text = "RALVANOR SQL Kurulum - Hata";
            Icon = Tema.Ikon;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(700, 640);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            BackColor = Color.White;
            Font = Tema.Normal;

            // Sections stack top to bottom without wrapping; AutoScroll adds a scroll bar when the
            // cause, fixes and technical text are longer than the window.
            FlowLayoutPanel icerik = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(26, 18, 10, 12),
                BackColor = Color.White
            };
            Controls.Add(icerik);
            // AltCubuk also sets AcceptButton, which the last line of this constructor depends on.
            Controls.Add(AltCubuk());
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Tema.Bordo });
            Controls.Add(Baslik());

            // The optional note appears above everything else, in a green box.
            if (!string.IsNullOrEmpty(hata.EkNot))
            {
                icerik.Controls.Add(NotKutusu(hata.EkNot));
            }

            icerik.Controls.Add(BolumBasligi("NEDEN OLDU?"));
            icerik.Controls.Add(Metin(hata.Neden, Tema.Murekkep, new Font("Segoe UI", 10.5f), 0));

            icerik.Controls.Add(BolumBasligi("NASIL DÜZELTİLİR?"));
            // Each fix gets its own numbered row, starting at 1.
            for (int i = 0; i < hata.Cozumler.Length; i++)
            {
                icerik.Controls.Add(CozumSatiri(i + 1, hata.Cozumler[i]));
            }

            if (!string.IsNullOrEmpty(hata.Teknik))
            {
                icerik.Controls.Add(BolumBasligi("TEKNİK DETAY"));
                TextBox kutu = new TextBox
                {
                    Text = hata.Teknik.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Font = Tema.Log,
                    BackColor = Tema.Yuzey,
                    ForeColor = Tema.Murekkep,
                    BorderStyle = BorderStyle.FixedSingle,
                    Width = IcGenislik,
                    Height = 150,
                    Margin = new Padding(0, 2, 0, 8)
                };
                icerik.Controls.Add(kutu);
            }

            if (!string.IsNullOrEmpty(logDosyasi))
            {
                icerik.Controls.Add(Metin("Log dosyası: " + logDosyasi, Tema.Gri, Tema.Kucuk, 4));
            }

            // Puts initial focus on the Close button set in AltCubuk.
            ActiveControl = AcceptButton as Control;
        }

        private Control Baslik()
        {
            Panel panel = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Tema.Siyah };
            panel.Controls.Add(new Label
            {
                Text = "Kurulum tamamlanamadı",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 16f),
                AutoSize = true,
                Location = new Point(24, 12)
            });
            panel.Controls.Add(new Label
            {
                Text = "Hata oluşan adım:  " + hata.Adim,
                ForeColor = Tema.AcikGri,
                Font = Tema.Normal,
                AutoSize = true,
                Location = new Point(26, 50)
            });
            return panel;
        }

        /// <summary>
        /// Footer buttons are placed right to left from x = 680. Close lands at 570, the log folder
        /// button at 570 - 158 = 412, and the optional setup-log button at 412 - 178 = 234. The
        /// copy button is pinned at the left.
        /// </summary>
        private Control AltCubuk()
        {
            Panel panel = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Tema.Yuzey };
            panel.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Tema.Kenar))
                {
                    e.Graphics.DrawLine(p, 0, 0, panel.Width, 0);
                }
            };

            int x = 680;
            ModernButton kapat = Tema.Buton("Kapat", Tema.Bordo, 110);
            x -= kapat.Width;
            kapat.Location = new Point(x, 12);
            kapat.Click += delegate { Close(); };
            panel.Controls.Add(kapat);
            // Close serves as both Accept and Cancel button, so either Enter or Escape dismisses
            // the dialog.
            AcceptButton = kapat;
            CancelButton = kapat;

            ModernButton loglar = Tema.Buton("Log Klasörünü Aç", Tema.Gri, 150);
            x -= loglar.Width + 8;
            loglar.Location = new Point(x, 12);
            loglar.Click += delegate { MainForm.KlasorAc(logDosyasi); };
            panel.Controls.Add(loglar);

            // Only shown when the error carries a second log folder.
            if (!string.IsNullOrEmpty(hata.EkLogKlasoru))
            {
                ModernButton kurulum = Tema.Buton("Microsoft Loglarını Aç", Tema.Gri, 170);
                x -= kurulum.Width + 8;
                kurulum.Location = new Point(x, 12);
                kurulum.Click += delegate { MainForm.KlasorAc(hata.EkLogKlasoru); };
                panel.Controls.Add(kurulum);
            }

            ModernButton kopyala = Tema.Buton("Detayları Kopyala", Tema.Antrasit, 150);
            kopyala.Location = new Point(20, 12);
            // A clipboard failure is swallowed, and the button text only changes after a
            // successful copy.
            kopyala.Click += delegate
            {
                try
                {
                    Clipboard.SetText(DetayMetni());
                    kopyala.Text = "Kopyalandı ✓";
                }
                catch
                {
                    // Pano erişilemezse sessiz geç.
                }
            };
            panel.Controls.Add(kopyala);
            return panel;
        }

        /// <summary>
        /// Builds the same sections as the screen in plain text, adding the machine name and the
        /// current local time so a pasted report is self-contained.
        /// </summary>
        private string DetayMetni()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("RALVANOR SQL Server " + Surum.SqlYil + " Express kurulum hatası (araç v" + Surum.UygulamaSurumu + ")");
            sb.AppendLine("Bilgisayar: " + Environment.MachineName + "  ·  Tarih: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            sb.AppendLine("Adım: " + hata.Adim);
            if (!string.IsNullOrEmpty(hata.EkNot))
            {
                sb.AppendLine("Not: " + hata.EkNot);
            }
            sb.AppendLine();
            sb.AppendLine("Neden: " + hata.Neden);
            sb.AppendLine();
            sb.AppendLine("Çözüm:");
            for (int i = 0; i < hata.Cozumler.Length; i++)
            {
                sb.AppendLine((i + 1) + ". " + hata.Cozumler[i]);
            }
            sb.AppendLine();
            sb.AppendLine("Teknik detay:");
            sb.AppendLine(hata.Teknik);
            if (!string.IsNullOrEmpty(logDosyasi))
            {
                sb.AppendLine("Log: " + logDosyasi);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The top margin of 12 is what separates one section from the previous one in the flow
        /// panel.
        /// </summary>
        private static Label BolumBasligi(string metin)
        {
            return new Label
            {
                Text = metin,
                ForeColor = Tema.Bordo,
                Font = new Font("Segoe UI Semibold", 9f),
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 6)
            };
        }

        /// <summary>
        /// A height of zero in MaximumSize lets the auto-sized label wrap at IcGenislik and grow
        /// downward as needed; ust sets its top margin.
        /// </summary>
        private static Label Metin(string metin, Color renk, Font font, int ust)
        {
            return new Label
            {
                Text = metin,
                ForeColor = renk,
                Font = font,
                AutoSize = true,
                MaximumSize = new Size(IcGenislik, 0),
                Margin = new Padding(0, ust, 0, 4)
            };
        }

        /// <summary>
        /// One fix row: a 22 by 22 number tile in the 30-pixel column and the description in the
        /// 610-pixel column, wrapping at 606 so it stays inside that column.
        /// </summary>
        private static Control CozumSatiri(int no, string metin)
        {
            TableLayoutPanel satir = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                Width = IcGenislik,
                Margin = new Padding(0, 0, 0, 6)
            };
            satir.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));
            satir.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 610));
            Label sayi = new Label
            {
                Text = no.ToString(),
                Width = 22,
                Height = 22,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Tema.BordoAcik,
                ForeColor = Tema.Bordo,
                Font = new Font("Segoe UI Semibold", 8.5f),
                Margin = new Padding(0, 0, 0, 0)
            };
            Label aciklama = new Label
            {
                Text = metin,
                ForeColor = Tema.Murekkep,
                AutoSize = true,
                MaximumSize = new Size(606, 0),
                Margin = new Padding(0, 2, 0, 0)
            };
            satir.Controls.Add(sayi, 0, 0);
            satir.Controls.Add(aciklama, 1, 0);
            return satir;
        }

        /// <summary>
        /// Equal minimum and maximum widths make the note box span the full content column while
        /// its height follows the wrapped text.
        /// </summary>
        private static Control NotKutusu(string metin)
        {
            return new Label
            {
                Text = "✓  " + metin,
                ForeColor = Color.FromArgb(21, 101, 52),
                BackColor = Tema.BasariAcik,
                AutoSize = true,
                MaximumSize = new Size(IcGenislik, 0),
                MinimumSize = new Size(IcGenislik, 0),
                Padding = new Padding(10, 8, 10, 8),
                Margin = new Padding(0, 0, 0, 4)
            };
        }
    }
}
