/*
 * Classifies a file's signature as Unsigned, Valid or Invalid through the Windows trust APIs.
 * Check first verifies the embedded Authenticode signature with WinVerifyTrust. Failing that, it
 * tries a catalog lookup that hashes the file, finds a system catalog holding the hash and
 * verifies the file as a member of it, using a SHA-256 context first unless Sha256Unavailable is
 * set, then SHA-1. As a last step it asks Windows Resource Protection. Each WinVerifyTrust verify
 * call opens provider state that a second call with the close action releases, and the signer name
 * is read from that state between the two calls. Failures map to Unsigned and, when a caller has
 * set DiagnosticLog, their reasons are appended to it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WinFwView
{
    /// <summary>
    /// Checks whether a file is signed with a valid Authenticode signature.
    /// </summary>
    public static class Signature
    {
        public enum Status
        {
            /// <summary>There is no signature at all.</summary>
            Unsigned = 0,
            /// <summary>A signature exists and it is cryptographically intact.</summary>
            Valid = 1,
            /// <summary>A signature exists but it is broken (the file was tampered with after signing).</summary>
            Invalid = 2
        }

        /// <summary>Diagnostics of the current check: when non null, every failed probe (hash
        /// algorithm, step, error code) is appended to it. Per thread.</summary>
        [ThreadStatic] internal static StringBuilder DiagnosticLog;

        /// <summary>When set, the SHA-256 catalog probe is skipped and only SHA-1 is tried.</summary>
        internal static bool Sha256Unavailable;

        /// <summary>
        /// Returns 0 when trust is established and an HRESULT otherwise. The data argument points
        /// to an unmanaged WintrustData.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, IntPtr data);

        /// <summary>
        /// These three helpers walk from the state data to the first signer and then to its first
        /// certificate; ReadSigner uses them.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provData, uint index, bool counterSigner, uint counterSignerIndex);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint index);

        /// <summary>
        /// Reports whether Windows Resource Protection guards the full path given; a null RPC
        /// handle is passed.
        /// </summary>
        [DllImport("sfc.dll", CharSet = CharSet.Unicode)]
        private static extern bool SfcIsFileProtected(IntPtr RpcHandle, string ProtFileName);

        /// <summary>
        /// Returns -1 (INVALID_HANDLE_VALUE) on failure, which CheckCatalog tests for.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Opens the default-algorithm catalog context. AcquireContext2 below names the algorithm;
        /// if its entry point is missing, the first call throws EntryPointNotFoundException.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminAcquireContext(out IntPtr context, ref Guid subsystem, uint flags);

        [DllImport("wintrust.dll")]
        private static extern bool CryptCATAdminReleaseContext(IntPtr context, uint flags);

        /// <summary>
        /// Called once with a null buffer to learn the hash length, then again to fill the buffer.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle(IntPtr file, ref uint length, byte[] hash, uint flags);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptCATAdminAcquireContext2(out IntPtr context, ref Guid subsystem, string algorithm, IntPtr strongHashPolicy, uint flags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr context, IntPtr file, ref uint length, byte[] hash, uint flags);

        /// <summary>
        /// prev is the enumeration cursor; only the first catalog returned is used.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr context, byte[] hash, uint length, uint flags, ref IntPtr prev);

        [DllImport("wintrust.dll")]
        private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr context, IntPtr cat, uint flags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATCatalogInfoFromContext(IntPtr cat, ref CatalogInfo catInfo, uint flags);

        /// <summary>
        /// These map to the provider flags that turn off revocation checking and allow only cached
        /// URL retrieval.
        /// </summary>
        private const uint WtdRevocationCheckNone = 0x10;
        private const uint WtdCacheOnlyUrlRetrieval = 0x1000;
        /// <summary>
        /// These three results count as "no signature" rather than a broken one.
        /// </summary>
        private const int TrustENoSignature = unchecked((int)0x800B0100);
        private const int TrustEProviderUnknown = unchecked((int)0x800B0001);
        private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);

        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        private static readonly Guid WinTrustVerifier = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // Subsystem used for the catalog lookups (DRIVER_ACTION_VERIFY).
        private static readonly Guid DriverActionVerify = new Guid("F750E6C3-38EE-11D1-85E5-00C04FC295EE");

        /// <summary>
        /// Verifies the Authenticode signature of a single file (revocation is not checked,
        /// to stay fast and offline).
        /// </summary>
        public static bool Verify(string path, out string signer)
        {
            // True only for Valid; signer may still be filled when the result is Invalid.
            return Check(path, out signer) == Status.Valid;
        }

        /// <summary>
        /// Checks the Authenticode signature of a single file:
        /// the file's embedded signature first, the system catalogs as a fallback,
        /// and finally whether the file is a protected system file.
        /// </summary>
        public static Status Check(string path, out string signer)
        {
            signer = "";
            // A missing or empty path yields Unsigned before any native call.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Status.Unsigned;

            // A present embedded signature decides the result, whether Valid or Invalid. Catalogs
            // are consulted only when there is none.
            Status embedded = CheckEmbedded(path, out signer);
            if (embedded != Status.Unsigned) return embedded;

            try
            {
                // Exceptions that escape the catalog check, including SHA-1 failures, are
                // swallowed by the catch below.
                Status catalog = VerifyCatalog(path, out signer);
                if (catalog != Status.Unsigned) return catalog;
            }
            catch { /* catalog lookup failed */ }

            // Last resort: a file under Windows Resource Protection is the system's own.
            try
            {
                // The native check takes the full path. On success the signer becomes the fixed
                // text below instead of a certificate name.
                if (SfcIsFileProtected(IntPtr.Zero, Path.GetFullPath(path)))
                {
                    signer = "Microsoft Windows (protected system file)";
                    return Status.Valid;
                }
            }
            catch { /* SFC not reachable - not an error, only no one could give an answer */ }

            return Status.Unsigned;
        }

        /// <summary>
        /// Checks only the file's embedded (Authenticode) signature.
        /// </summary>
        public static Status CheckEmbedded(string path, out X509Certificate2 signerCert)
        {
            int code;
            // The certificate passes to the caller, who then owns it.
            return CheckEmbedded(path, out signerCert, out code, false);
        }

        /// <summary>
        /// Like above, and also reports the WinVerifyTrust result code. Without network,
        /// only already cached revocation data is used.
        /// </summary>
        public static Status CheckEmbedded(string path, out X509Certificate2 signerCert, out int code, bool network)
        {
            string signer;
            return CheckEmbedded(path, out signer, out signerCert, out code, network);
        }

        private static Status CheckEmbedded(string path, out string signer)
        {
            // The caller only wants the name, so the certificate is released at once with Reset.
            X509Certificate2 _;
            int __;
            Status s = CheckEmbedded(path, out signer, out _, out __, false);
            if (_ != null) _.Reset();
            return s;
        }

        private static Status CheckEmbedded(string path, out string signer,
            out X509Certificate2 signerCert, out int code, bool network)
        {
            // All outputs are set before anything can fail, so every return leaves them defined.
            signerCert = null;
            code = 0;
            signer = "";
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Status.Unsigned;

            // Copied to a local because WinVerifyTrust takes the GUID by ref.
            Guid action = WinTrustVerifier;

            WintrustFileInfo fileInfo = new WintrustFileInfo();
            // The Size fields must hold the marshaled size, since the native side reads them to
            // tell the structure layout.
            fileInfo.Size = (uint)Marshal.SizeOf(typeof(WintrustFileInfo));
            fileInfo.FilePath = path;
            fileInfo.FileHandle = IntPtr.Zero;
            fileInfo.KnownSubject = IntPtr.Zero;
            // The file info goes to unmanaged memory because WintrustData only holds a pointer to
            // it. Both buffers are freed in the finally after the close call.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            WintrustData data = new WintrustData();
            data.Size = (uint)Marshal.SizeOf(typeof(WintrustData));
            data.UiChoice = 2; // WTD_UI_NONE
            data.RevocationChecks = 0; // WTD_REVOKE_NONE
            data.UnionChoice = 1; // WTD_CHOICE_FILE
            data.FileInfo = fileInfoPtr;
            data.StateAction = 1; // WTD_STATEACTION_VERIFY
            // Offline only cached URL retrieval is allowed, so the check never waits on the network.
            data.ProvFlags = WtdRevocationCheckNone | (network ? 0u : WtdCacheOnlyUrlRetrieval);
            data.UiContext = 0;
            IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustData)));
            Marshal.StructureToPtr(data, dataPtr, false);

            Status result = Status.Unsigned;
            try
            {
                // A throw here leaves result at Unsigned via the catch below.
                int verify = WinVerifyTrust(IntPtr.Zero, ref action, dataPtr);
                code = verify;
                // StateData is read back from the unmanaged copy because WinVerifyTrust writes it
                // there; the managed data local never sees it. A failure here keeps the
                // verification result.
                try { signer = ReadSigner(((WintrustData)Marshal.PtrToStructure(dataPtr, typeof(WintrustData))).StateData, out signerCert); }
                catch { /* chain extraction is best effort */ }
                // 0 means Valid; the three no-signature codes mean Unsigned; any other code, such
                // as a hash mismatch, means Invalid.
                if (verify == 0) result = Status.Valid;
                else if (verify == TrustENoSignature || verify == TrustEProviderUnknown || verify == TrustESubjectFormUnknown) result = Status.Unsigned;
                else result = Status.Invalid;
            }
            catch { /* treat as unsigned on error */ }
            finally
            {
                // Repeats the call with the close action to release the provider state. This must
                // happen before dataPtr is freed, since the close reads StateData from it.
                try
                {
                    WintrustData closeData = (WintrustData)Marshal.PtrToStructure(dataPtr, typeof(WintrustData));
                    closeData.StateAction = 2; // WTD_STATEACTION_CLOSE
                    Marshal.StructureToPtr(closeData, dataPtr, false);
                    WinVerifyTrust(IntPtr.Zero, ref action, dataPtr);
                }
                catch { /* releasing the state data is best effort */ }
                // The buffers are freed only after the close call, which still reads them.
                Marshal.FreeHGlobal(dataPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
            return result;
        }

        /// <summary>
        /// Extracts the topmost signer's display name from a verification result.
        /// </summary>
        private static string ReadSigner(IntPtr stateData)
        {
            // Same as the string-only CheckEmbedded: the certificate is not needed, so it is
            // released right away.
            X509Certificate2 _;
            string s = ReadSigner(stateData, out _);
            if (_ != null) _.Reset();
            return s;
        }

        /// <summary>
        /// Extracts the topmost signer's certificate and display name from a verification result.
        /// </summary>
        private static string ReadSigner(IntPtr stateData, out X509Certificate2 cert)
        {
            cert = null;
            // Each step of the walk can return null; any null yields an empty name and a null
            // certificate.
            if (stateData == IntPtr.Zero) return "";
            IntPtr prov = WTHelperProvDataFromStateData(stateData);
            if (prov == IntPtr.Zero) return "";
            IntPtr signer = WTHelperGetProvSignerFromChain(prov, 0, false, 0);
            if (signer == IntPtr.Zero) return "";
            IntPtr certStruct = WTHelperGetProvCertFromChain(signer, 0);
            if (certStruct == IntPtr.Zero) return "";

            ProvCertInfo info = (ProvCertInfo)Marshal.PtrToStructure(certStruct, typeof(ProvCertInfo));
            if (info.CertContext == IntPtr.Zero) return "";
            try
            {
                cert = new X509Certificate2(info.CertContext);
                string name = cert.GetNameInfo(X509NameType.SimpleName, false);
                // Falls back to the full subject when the certificate has no simple name.
                return string.IsNullOrEmpty(name) ? cert.Subject : name;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Checks whether the file is listed in one of the system catalogs:
        /// tries the SHA-256 hash first (unless it is known to be unavailable), then SHA-1.
        /// </summary>
        private static Status VerifyCatalog(string path, out string signer)
        {
            signer = "";
            // Skipping the SHA-256 probe avoids repeated failures once a caller knows the API is
            // absent.
            if (!Sha256Unavailable)
            {
                try
                {
                    // Only Valid or Invalid ends the search; Unsigned falls through to SHA-1.
                    Status cur = CheckCatalog(path, true, out signer);
                    if (cur != Status.Unsigned) return cur;
                }
                catch (EntryPointNotFoundException) { if (DiagnosticLog != null) DiagnosticLog.Append(" [SHA-256 check not on this Windows - normal on Windows 7 / 2008 R2, SHA-1 used]"); }
                catch { /* this routine can also be unavailable for a file */ }
            }
            // Exceptions from the SHA-1 probe propagate to Check's catch.
            return CheckCatalog(path, false, out signer);
        }

        private static Status ProbeFailed(bool sha256, string reason)
        {
            // GetLastWin32Error reflects the last native call with SetLastError, so callers invoke
            // this right after the failing call.
            if (DiagnosticLog != null)
                DiagnosticLog.Append(" [" + (sha256 ? "SHA-256" : "SHA-1") + ": " + reason
                    + ", error " + Marshal.GetLastWin32Error() + "]");
            // Returning Unsigned lets VerifyCatalog or Check move on to the next method.
            return Status.Unsigned;
        }

        private static Status CheckCatalog(string path, bool sha256, out string signer)
        {
            signer = "";
            // Every handle starts at zero so the finally releases only what was actually obtained.
            IntPtr ctx = IntPtr.Zero, file = IntPtr.Zero, cat = IntPtr.Zero, hashBuf = IntPtr.Zero, catalogInfoPtr = IntPtr.Zero, dataPtr = IntPtr.Zero;
            try
            {
                Guid subsystem = DriverActionVerify;
                // The SHA-256 path names the algorithm through AcquireContext2; the SHA-1 path
                // uses the default context.
                if (!(sha256
                    ? CryptCATAdminAcquireContext2(out ctx, ref subsystem, "SHA256", IntPtr.Zero, 0)
                    : CryptCATAdminAcquireContext(out ctx, ref subsystem, 0)))
                    return ProbeFailed(sha256, "AcquireContext failed");

                // Read access with read sharing, opening only an existing file.
                file = CreateFile(path, 0x80000000 /* GENERIC_READ */, 1 /* FILE_SHARE_READ */, IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero);
                // Both zero and -1 are treated as an open failure.
                if (file == new IntPtr(-1) || file == IntPtr.Zero) return ProbeFailed(sha256, "file not opened");
                uint length = 0;
                // This sizing call's return value is ignored; a length still at 0 signals failure.
                if (sha256) CryptCATAdminCalcHashFromFileHandle2(ctx, file, ref length, null, 0);
                else CryptCATAdminCalcHashFromFileHandle(file, ref length, null, 0);
                if (length == 0) return ProbeFailed(sha256, "hash size 0");
                byte[] hash = new byte[length];
                bool hashed = sha256
                    ? CryptCATAdminCalcHashFromFileHandle2(ctx, file, ref length, hash, 0)
                    : CryptCATAdminCalcHashFromFileHandle(file, ref length, hash, 0);
                if (!hashed) return ProbeFailed(sha256, "hash failed");
                StringBuilder sb = new StringBuilder();
                // The member tag is the hash in uppercase hex, two characters per byte: 40
                // characters for a 20-byte SHA-1, 64 for a 32-byte SHA-256.
                foreach (byte b in hash) sb.Append(b.ToString("X2"));

                IntPtr prev = IntPtr.Zero;
                // Only the first catalog containing the hash is verified.
                cat = CryptCATAdminEnumCatalogFromHash(ctx, hash, length, 0, ref prev);
                if (cat == IntPtr.Zero) return ProbeFailed(sha256, "in no catalog");
                CatalogInfo info = new CatalogInfo();
                info.Size = (uint)Marshal.SizeOf(typeof(CatalogInfo));
                // Fills CatalogFile with the catalog's path, which the catalog info below needs.
                if (!CryptCATCatalogInfoFromContext(cat, ref info, 0)) return ProbeFailed(sha256, "catalog info failed");
                // The hash is copied to unmanaged memory because the catalog structure carries it
                // as a pointer.
                hashBuf = Marshal.AllocHGlobal((int)length);
                Marshal.Copy(hash, 0, hashBuf, (int)length);

                // The SHA-1 lookup passes the structure without its trailing catalog admin handle.
                WintrustCatalogInfo catalog = new WintrustCatalogInfo();
                // On 64-bit the SHA-1 size is 8 bytes smaller, on 32-bit 4 bytes, which drops
                // CatAdminHandle from what the native side reads.
                catalog.Size = (uint)(sha256
                    ? Marshal.SizeOf(typeof(WintrustCatalogInfo))
                    : Marshal.SizeOf(typeof(WintrustCatalogInfo)) - IntPtr.Size);
                catalog.CatalogVersion = 0;
                catalog.CatalogFilePath = info.CatalogFile;
                catalog.MemberTag = sb.ToString();
                catalog.MemberFilePath = path;
                catalog.MemberFileHandle = file;
                catalog.CalculatedHash = hashBuf;
                catalog.CalculatedHashSize = length;
                catalog.CatalogContext = IntPtr.Zero;
                // Only the SHA-256 path hands over the admin context, so the catalog is verified
                // with the same hash algorithm.
                catalog.CatAdminHandle = sha256 ? ctx : IntPtr.Zero;
                catalogInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustCatalogInfo)));
                Marshal.StructureToPtr(catalog, catalogInfoPtr, false);

                WintrustData data = new WintrustData();
                data.Size = (uint)Marshal.SizeOf(typeof(WintrustData));
                data.UiChoice = 2; // WTD_UI_NONE
                data.RevocationChecks = 0; // WTD_REVOKE_NONE
                // The union now points to catalog info instead of file info.
                data.UnionChoice = 2; // WTD_CHOICE_CATALOG
                data.FileInfo = catalogInfoPtr;
                data.StateAction = 1; // WTD_STATEACTION_VERIFY
                // The catalog check does not add the cache-only retrieval flag.
                data.ProvFlags = WtdRevocationCheckNone;
                dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustData)));
                Marshal.StructureToPtr(data, dataPtr, false);
                Guid action = WinTrustVerifier;
                int verify = WinVerifyTrust(IntPtr.Zero, ref action, dataPtr);
                // The signer must be read before the close call releases the state data.
                try { signer = ReadSigner(((WintrustData)Marshal.PtrToStructure(dataPtr, typeof(WintrustData))).StateData); }
                catch { /* no signer name */ }
                try // State data release: see the finally in CheckEmbedded - same rules.
                {
                    WintrustData closeData = (WintrustData)Marshal.PtrToStructure(dataPtr, typeof(WintrustData));
                    closeData.StateAction = 2; // WTD_STATEACTION_CLOSE
                    Marshal.StructureToPtr(closeData, dataPtr, false);
                    WinVerifyTrust(IntPtr.Zero, ref action, dataPtr);
                }
                catch { }
                if (verify != 0 && DiagnosticLog != null)
                    DiagnosticLog.Append(" [" + (sha256 ? "SHA-256" : "SHA-1") + ": WinVerifyTrust 0x" + verify.ToString("X8") + "]");
                // Once a catalog lists the hash, any nonzero result means Invalid rather than
                // Unsigned.
                return verify == 0 ? Status.Valid : Status.Invalid;
            }
            catch (Exception error)
            {
                // SHA-256 routines missing altogether: let the caller fall back to SHA-1.
                if (sha256 && error is EntryPointNotFoundException) throw;
                // Other exceptions are logged by type name and reported as Unsigned.
                if (DiagnosticLog != null)
                    DiagnosticLog.Append(" [" + (sha256 ? "SHA-256" : "SHA-1") + ": "
                        + error.GetType().Name + "]");
                return Status.Unsigned;
            }
            finally
            {
                // Release order matters: the buffers go first, the catalog context is released
                // while ctx is still open, then the file handle, and ctx last.
                if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
                if (catalogInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(catalogInfoPtr);
                if (hashBuf != IntPtr.Zero) Marshal.FreeHGlobal(hashBuf);
                if (cat != IntPtr.Zero && ctx != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(ctx, cat, 0);
                if (file != IntPtr.Zero && file != new IntPtr(-1)) CloseHandle(file);
                if (ctx != IntPtr.Zero) CryptCATAdminReleaseContext(ctx, 0);
            }
        }

        /// <summary>
        /// These structures mirror the native layouts field for field, so their field order must
        /// not change.
        /// </summary>
        private struct WintrustFileInfo
        {
            public uint Size;
            [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Only the leading size and certificate-context fields of the provider certificate record
        /// are read.
        /// </summary>
        private struct ProvCertInfo
        {
            public uint Size;
            public IntPtr CertContext;
        }

        /// <summary>
        /// The Unicode char set makes CatalogFile an inline buffer of 260 wide characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CatalogInfo
        {
            public uint Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string CatalogFile;
        }

        /// <summary>
        /// Mirrors WINTRUST_DATA; FileInfo holds either file info or catalog info depending on
        /// UnionChoice.
        /// </summary>
        private struct WintrustData
        {
            public uint Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// Mirrors WINTRUST_CATALOG_INFO. CatAdminHandle is last so that the SHA-1 path can leave
        /// it out through Size.
        /// </summary>
        private struct WintrustCatalogInfo
        {
            public uint Size;
            public uint CatalogVersion;
            [MarshalAs(UnmanagedType.LPWStr)] public string CatalogFilePath;
            [MarshalAs(UnmanagedType.LPWStr)] public string MemberTag;
            [MarshalAs(UnmanagedType.LPWStr)] public string MemberFilePath;
            public IntPtr MemberFileHandle;
            public IntPtr CalculatedHash;
            public uint CalculatedHashSize;
            public IntPtr CatalogContext;
            public IntPtr CatAdminHandle;
        }
    }
}
