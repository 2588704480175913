/*
 * Computes file hashes and decides whether an executable carries a valid Authenticode signature
 * from the expected publisher. SignedByPublisher first asks WinVerifyTrust, through hand-laid
 * P/Invoke structs, whether the signature validates. Only then does it read the signing
 * certificate and compare its simple name with Publisher exactly. Sha256 returns lowercase hex
 * without separators, the form callers compare with manifest hashes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Meltalio.Shared
{
    public static class Trust
    {
        public const string Publisher = "Sample Softworks Company";

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);

        public static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // BitConverter yields "AB-CD-..." pairs, so dashes are stripped and letters
                // lowered, giving 64 hex characters.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool SignedByPublisher(string path)
        {
            // CreateFromSignedFile only extracts the certificate without validating the signature,
            // so the WinVerifyTrust check must come first.
            if (!WinVerifyTrustOk(path)) return false;
            try
            {
                using (System.Security.Cryptography.X509Certificates.X509Certificate2 cert =
                    new System.Security.Cryptography.X509Certificates.X509Certificate2(
                        System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path)))
                {
                    string name = cert.GetNameInfo(
                        System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
                    // Ordinal comparison: a name that differs even in case or spacing is rejected.
                    return string.Equals(name, Publisher, StringComparison.Ordinal);
                }
            }
            catch
            {
                // An unsigned or unreadable file makes certificate extraction throw, which counts
                // as not signed.
                return false;
            }
        }

        private static bool WinVerifyTrustOk(string path)
        {
            FileInfoStruct info = new FileInfoStruct
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(FileInfoStruct)),
                pcwszFilePath = path
            };

            // TrustData carries only a pointer to the file info, so the struct is copied into
            // unmanaged memory that must outlive the WinVerifyTrust call.
            IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(info));
            Marshal.StructureToPtr(info, infoPtr, false);

            TrustData data = new TrustData
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(TrustData)),
                dwUIChoice = 2,
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,
                pFile = infoPtr,
                dwStateAction = 0,
                dwProvFlags = 0x00000010
            };

            try
            {
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // Only a return of 0 counts as verified; any nonzero status becomes false.
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of pcwszFilePath made by
                // StructureToPtr before the block itself is released.
                Marshal.DestroyStructure(infoPtr, typeof(FileInfoStruct));
                Marshal.FreeHGlobal(infoPtr);
            }
        }

        /// <summary>
        /// Field order and sizes must match the native layout, since cbStruct reports
        /// Marshal.SizeOf and the API reads fields by offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfoStruct
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData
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
    }
}
