/*
 * Runs the wizard only in an elevated process, handing any elevation refusal or unhandled
 * UI-thread exception to HataForm.Goster. If the process is not elevated, it starts an elevated
 * copy of itself through the shell and this instance exits. If it is elevated, it shows
 * SurumSecForm, passes the chosen value to Surum.Sec, and then runs MainForm. Tema supplies the
 * shared colours, fonts, icon, rounded-path geometry and card, title and button builders.
 * ModernButton uses these to paint a rounded fill whose shade follows the mouse state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;

namespace ElnoNia
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // On this branch the wizard is never shown here: either an elevated copy is started or
            // the refusal is reported, and both cases reach the return below.
            if (!IsAdministrator())
            {
                try
                {
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = Application.ExecutablePath;
                    // Verb is only honoured when UseShellExecute is true, and the "runas" verb is
                    // what triggers the Windows consent prompt.
                    info.UseShellExecute = true;
                    info.Verb = "runas";
                    // Process.Start does not wait for the elevated copy, so this instance returns
                    // right away while the new one runs independently.
                    Process.Start(info);
                }
                catch (Win32Exception)
                {
                    // Kullanıcı UAC penceresinde "Hayır" dedi (ya da yönetici hesabı değil).
                    HataForm.Goster(
                        null,
                        new KurulumHatasi(
                            "Program başlatma",
                            "Kurulum yönetici yetkisi olmadan yapılamaz. Windows'un yönetici izni penceresinde 'Hayır' seçildi veya bu kullanıcı hesabının yönetici yetkisi yok.",
                            new string[]
                            {
                                "Programı tekrar açın ve yönetici izni penceresinde 'Evet' seçin.",
                                "Yönetici şifresi soruluyorsa bilgisayarın yönetici hesabının şifresini girin.",
                                "Yönetici yetkiniz yoksa kurulumu bilgisayarın yöneticisine (BT sorumlusuna) yaptırın."
                            },
                            "IsAdministrator=false, runas iptal edildi."),
                        null);
                }
                return;
            }

            // This handler is attached only in the elevated instance and before any form opens. It
            // routes UI-thread exceptions through HataAnalizi.Beklenmeyen with the label
            // "Program".
            Application.ThreadException += (s, e) => HataForm.Goster(null, HataAnalizi.Beklenmeyen("Program", e.Exception), null);

            using (SurumSecForm secim = new SurumSecForm())
            {
                // Cancelling, or confirming with Secilen still null, ends the program before
                // MainForm is ever created.
                if (secim.ShowDialog() != DialogResult.OK || secim.Secilen == null)
                    return;
                // This call comes before MainForm is constructed, so the selection is already
                // recorded when the main form starts.
                Surum.Sec(secim.Secilen);
            }
            Application.Run(new MainForm());
        }

        /// <summary>
        /// The check uses the current token's role membership. Under UAC, an administrator's
        /// unelevated token reports false, so such a user is still relaunched through runas.
        /// </summary>
        internal static bool IsAdministrator()
        {
            WindowsPrincipal p = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return p.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Shared look for every form and control: fixed colours and fonts, a lazily loaded icon, and
    /// helpers that create themed controls.
    /// </summary>
    internal static class Tema
    {
        public static readonly Color Siyah = Color.FromArgb(29, 29, 31);
        public static readonly Color Antrasit = Color.FromArgb(45, 45, 48);
        public static readonly Color Yuzey = Color.FromArgb(244, 244, 245);
        public static readonly Color Kenar = Color.FromArgb(212, 212, 216);
        public static readonly Color Murekkep = Color.FromArgb(32, 32, 35);
        public static readonly Color AcikGri = Color.FromArgb(160, 162, 168);
        public static readonly Color Gri = Color.FromArgb(110, 112, 118);
        public static readonly Color Bordo = Color.FromArgb(128, 18, 34);
        public static readonly Color KoyuBordo = Color.FromArgb(112, 16, 30);
        public static readonly Color Vurgu = Color.FromArgb(158, 22, 40);
        public static readonly Color BordoAcik = Color.FromArgb(248, 229, 232);
        public static readonly Color Basari = Color.FromArgb(22, 163, 74);
        public static readonly Color BasariAcik = Color.FromArgb(220, 252, 231);
        public static readonly Color Tehlike = Color.FromArgb(220, 38, 38);
        public static readonly Color LogMetin = Color.FromArgb(205, 205, 210);
        public static readonly Color LogBasari = Color.FromArgb(74, 222, 128);
        public static readonly Color LogHata = Color.FromArgb(255, 92, 108);
        public static readonly Color LogUyari = Color.FromArgb(250, 204, 21);

        /// <summary>
        /// These fonts are single static instances shared by every control that uses them, and
        /// nothing here disposes them.
        /// </summary>
        public static readonly Font Normal = new Font("Segoe UI", 9.5f);
        public static readonly Font Kucuk = new Font("Segoe UI", 8.5f);
        public static readonly Font Kalin = new Font("Segoe UI Semibold", 9.5f);
        public static readonly Font KartBaslik = new Font("Segoe UI Semibold", 11f);
        public static readonly Font Log = new Font("Consolas", 9f);

        private static Icon ikon;

        public static Icon Ikon
        {
            get
            {
                // The icon is extracted on first access. A failed extraction is swallowed and
                // returns null, and because ikon stays null, the next access tries again.
                if (ikon == null)
                {
                    try { ikon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                    catch { }
                }
                return ikon;
            }
        }

        /// <summary>
        /// Builds a rounded-rectangle path that the caller must dispose. c is the corner diameter,
        /// capped by the shorter side: radius 6 on a 99×37 rectangle gives c = 12, and radius 4 on
        /// a 7-pixel-high rectangle gives c = 7.
        /// </summary>
        public static System.Drawing.Drawing2D.GraphicsPath Yuvarlak(Rectangle r, int yaricap)
        {
            System.Drawing.Drawing2D.GraphicsPath yol = new System.Drawing.Drawing2D.GraphicsPath();
            int c = Math.Min(yaricap * 2, Math.Min(r.Width, r.Height));
            // A degenerate size, such as a zero-width rectangle, gets a plain rectangle instead of
            // arcs.
            if (c <= 1)
            {
                yol.AddRectangle(r);
                return yol;
            }
            // The arcs run clockwise from the top-left corner, so CloseFigure and the gaps between
            // arcs form the straight edges.
            yol.AddArc(r.X, r.Y, c, c, 180, 90);
            yol.AddArc(r.Right - c, r.Y, c, c, 270, 90);
            yol.AddArc(r.Right - c, r.Bottom - c, c, c, 0, 90);
            yol.AddArc(r.X, r.Bottom - c, c, c, 90, 90);
            yol.CloseFigure();
            return yol;
        }

        public static Panel Kart(int x, int y, int genislik, int yukseklik)
        {
            Panel pnl = new Panel();
            pnl.Left = x;
            pnl.Top = y;
            pnl.Width = genislik;
            pnl.Height = yukseklik;
            pnl.BackColor = Color.White;
            // The border is drawn at Width-1 and Height-1 so that its right and bottom lines stay
            // inside the panel's client area.
            pnl.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen kalem = new Pen(Kenar))
                    e.Graphics.DrawRectangle(kalem, 0, 0, pnl.Width - 1, pnl.Height - 1);
            };
            return pnl;
        }

        public static Label KartBasligi(string metin)
        {
            Label lbl = new Label();
            lbl.Text = metin;
            lbl.Font = KartBaslik;
            lbl.ForeColor = Murekkep;
            lbl.AutoSize = true;
            // The title sits at a fixed offset inside the card it is added to.
            lbl.Location = new Point(16, 13);
            lbl.BackColor = Color.White;
            return lbl;
        }

        public static ModernButton Buton(string metin, Color renk, int genislik)
        {
            ModernButton b = new ModernButton();
            b.Text = metin;
            // ModernButton paints BackColor as its rounded fill, so this colour becomes the
            // button's face.
            b.BackColor = renk;
            b.Width = genislik;
            b.Height = 38;
            return b;
        }
    }

    internal class ModernButton : Button
    {
        private bool hover;
        private bool basili;

        public ModernButton()
        {
            // With UserPaint, AllPaintingInWmPaint and double buffering, OnPaint draws the entire
            // face without a separate background erase. ResizeRedraw repaints the button whenever
            // its size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            ForeColor = Color.White;
            Cursor = Cursors.Hand;
            Font = Tema.Kalin;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed flag, so dragging off while the button is held drops the
        /// dark fill.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; basili = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { basili = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { basili = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's colour makes the area outside the rounded corners blend
            // into the container.
            g.Clear(Parent != null ? Parent.BackColor : SystemColors.Control);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Precedence is disabled, then pressed (10% darker), then hover (25% lighter), then
            // plain BackColor.
            Color dolgu = !Enabled
                ? Color.FromArgb(206, 206, 210)
                : basili
                    ? ControlPaint.Dark(BackColor, 0.1f)
                    : hover
                        ? ControlPaint.Light(BackColor, 0.25f)
                        : BackColor;

            const int yaricap = 6;
            // Subtracting one keeps the path's right and bottom edges on visible pixels.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (System.Drawing.Drawing2D.GraphicsPath yol = Tema.Yuvarlak(r, yaricap))
            using (SolidBrush firca = new SolidBrush(dolgu))
                g.FillPath(firca, yol);

            // Text is centred on one line with an ellipsis, and is drawn near-white when the
            // button is disabled.
            TextRenderer.DrawText(
                g,
                Text,
                Font,
                ClientRectangle,
                Enabled ? ForeColor : Color.FromArgb(250, 250, 250),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }
}
