/*
 * Reports a failed setup step as an exception that carries the step, the reason, suggested fixes
 * and technical detail; the reason also becomes the exception message. A null fix list is replaced
 * by an empty array, so callers can loop over it without checking.
 */
using System;

namespace ElnoNia
{
    /// <summary>Kurulum adımında oluşan, nedeni ve çözüm önerileriyle birlikte bildirilen hata.</summary>
    public class KurulumHatasi : Exception
    {
        public string Adim { get; set; }
        public string Neden { get; private set; }
        public string[] Cozumler { get; private set; }
        public string Teknik { get; set; }
        public string EkLogKlasoru { get; set; }
        public string EkNot { get; set; }

        public KurulumHatasi(string adim, string neden, string[] cozumler, string teknik)
            : this(adim, neden, cozumler, teknik, null) { }

        public KurulumHatasi(string adim, string neden, string[] cozumler, string teknik, Exception ic)
            : base(neden, ic)
        {
            Adim = adim;
            Neden = neden;
            Cozumler = cozumler ?? new string[0];
            Teknik = teknik;
        }
    }
}
