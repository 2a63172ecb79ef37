/*
 * Sets up the shared surroundings for the tests: fixed registry paths, the program's data folder
 * under CommonApplicationData, the state file path for each edition year, and read access to the
 * main window's private controls through Arayuz. Temizle deletes that folder, the SQL Server key
 * tree, the uninstall entries and every service key starting with MSSQL$. The shown test classes
 * call it before and after each test. AnaPencere chooses an edition before it builds MainForm, so
 * the window starts for that edition.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElnoNia.Tests
{
    /// <summary>
    /// The program's folders, registry data and windows as the tests set them up; Temizle undoes
    /// what a run leaves behind.
    /// </summary>
    internal static class Ortam
    {
        public const string InstanceAnahtari = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        public const string KaldirAnahtari = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public static string ProgramKlasoru
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALVANOR_SQL_Kurulum"); }
        }

        /// <summary>The stand-in proxy's served folder (env.sh).</summary>
        public static string Sunucu { get { return Environment.GetEnvironmentVariable("ELNONIA_SUNUCU"); } }

        /// <summary>
        /// For example, "2022" gives ProgramKlasoru/SQL2022/durum.txt.
        /// </summary>
        public static string DurumDosyasi(string yil) { return Path.Combine(ProgramKlasoru, "SQL" + yil, "durum.txt"); }

        public static void Temizle()
        {
            if (Directory.Exists(ProgramKlasoru)) Directory.Delete(ProgramKlasoru, true);
            // Passing false lets the delete go ahead quietly when the tree is absent, as on a
            // clean machine.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Microsoft SQL Server", false);
            Registry.LocalMachine.DeleteSubKeyTree(KaldirAnahtari, false);
            // Opened writable, because its subkeys are deleted inside the loop.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", true))
                foreach (string ad in k.GetSubKeyNames().Where(a => a.StartsWith("MSSQL$")))
                    k.DeleteSubKeyTree(ad);
        }

        public static void DurumYaz(string yil, string metin)
        {
            // The SQL<year> folder is created first, since Temizle removes the whole program
            // folder.
            Directory.CreateDirectory(Path.GetDirectoryName(DurumDosyasi(yil)));
            File.WriteAllText(DurumDosyasi(yil), metin);
        }

        public static void Kaydet(string anahtar, string ad, object deger)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(anahtar))
                k.SetValue(ad, deger);
        }

        /// <summary>Chooses the edition as Program.Main does and shows the main window.</summary>
        public static async Task<MainForm> AnaPencere(string yil)
        {
            // First throws if no edition has this year, so the tests name only years found in
            // Surum.Tumu.
            Surum.Sec(Surum.Tumu.First(s => s.Yil == yil));
            var f = new MainForm();
            f.Show();
            // Waits until the log names its log file, so the form's startup is done before a test
            // calls its methods.
            await Arayuz.Bekle(() => LogMetni(f).Contains("Log dosyası"));
            return f;
        }

        public static string LogMetni(MainForm f) { return Arayuz.Alan<RichTextBox>(f, "logBox").Text; }

        public static string DurumBasligi(MainForm f) { return Arayuz.Alan<Label>(f, "durumBaslik").Text; }

        public static AdimDurum Adim(MainForm f, int i) { return Arayuz.Alan<AdimListesi>(f, "adimlar").Adimlar[i].Durum; }

        public static ModernButton Baslat(MainForm f) { return Arayuz.Alan<ModernButton>(f, "baslatButonu"); }

        /// <summary>Closes a window whose run has ended (FormClosing lets it go).</summary>
        public static void Kapat(Form f) { if (!f.IsDisposed) { f.Close(); f.Dispose(); } }
    }
}
