/*
 * Stand-in for Microsoft's setup programs (the SQL Server Express bootstrapper, the SQLEXPR
 * package, SQL Server's setup.exe and vs_SSMS.exe). env.sh builds it with mcs, pads it past
 * 100 KB with a generated resource and Authenticode-signs it with a generated certificate whose
 * subject holds O=Microsoft Corporation. It acts by the arguments it is given:
 *   /ACTION=Download ... /MEDIAPATH=d      writes d/SQLEXPR_x64_ENU.exe (the package)
 *   /Q /X:d                                writes d/setup.exe (extraction)
 *   /ACTION=Install ... /INSTANCENAME=n    registers n under Instance Names\SQL
 *   --layout d ...                         writes d/vs_SSMS.exe (the layout)
 *   update --installPath p ...             exits 0 when p exists
 *   --quiet ... (without --layout)         writes the Management Studio Uninstall entry
 * Each copy it writes is this signed file itself.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

static class MicrosoftKurulum
{
    static string Deger(string[] args, string onek)
    {
        string a = args.FirstOrDefault(x => x.StartsWith(onek, StringComparison.OrdinalIgnoreCase));
        return a == null ? null : a.Substring(onek.Length).Trim('"');
    }

    static string Sonraki(string[] args, string ad)
    {
        int i = Array.FindIndex(args, x => x.Equals(ad, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1].Trim('"') : null;
    }

    static int Kopyala(string klasor, string ad)
    {
        Directory.CreateDirectory(klasor);
        string hedef = Path.Combine(klasor, ad);
        File.Copy(typeof(MicrosoftKurulum).Assembly.Location, hedef, true);
        Console.WriteLine("Written: " + hedef);
        return 0;
    }

    static int Main(string[] args)
    {
        Console.WriteLine("Microsoft setup stand-in: " + string.Join(" ", args));
        string medya = Deger(args, "/MEDIAPATH=");
        if (Deger(args, "/ACTION=") == "Download" && medya != null)
            return Kopyala(medya, "SQLEXPR_x64_ENU.exe");

        string acma = Deger(args, "/X:");
        if (acma != null)
            return Kopyala(acma, "setup.exe");

        string instance = Deger(args, "/INSTANCENAME=");
        if (Deger(args, "/ACTION=") == "Install" && instance != null)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                k.SetValue(instance, "MSSQL." + instance);
            Console.WriteLine("SQL Server instance installed: " + instance);
            return 0;
        }

        string layout = Sonraki(args, "--layout");
        if (layout != null)
            return Kopyala(layout, "vs_SSMS.exe");

        if (args.Length > 0 && args[0] == "update")
        {
            string yol = Sonraki(args, "--installPath");
            Console.WriteLine(yol != null && Directory.Exists(yol) ? "Channel updated." : "Install path not found: " + yol);
            return yol != null && Directory.Exists(yol) ? 0 : 1;
        }

        if (args.Contains("--quiet"))
        {
            string kurulum = Path.Combine(Path.GetTempPath(), "Microsoft SQL Server Management Studio 21");
            Directory.CreateDirectory(kurulum);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SSMS21"))
            {
                k.SetValue("DisplayName", "Microsoft SQL Server Management Studio 21");
                k.SetValue("DisplayVersion", "21.0.0");
                k.SetValue("InstallLocation", kurulum);
            }
            Console.WriteLine("Management Studio installed: " + kurulum);
            return 0;
        }

        Console.WriteLine("Unknown arguments.");
        return 87;
    }
}
