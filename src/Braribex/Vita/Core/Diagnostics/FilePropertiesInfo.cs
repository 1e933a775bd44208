/*
 * Reads a file's version resource and Authenticode data into one result object. Each part is best
 * effort: a failure leaves that property at its default instead of throwing. VerifyAuthenticode
 * calls WinVerifyTrust through hand-laid structures that must match the Windows definitions field
 * for field. The subject name is taken separately, from the signer certificate embedded in the
 * file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Braribex.Vita.Core.Diagnostics
{
    /// <summary>
    /// File version and Authenticode signature of a file. The signature is checked on Windows only;
    /// elsewhere a file is never Verified and has no SubjectName.
    /// </summary>
    public class FilePropertiesInfo
    {
        public string Version { get; private set; }
        public bool Verified { get; private set; }
        public string SubjectName { get; private set; }

        public static FilePropertiesInfo GetPropertiesInfo(FileInfo file)
        {
            var info = new FilePropertiesInfo();
            // A null or missing file gives a null Version and SubjectName and a false Verified.
            if (file == null || !file.Exists)
            {
                return info;
            }
            try
            {
                // FileVersion itself can be null for a file whose version resource lacks that
                // field.
                info.Version = FileVersionInfo.GetVersionInfo(file.FullName).FileVersion;
            }
            catch (Exception)
            {
                // No version resource.
            }
            try
            {
                // Set before the certificate is read, so a file that verifies keeps Verified true
                // even if the name lookup then fails. An exception here skips the name lookup.
                info.Verified = VerifyAuthenticode(file.FullName);
#pragma warning disable SYSLIB0057
                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file.FullName)))
#pragma warning restore SYSLIB0057
                {
                    // false selects the subject's name, not the issuer's.
                    info.SubjectName = certificate.GetNameInfo(X509NameType.SimpleName, false);
                }
            }
            catch (Exception)
            {
                // Unsigned, or not on Windows.
            }
            return info;
        }

        private static bool VerifyAuthenticode(string path)
        {
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = path
            };
            // WinTrustData can only point to the file info, so the file info is marshalled into
            // unmanaged memory that lives until the call returns.
            var fileInfoPtr = Marshal.AllocHGlobal(fileInfo.cbStruct);
            try
            {
                // This also copies the path string into unmanaged memory. DestroyStructure below
                // frees that copy before the block itself is freed.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var data = new WinTrustData
                {
                    cbStruct = Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = WtdUiNone,
                    fdwRevocationChecks = WtdRevokeNone,
                    dwUnionChoice = WtdChoiceFile,
                    pFile = fileInfoPtr,
                    dwStateAction = WtdStateActionIgnore
                };
                var action = WinTrustActionGenericVerifyV2;
                // A window handle of -1 means no UI window, and only a return of 0 counts as a
                // trusted signature. Revocation is not checked.
                return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// These are the WinTrust values for no UI, no revocation check, a file as the object to
        /// verify, and no state handle kept after the call.
        /// </summary>
        private const int WtdUiNone = 2;
        private const int WtdRevokeNone = 0;
        private const int WtdChoiceFile = 1;
        private const int WtdStateActionIgnore = 0;

        /// <summary>
        /// Field order and types follow the WinTrust structures, and cbStruct tells the API which
        /// size the caller built.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData data);
    }
}
