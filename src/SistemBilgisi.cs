/*
 * Reads the machine state that decides whether an unattended install may start: product name and
 * build, reasons Windows Update cannot be used, the .NET Framework 4 release number, pending
 * reboots and a running Windows Installer. It also offers a reachability probe and a helper that
 * captures command output. The methods are independent and static, share no state, and can be
 * called in any order. Most read HKLM and swallow errors, giving a neutral default (null, 0, false
 * or "Windows") instead of throwing. Only InternetKontrol lets a failure escape, as an exception
 * from its HEAD request.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ElnoNia
{
    /// <summary>
    /// Ortamla ilgili hazırlık ve teşhis işleri: Windows sürümü, Windows Update durumu,
    /// .NET Framework sürümü, bekleyen yeniden başlatma ve çalışan Windows Installer denetimi.
    /// </summary>
    internal static class SistemBilgisi
    {
        /// <summary>
        /// Fills the product name and build from the CurrentVersion key; a missing key or a
        /// throwing read leaves the defaults "Windows" and 0, and a build that does not parse also
        /// yields 0.
        /// </summary>
        public static void WindowsSurumu(out string urun, out int build)
        {
            // Set before the try so both out values are assigned even when the registry read
            // throws.
            urun = "Windows";
            build = 0;
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (k == null) return;
                    urun = k.GetValue("ProductName") as string ?? "Windows";
                    int.TryParse(k.GetValue("CurrentBuildNumber") as string, out build);
                    var surum = k.GetValue("DisplayVersion") as string;
                    // When the build is 22000 or higher and the name still says Windows 10, the
                    // name is rewritten: "Windows 10 Pro" at build 22000 becomes "Windows 11 Pro".
                    // DisplayVersion, if present, is then appended after a space.
                    if (build >= 22000 && urun.Contains("Windows 10"))
                        urun = urun.Replace("Windows 10", "Windows 11");
                    if (!string.IsNullOrEmpty(surum)) urun += " " + surum;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first reason found, checking the service key, then the policy key, then its
        /// AU subkey; null means none was found, and also results when a read throws.
        /// </summary>
        public static string WindowsUpdateKullanilamazNedeni()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\wuauserv"))
                {
                    if (k == null) return "Windows Update servisi bulunamadı";
                    var start = k.GetValue("Start");
                    // Only a DWORD value is compared; a Start of 4 marks the service as disabled,
                    // as the returned text says.
                    if (start is int && (int)start == 4)
                        return "Windows Update servisi devre dışı";
                }
                using (var k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate"))
                {
                    if (k != null)
                    {
                        if (k.GetValue("DisableWindowsUpdateAccess") is int &&
                            (int)k.GetValue("DisableWindowsUpdateAccess") == 1)
                            return "Windows Update erişimi ilkeyle kapatılmış";
                        var wsus = k.GetValue("WUServer") as string;
                        // Any non-blank WUServer value counts, and its address goes into the
                        // message.
                        if (!string.IsNullOrWhiteSpace(wsus))
                            return "bilgisayar WSUS sunucusuna bağlı: " + wsus;
                    }
                }
                using (var k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU"))
                {
                    if (k != null &&
                        k.GetValue("UseWUServer") is int && (int)k.GetValue("UseWUServer") == 1)
                        return "bilgisayar WSUS sunucusu kullanacak şekilde ayarlı";
                }
            }
            catch { }
            return null; // Windows Update kullanılabilir
        }

        /// <summary>
        /// Kayıt defterindeki .NET Framework 4 "Release" değeri; okunamazsa 0.
        /// </summary>
        public static int NetFrameworkRelease()
        {
            // A missing key, a missing value or a non-DWORD value all give 0, so a caller
            // comparing against a minimum release treats them as too old.
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    var release = k == null ? null : k.GetValue("Release");
                    return release is int ? (int)release : 0;
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Bekleyen bir yeniden başlatma var mı? Varsa nedenini, yoksa null döner.
        /// </summary>
        public static string BekleyenYenidenBaslatma()
        {
            // Checks run in this order and the first hit wins; for the first two keys their mere
            // existence is enough, and their contents are not read.
            try
            {
                using (var kCbs = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                {
                    if (kCbs != null) return "Windows bileşen güncellemesi";
                }
                using (var kWu = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                {
                    if (kWu != null) return "Windows Update";
                }
                using (var kSMO = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Session Manager"))
                {
                    // The value is read as a multi-string; a value of any other type gives null
                    // and is ignored.
                    var dosyaIsleri = kSMO == null ? null : kSMO.GetValue("PendingFileRenameOperations") as string[];
                    // Yalnız dolu bir değer varsa bekleyen dosya işlemi olarak sayılır.
                    if (dosyaIsleri != null && dosyaIsleri.Any(x => !string.IsNullOrWhiteSpace(x)))
                        return "bekleyen dosya işlemleri";
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Başka bir Windows Installer kurulumu çalışıyor mu?
        /// </summary>
        public static bool BaskaKurulumCalisiyor()
        {
            // "Global\_MSIExecute" Windows Installer'ın kurulum sürerken tuttuğu mutex'tir.
            // Mutex açılabiliyorsa kurulum çalışıyordur; erişim reddedilirse de
            // güvenli taraf için "çalışıyor" sayılır.
            try
            {
                System.Threading.Mutex m;
                if (System.Threading.Mutex.TryOpenExisting(@"Global\_MSIExecute", out m))
                {
                    // The handle is only a probe, so it is released at once.
                    m.Dispose();
                    return true;
                }
            }
            catch (UnauthorizedAccessException) { return true; }
            catch { }
            return false;
        }

        /// <summary>
        /// İndirme adresine HEAD isteği gönderir; adrese erişilemezse istisna fırlatır.
        /// </summary>
        public static void InternetKontrol(string url)
        {
            // HEAD fetches only headers, so reachability is tested without downloading the file.
            // GetResponse throws on a failed connection, on the 20-second timeout or on an error
            // status, and the response is disposed at once.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "HEAD";
            req.Timeout = 20000;
            req.UserAgent = "ElnoNia";
            using (req.GetResponse()) { }
        }

        /// <summary>
        /// Bir komutu penceresiz çalıştırır, standart çıktı ve hata çıktısını birlikte döndürür.
        /// </summary>
        public static string KomutCiktisi(string exe, string args)
        {
            // A failure to start, such as a missing exe, returns a parenthesised message like
            // "(ipconfig çalıştırılamadı: ...)" instead of throwing, so callers always get text.
            try
            {
                // UseShellExecute must be false for the stream redirects to work, and
                // CreateNoWindow keeps a console window from appearing.
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                // Konsol araçlarının çıktısı OEM kod sayfasında gelir.
                int oem = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
                psi.StandardOutputEncoding = Encoding.GetEncoding(oem);
                psi.StandardErrorEncoding = Encoding.GetEncoding(oem);
                using (var p = Process.Start(psi))
                {
                    // Standard error is read in the background while standard output is read to
                    // its end, so a full error pipe cannot stall the command; the two are joined,
                    // output first, without a separator before trimming.
                    var hata = p.StandardError.ReadToEndAsync();
                    string s = p.StandardOutput.ReadToEnd() + hata.Result;
                    // Waits at most 10 seconds after both streams have closed; the text is
                    // returned whether or not the process has exited.
                    p.WaitForExit(10000);
                    return s.Trim();
                }
            }
            catch (Exception ex) { return "(" + exe + " çalıştırılamadı: " + ex.Message + ")"; }
        }
    }
}
