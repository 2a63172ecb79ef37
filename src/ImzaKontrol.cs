/*
 * Decides whether a downloaded setup file may be run. The file must exist, be at least 100 KB,
 * pass Authenticode verification through WinVerifyTrust, and carry a signing certificate whose
 * subject names Microsoft Corporation. MicrosoftImzali runs these checks in that order, stops at
 * the first failure and puts a Turkish reason in its out parameter. Dogrula makes the native call:
 * it marshals the two WinTrust structs into unmanaged memory and always frees them afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace ElnoNia
{
    /// <summary>P/Invoke üstünden Authenticode doğrulama — .NET Framework'te doğrudan bir API yok.</summary>
    internal static class ImzaKontrol
    {
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, IntPtr data);

        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Field order and types must match the native layout, since the struct is copied into
        /// unmanaged memory; cbStruct carries the size the API uses to read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Fields left unset stay zero, so dwStateAction is zero and WinVerifyTrust keeps no state
        /// that a second call would have to release.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Dosyanın Authenticode imzası geçerli VE imza sertifikası Microsoft'a mı ait?
        /// Değilse nedeni <paramref name="neden"/> içinde döner.
        /// </summary>
        public static bool MicrosoftImzali(string dosya, out string neden)
        {
            neden = null;
            // Any exception, such as an unreadable file, becomes a "doğrulanamadı" reason and a
            // false result.
            try
            {
                if (!File.Exists(dosya)) { neden = "dosya yok"; return false; }
                // Boş/bozuk indirilmiş dosya için imza izlenemeyeceğini açıkla diye boyut denetimi.
                if (new FileInfo(dosya).Length < 100 * 1024) { neden = "dosya çok küçük (" + new FileInfo(dosya).Length + " bayt)"; return false; }

                int hr = Dogrula(dosya);
                // Any nonzero result fails; X8 prints it as eight hex digits, so negative error
                // codes show in their unsigned form.
                if (hr != 0) { neden = "dijital imza geçersiz, dosya eksik veya bozuk (0x" + hr.ToString("X8") + ")"; return false; }

                // Reached only after the signature has verified; one of the subject's fields,
                // split at commas outside quoted values, must be exactly the organisation field,
                // case aside.
                var sert = X509Certificate.CreateFromSignedFile(dosya);
                if (!Regex.Matches(sert.Subject, "(?:[^,\"]|\"[^\"]*\")+").Cast<Match>().Any(alan => alan.Value.Trim().Equals("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase)))
                {
                    neden = "dosya Microsoft tarafından imzalanmamış (" + sert.Subject + ")";
                    return false;
                }
                return true;
            }
            catch (Exception ex) { neden = "doğrulanamadı: " + ex.Message; return false; }
        }

        /// <summary>
        /// Returns the raw WinVerifyTrust result, which is zero when the file's signature and chain
        /// verify.
        /// </summary>
        private static int Dogrula(string dosya)
        {
            var fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = dosya };
            IntPtr pFi = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            IntPtr pData = IntPtr.Zero;
            try
            {
                Marshal.StructureToPtr(fi, pFi, false);
                // UI choice 2 suppresses any dialog, and union choice 1 tells the API that pFile
                // points to a file-info struct.
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2, fdwRevocationChecks = 0, dwUnionChoice = 1, pFile = pFi,
                    dwProvFlags = 0x00000040 // WTD_REVOCATION_CHECK_CHAIN
                };
                pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, pData, false);
                Guid action = GenericVerifyV2;
                // A handle of -1 tells WinVerifyTrust that no window is available for user
                // interaction.
                return WinVerifyTrust(new IntPtr(-1), ref action, pData);
            }
            finally
            {
                if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
                // DestroyStructure frees the path string that StructureToPtr allocated for the
                // struct, so it must run before the block holding that struct is freed.
                Marshal.DestroyStructure(pFi, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFi);
            }
        }
    }
}
