/*
 * Holds the SQL Server Express editions the installer can offer, each with its download link,
 * folder names and minimum .NET and Windows requirements. One edition is chosen through Surum.Sec,
 * and the static Surum properties then read from it. SurumBilgisi can also check for a state file
 * that marks a half-finished earlier installation of its year.
 */
using System;
using System.Windows.Forms;

namespace ElnoNia
{
    // SQL Server surum bilgisi.
    internal class SurumBilgisi
    {
        public string Yil;
        public string Url;                // indirme baglantisi
        public string KlasorNo;           // 150 = SQL2019 kalibi
        public string InstanceKlasoru;    // MSSQL15 kalibi
        public int MinNetRelease;         // bu surum icin gerekli .NET Framework seviyesi
        public string MinNetMetin;
        public int MinWindowsBuild;       // bu surumun calistigi en eski Windows build
        public string MinWindowsMetin;
        public string Aciklama;

        /// <summary>
        /// Builds a per-year path under the common application data folder, so Yil "2019" gives
        /// ...\SQL2019\durum.txt. Returns true only if that file exists and its text contains the
        /// marker. Any exception, such as denied access, returns false, so a file that cannot be
        /// read counts as no half-finished installation.
        /// </summary>
        public bool YarimKalanKurulumVar()
        {
            try
            {
                string dosya = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "RALVANOR_SQL_Kurulum", "SQL" + Yil, "durum.txt");

                // Contains matches a substring anywhere in the file, so the marker counts on any
                // line and also inside longer text.
                return System.IO.File.Exists(dosya)
                    && System.IO.File.ReadAllText(dosya).Contains("Asama=SqlKuruldu");
            }
            catch
            {
                return false;
            }
        }
    }

    // secili surume gore paylasilan ayarlar
    internal static class Surum
    {
        public const string UygulamaSurumu = "3.5";

        /// <summary>
        /// Stays null until Sec is called, and every property below dereferences it, so reading
        /// them before a selection throws NullReferenceException.
        /// </summary>
        static SurumBilgisi secili;

        /// <summary>
        /// Stores the reference itself, so later changes to that SurumBilgisi object show through
        /// all the properties.
        /// </summary>
        public static void Sec(SurumBilgisi s) { secili = s; }
        public static SurumBilgisi Secili { get { return secili; } }

        public static string SqlYil { get { return secili.Yil; } }
        public static string SqlUrl { get { return secili.Url; } }
        public static string SqlKlasorNo { get { return secili.KlasorNo; } }
        public static string SqlInstanceKlasoru { get { return secili.InstanceKlasoru; } }
        public static int MinNetRelease { get { return secili.MinNetRelease; } }
        public static string MinNetMetin { get { return secili.MinNetMetin; } }
        public static int MinWindowsBuild { get { return secili.MinWindowsBuild; } }
        public static string MinWindowsMetin { get { return secili.MinWindowsMetin; } }

        /// <summary>
        /// Entries run from oldest to newest edition. Only the array reference is readonly, so its
        /// elements and their fields can still be changed.
        /// </summary>
        public static readonly SurumBilgisi[] Tumu = new[]
        {
            new SurumBilgisi
            {
                // Each number is paired with its display text (MinNetMetin, MinWindowsMetin), so
                // change both together. The 2022 and 2025 entries share the same minimums.
                Yil = "2017", Url = "https://go.microsoft.com/fwlink/?linkid=853017", KlasorNo = "140", InstanceKlasoru = "MSSQL14",
                MinNetRelease = 393295, MinNetMetin = "4.6", MinWindowsBuild = 9200, MinWindowsMetin = "Windows 8 / Server 2012",
                Aciklama = "Eski Windows sürümleriyle en uyumlu sürüm"
            },
            new SurumBilgisi
            {
                Yil = "2019", Url = "https://go.microsoft.com/fwlink/?linkid=866658", KlasorNo = "150", InstanceKlasoru = "MSSQL15",
                MinNetRelease = 394802, MinNetMetin = "4.6.2", MinWindowsBuild = 10240, MinWindowsMetin = "Windows 10 / Server 2016",
                Aciklama = "Yaygın kullanılan, olgun sürüm"
            },
            new SurumBilgisi
            {
                Yil = "2022", Url = "https://go.microsoft.com/fwlink/?linkid=2215160", KlasorNo = "160", InstanceKlasoru = "MSSQL16",
                MinNetRelease = 461808, MinNetMetin = "4.7.2", MinWindowsBuild = 14393, MinWindowsMetin = "Windows 10 (1607) / Server 2016",
                Aciklama = "Güncel ve kararlı sürüm"
            },
            new SurumBilgisi
            {
                Yil = "2025", Url = "https://go.microsoft.com/fwlink/?linkid=2216019", KlasorNo = "170", InstanceKlasoru = "MSSQL17",
                MinNetRelease = 461808, MinNetMetin = "4.7.2", MinWindowsBuild = 14393, MinWindowsMetin = "Windows 10 (1607) / Server 2016",
                Aciklama = "En yeni sürüm"
            }
        };
    }

    internal enum AdimDurum { Bekliyor, Suruyor, Tamam, Hata, Atlandi }
    internal enum LogTur { Normal, Baslik, Basari, Uyari, Hata }
}
