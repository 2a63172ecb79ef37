/*
 * Three custom-painted controls built on Tema's colours, fonts and rounded paths. ModernProgress
 * draws a pill-shaped track filled either to a 0–100 value or, in indeterminate mode, by a band
 * that a timer slides across. AdimListesi paints a vertical list of Adim rows. Callers append rows
 * with Ekle and then change a row's AdimDurum or detail by index with Ayarla or Detay, and each of
 * these calls triggers a repaint. The circle's colour and icon, the text colour and the connector
 * line are all chosen from the row's AdimDurum.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElnoNia
{
    internal class ModernProgress : Control
    {
        private int deger;
        private bool belirsiz;
        private int faz = 0;
        private Color dolguRengi = Tema.Bordo;
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread and can change faz and
        /// invalidate the control directly.
        /// </summary>
        private readonly Timer zamanlayici;

        public ModernProgress()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 8;
            zamanlayici = new Timer();
            zamanlayici.Interval = 30;
            zamanlayici.Tick += delegate
            {
                // The band moves 7 px every 30 ms and wraps at Width + Width/3. For Width 300 the
                // wrap is at 400, and with a 100 px window the band fully leaves the right edge
                // just as it wraps.
                faz = (faz + 7) % (Width + Width / 3);
                Invalidate();
            };
        }

        public int Deger
        {
            get { return deger; }
            // Values are clamped, so 150 is stored as 100 and -5 as 0.
            set { deger = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }

        public bool Belirsiz
        {
            get { return belirsiz; }
            set
            {
                belirsiz = value;
                // The timer runs only while Belirsiz is true. Because faz is not reset, restarting
                // the animation resumes from the last position.
                if (value) zamanlayici.Start();
                else zamanlayici.Stop();
                Invalidate();
            }
        }

        public Color DolguRengi
        {
            get { return dolguRengi; }
            set { dolguRengi = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Color.White);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            Rectangle tam = new Rectangle(0, 0, Width - 1, Height - 1);
            // A radius of half the height gives pill-shaped ends.
            using (System.Drawing.Drawing2D.GraphicsPath yol = Tema.Yuvarlak(tam, Height / 2))
            {
                using (SolidBrush arka = new SolidBrush(Color.FromArgb(228, 228, 231)))
                    g.FillPath(arka, yol);

                using (SolidBrush firca = new SolidBrush(dolguRengi))
                {
                    if (belirsiz)
                    {
                        int pencere = Math.Max(40, Width / 3);
                        // Clipping to the rounded track makes the sliding band's ends follow the
                        // pill shape.
                        g.SetClip(yol);
                        g.FillRectangle(firca, faz - pencere, 0, pencere, Height);
                        g.ResetClip();
                    }
                    else if (deger > 0)
                    {
                        // The fill is proportional to the value but never narrower than the
                        // height, so its rounded ends stay intact. With Width 301 and Height 8, a
                        // value of 50 gives 150 px, and a value of 1 gives 3 px, which is raised
                        // to 8.
                        int gen = Math.Max(Height, (Width - 1) * deger / 100);
                        using (System.Drawing.Drawing2D.GraphicsPath dolgu = Tema.Yuvarlak(new Rectangle(0, 0, gen, Height - 1), Height / 2))
                            g.FillPath(firca, dolgu);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is owned by this control and is released together with it.
            if (disposing) zamanlayici.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A mutable row record that AdimListesi reads when painting and updates through Ayarla and
    /// Detay.
    /// </summary>
    internal class Adim
    {
        public string Metin;
        public string Detay;
        public AdimDurum Durum;
    }

    internal class AdimListesi : Control
    {
        /// <summary>
        /// Row i starts at y = i * 40. The control never sizes itself, so five steps need a height
        /// of at least 200 to be fully visible.
        /// </summary>
        private const int SatirYuksekligi = 40;
        /// <summary>
        /// Editing this list directly does not repaint the control, unlike Ekle, Ayarla and Detay.
        /// </summary>
        public readonly System.Collections.Generic.List<Adim> Adimlar = new System.Collections.Generic.List<Adim>();
        private static readonly Font AdimFont = new Font("Segoe UI", 9.75f);
        private static readonly Font AktifFont = new Font("Segoe UI Semibold", 9.75f);
        private static readonly Font NumaraFont = new Font("Segoe UI Semibold", 8f);

        public AdimListesi()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        public void Ekle(string metin, string detay)
        {
            Adimlar.Add(new Adim { Metin = metin, Detay = detay, Durum = AdimDurum.Bekliyor });
            Invalidate();
        }

        public void Ayarla(int i, AdimDurum durum, string detay)
        {
            // Out-of-range indexes are ignored silently.
            if (i < 0 || i >= Adimlar.Count) return;
            Adimlar[i].Durum = durum;
            // A null detail keeps the existing text, while an empty string hides the detail line.
            if (detay != null) Adimlar[i].Detay = detay;
            Invalidate();
        }

        public void Detay(int i, string detay)
        {
            if (i < 0 || i >= Adimlar.Count) return;
            // Unlike Ayarla, this stores null as given, which hides the detail line.
            Adimlar[i].Detay = detay;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            for (int i = 0; i < Adimlar.Count; i++)
            {
                Adim ad = Adimlar[i];
                int y = i * SatirYuksekligi;
                Rectangle daire = new Rectangle(2, y + 4, 20, 20);

                // Every row except the last draws a connector down toward the next circle, and the
                // connector turns green once this step is Tamam.
                if (i < Adimlar.Count - 1)
                {
                    using (Pen cizgi = new Pen(ad.Durum == AdimDurum.Tamam ? Tema.Basari : Tema.Kenar, 2f))
                        g.DrawLine(cizgi, 12, y + 27, 12, y + SatirYuksekligi + 1);
                }

                // Bekliyor gets a white fill and is outlined further down.
                Color dolgu = ad.Durum == AdimDurum.Suruyor ? Tema.Bordo :
                              ad.Durum == AdimDurum.Tamam ? Tema.Basari :
                              ad.Durum == AdimDurum.Hata ? Tema.Tehlike :
                              ad.Durum == AdimDurum.Atlandi ? Tema.AcikGri : Color.White;
                using (SolidBrush firca = new SolidBrush(dolgu))
                    g.FillEllipse(firca, daire);

                // This white pen draws the tick, the cross and the dash inside filled circles.
                using (Pen kalem = new Pen(Color.White, 2f))
                {
                    if (ad.Durum == AdimDurum.Bekliyor)
                    {
                        using (Pen cerceve = new Pen(Tema.Kenar, 1.5f))
                            g.DrawEllipse(cerceve, daire);
                        TextRenderer.DrawText(g, (i + 1).ToString(), NumaraFont, daire, Tema.Gri, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                    else if (ad.Durum == AdimDurum.Suruyor)
                    {
                        TextRenderer.DrawText(g, (i + 1).ToString(), NumaraFont, daire, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                    else if (ad.Durum == AdimDurum.Tamam)
                    {
                        g.DrawLines(kalem, new[] { new Point(daire.X + 5, daire.Y + 10), new Point(daire.X + 9, daire.Y + 14), new Point(daire.X + 15, daire.Y + 6) });
                    }
                    else if (ad.Durum == AdimDurum.Hata)
                    {
                        g.DrawLine(kalem, daire.X + 6, daire.Y + 6, daire.X + 14, daire.Y + 14);
                        g.DrawLine(kalem, daire.X + 14, daire.Y + 6, daire.X + 6, daire.Y + 14);
                    }
                    else
                    {
                        // Atlandi, and any other status not matched above, shows a horizontal
                        // dash.
                        g.DrawLine(kalem, daire.X + 6, daire.Y + 10, daire.X + 14, daire.Y + 10);
                    }

                    Color metin = ad.Durum == AdimDurum.Bekliyor ? Tema.Gri :
                                  ad.Durum == AdimDurum.Hata ? Tema.Tehlike :
                                  Tema.Murekkep;
                    // The running step's title is drawn in semibold, and a failed step's title is
                    // drawn in the danger colour.
                    TextRenderer.DrawText(g, ad.Metin, ad.Durum == AdimDurum.Suruyor ? AktifFont : AdimFont, new Point(32, y + 3), metin);
                    if (!string.IsNullOrEmpty(ad.Detay))
                    {
                        // The detail line sits under the title, is four pixels narrower than the
                        // remaining width, and is cut with an ellipsis.
                        Rectangle dr = new Rectangle(32, y + 21, Width - 36, 16);
                        TextRenderer.DrawText(g, ad.Detay, Tema.Kucuk, dr, Tema.Gri, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                    }
                }
            }
        }
    }
}
