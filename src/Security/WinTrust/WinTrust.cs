/*
 * Checks that a file carries a valid Authenticode signature from an expected publisher, using
 * WinVerifyTrust from wintrust.dll plus certificate checks through X509Certificate2 and X509Chain.
 * WinTrustData and WinTrustFileInfo are managed classes laid out to match the native WINTRUST_DATA
 * and WINTRUST_FILE_INFO structures; they build the native file-info block in COM task memory and
 * free it in their finalizers. CheckSignature needs both the WinVerifyTrust verdict and a
 * subject-name match. CheckFile also runs X509 verification and a chain build with online
 * revocation, logs each result and needs all four to pass.
 */
using System;
using System.Linq;

using System.Security.Cryptography.X509Certificates;
using Security.WinTrust;

using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.IO;

namespace Security.WinTrust
{
    internal class Interop
    {
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern WinVerifyTrustResult WinVerifyTrust([In] IntPtr hwnd, [In, MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, [In] WinTrustData pWVTData);

        /// <summary>
        /// Values mirror the native WTD_UI_* constants: 1 all, 2 none, 3 no bad, 4 no good.
        /// </summary>
        private enum WinTrustDataUIChoice : uint
        {
            All = 1,
            None,
            NoBad,
            NoGood
        }

        /// <summary>
        /// 0 means no revocation check, and 1 checks the whole chain.
        /// </summary>
        private enum WinTrustDataRevocationChecks : uint
        {
            None = 0x00000000,
            WholeChain
        }

        /// <summary>
        /// Selects which union member WINTRUST_DATA carries; this code always uses File (1).
        /// </summary>
        private enum WinTrustDataChoice : uint
        {
            File = 1,
            Catalog,
            Blob,
            Signer,
            Certificate
        }

        /// <summary>
        /// Ignore (0) is what this code uses, so WinVerifyTrust keeps no state handle that would
        /// need a Close call.
        /// </summary>
        private enum WinTrustDataStateAction : uint
        {
            Ignore = 0x00000000,
            Verify,
            Close,
            AutoCache,
            AutoCacheFlush
        }

        /// <summary>
        /// Bit values match the native WTD_* provider flags and are OR-ed into the ProvFlags field.
        /// </summary>
        [Flags]
        private enum WinTrustDataProvFlags : uint
        {
            UseIe4TrustFlag = 0x00000001,
            NoIe4ChainFlag = 0x00000002,
            NoPolicyUsageFlag = 0x00000004,
            RevocationCheckNone = 0x00000010,
            RevocationCheckEndCert = 0x00000020,
            RevocationCheckChain = 0x00000040,
            RevocationCheckChainExcludeRoot = 0x00000080,
            SaferFlag = 0x00000100,
            HashOnlyFlag = 0x00000200,
            UseDefaultOsverCheck = 0x00000400,
            LifetimeSigningFlag = 0x00000800,
            CacheOnlyUrlRetrieval = 0x00001000,
            DisableMD2andMD4 = 0x00002000
        }

        private enum WinTrustDataUIContext : uint
        {
            Execute = 0,
            Install = 1
        }

        /// <summary>
        /// HRESULTs returned by WinVerifyTrust, held as uint so the high bit fits; only Success (0)
        /// counts as trusted here.
        /// </summary>
        private enum WinVerifyTrustResult : uint
        {
            Success = 0,
            ProviderUnknown = 0x800b0001,
            ActionUnknown = 0x800b0002,
            SubjectFormUnknown = 0x800b0003,
            SubjectNotTrusted = 0x800b0004,
            FileNotSigned = 0x800b0100,
            SubjectExplicitlyDistrusted = 0x800b0111,
            SignatureOrFileCorrupt = 0x80096010,
            SubjectCertExpired = 0x800b0101,
            SubjectCertificateRevoked = 0x800b010c,
            UntrustedRoot = 0x800b0109
        }

        /// <summary>
        /// Field order and types must stay in step with WINTRUST_FILE_INFO: size, path pointer,
        /// file handle and known-subject pointer. Reordering or adding fields breaks the native
        /// read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            /// <summary>
            /// Native code reads this size to learn which version of the structure it was given.
            /// </summary>
            private uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            IntPtr pszFilePath = IntPtr.Zero;
            IntPtr hFile = IntPtr.Zero;
            IntPtr pgKnownSubject = IntPtr.Zero;

            public WinTrustFileInfo(String _filePath)
            {
                // The path is copied to COM task memory that this object owns; its finalizer is
                // what releases it, unless WinTrustData has taken the buffer over.
                pszFilePath = Marshal.StringToCoTaskMemAuto(_filePath);
            }

            /// <summary>
            /// Frees the path buffer unless GC.SuppressFinalize has been called, as WinTrustData
            /// does after copying the structure.
            /// </summary>
            ~WinTrustFileInfo()
            {
                Marshal.FreeCoTaskMem(pszFilePath);
            }
        }

        /// <summary>
        /// Static helper only; the private constructor prevents instances.
        /// </summary>
        private sealed class WinTrust
        {
            /// <summary>
            /// Passing INVALID_HANDLE_VALUE as the window handle tells WinVerifyTrust there is no
            /// interactive user.
            /// </summary>
            private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            private const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

            [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
            private static extern WinVerifyTrustResult WinVerifyTrust([In] IntPtr hwnd, [In, MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, [In] WinTrustData pWVTData);

            /// <summary>
            /// True only for Success; any other result, including an unsigned file or a revoked
            /// certificate, gives false.
            /// </summary>
            public static bool VerifyEmbeddedSignature(String fileName)
            {
                WinTrustData wtd = new WinTrustData(fileName);
                Guid guidAction = new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2);
                WinVerifyTrustResult result = WinVerifyTrust(INVALID_HANDLE_VALUE, guidAction, wtd);
                // Keeps wtd reachable until the call returns, so its finalizer cannot free the
                // native file-info block while WinVerifyTrust is still reading it.
                GC.KeepAlive(wtd);
                
                bool hr = (result == WinVerifyTrustResult.Success);
                Console.WriteLine("VerifyEmbeddedSignature - result=" + result.ToString());

                return hr;
            }

            private WinTrust()
            {
            }
        }

        /// <summary>
        /// Sequential layout mirrors WINTRUST_DATA field by field; as a class it is passed to the
        /// native call by pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustData
        {
            private uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            private IntPtr PolicyCallbackData = IntPtr.Zero;
            private IntPtr SIPClientData = IntPtr.Zero;
            /// <summary>
            /// The trust provider shows no UI.
            /// </summary>
            private WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
            /// <summary>
            /// Revocation is checked for every certificate in the chain, which can need network
            /// access.
            /// </summary>
            private WinTrustDataRevocationChecks RevocationChecks = WinTrustDataRevocationChecks.WholeChain;
            private WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
            /// <summary>
            /// Points to the native WINTRUST_FILE_INFO block built in the constructor.
            /// </summary>
            private IntPtr FileInfoPtr;
            private WinTrustDataStateAction StateAction;
            private IntPtr StateData = IntPtr.Zero;
            private String URLReference;
            /// <summary>
            /// Starts with chain revocation checking; the constructor may add DisableMD2andMD4.
            /// </summary>
            private WinTrustDataProvFlags ProvFlags = WinTrustDataProvFlags.RevocationCheckChain;
            private WinTrustDataUIContext UIContext;

            public WinTrustData(String _fileName)
            {
                // On Win7SP1+, don't allow MD2 or MD4 signatures
                if ((Environment.OSVersion.Version.Major > 6) ||
                    ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor > 1)) ||
                    ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor == 1) && (!String.IsNullOrEmpty(Environment.OSVersion.ServicePack))))
                {
                    // Applies to version 6.1 with a non-empty service pack string and to 6.2 and
                    // later; 6.0, or 6.1 with an empty service pack string, does not get the flag.
                    ProvFlags |= WinTrustDataProvFlags.DisableMD2andMD4;
                }
                WinTrustFileInfo wtfiData = new WinTrustFileInfo(_fileName);
                // StructureToPtr copies the fields. The native copy points at wtfiData's path
                // buffer, so that buffer is freed with the copy rather than by wtfiData.
                this.FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                // false because the target is fresh memory with no old structure to release first.
                Marshal.StructureToPtr(wtfiData, this.FileInfoPtr, false);
                GC.SuppressFinalize(wtfiData);
            }

            ~WinTrustData()
            {
                // Reads the path pointer back out of the native copy at the offset of pszFilePath
                // and frees it, then frees the block itself; this order matters because the block
                // holds that pointer.
                Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(this.FileInfoPtr, (int)Marshal.OffsetOf(typeof(WinTrustFileInfo), "pszFilePath")));
                Marshal.FreeCoTaskMem(this.FileInfoPtr);
            }
        }
        
         /// <summary>
         /// Loads the certificate from the file and builds its chain with online revocation; any
         /// entry in ChainStatus makes the result false even when Build returned true.
         /// </summary>
         public static bool IsValidTrustChain(string certificatePath)
        {
            X509Certificate2 certificate = new X509Certificate2(certificatePath);
           
            X509Chain ch = new X509Chain();
            ch.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            bool retVal = ch.Build(certificate);
            if (ch.ChainStatus.Length > 0)
            {
                retVal = false;
            }
          
            X509ChainElementEnumerator enumerator = ch.ChainElements.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509ChainElement element = enumerator.Current;
                // Prints each element's status entries only when the chain as a whole reported a
                // problem.
                if (ch.ChainStatus.Length > 0)
                {
                    for (int index = 0; index < element.ChainElementStatus.Length; index++)
                    {
                        Console.WriteLine(element.ChainElementStatus[index].Status);
                        Console.WriteLine(element.ChainElementStatus[index].StatusInformation);                                
                        retVal = false;
                    }
                }
            }
            return retVal;
        }
    
        /// <summary>
        /// Prints certificate details, then requires the subject to equal one fixed distinguished
        /// name exactly, character for character.
        /// </summary>
        public static bool IsValidSubject(string certificatePath)
        {
            X509Certificate2 certificate = new X509Certificate2(certificatePath);

            Console.WriteLine(Environment.NewLine + "Subject: " + certificate.Subject + Environment.NewLine);
            Console.WriteLine(Environment.NewLine + "Issuer: " + certificate.Issuer + Environment.NewLine);
            Console.WriteLine(Environment.NewLine + "Version: " + certificate.Version + Environment.NewLine);
            Console.WriteLine(Environment.NewLine + "Valid Date: " + certificate.NotBefore + Environment.NewLine);
            Console.WriteLine(Environment.NewLine + "Expiry Date: " + certificate.NotAfter + Environment.NewLine);
            Console.WriteLine(Environment.NewLine + "Thumbprint: " + certificate.Thumbprint + Environment.NewLine);
            Console.WriteLine(Environment.NewLine + "Serial Number: " + certificate.SerialNumber + Environment.NewLine);
            Console.WriteLine(Environment.NewLine + "Friendly Name: " + certificate.PublicKey.Oid.FriendlyName + Environment.NewLine);
            Console.WriteLine(Environment.NewLine + "Public Key Format: " + certificate.PublicKey.EncodedKeyValue.Format(true) + Environment.NewLine);
            Console.WriteLine(Environment.NewLine + "Raw Data Length: " + certificate.RawData.Length + Environment.NewLine);
            Console.WriteLine(Environment.NewLine + "Certificate to string: " + certificate.ToString(true) + Environment.NewLine);
            
            return certificate.Subject.Equals(@"CN=Obsavio Networks Inc., O=Obsavio Networks Inc., L=Campbell, S=California, C=US");
        }

        /// <summary>
        /// Accepts either of two fixed subject names that differ only by a comma in the
        /// organization name; no chain or date is checked here.
        /// </summary>
        public static bool VerifyPublisher(string certificatePath)
        {
            X509Certificate2 certificate = new X509Certificate2(certificatePath);
            return certificate.Subject.Equals(@"CN=Obsavio Networks Inc., O=Obsavio Networks Inc., L=Campbell, S=California, C=US") ||
                    certificate.Subject.Equals(@"CN=Obsavio Networks, Inc., O=Obsavio Networks, Inc., L=Campbell, S=California, C=US");
        }

        /// <summary>
        /// The &amp;&amp; stops after a failed WinVerifyTrust, so in that case the certificate is
        /// never loaded.
        /// </summary>
        public static bool CheckSignature(string filename)
        {
            return WinTrust.VerifyEmbeddedSignature(filename) && VerifyPublisher(filename);
        }

        public static bool CheckFile(String filename)
        {
            X509Certificate2 certificate = new X509Certificate2(filename);

            // Give diagnostics for failing method calls
            bool wintrust = WinTrust.VerifyEmbeddedSignature(filename);
            // Verify builds a chain under the default policy and returns false on a chain error
            // rather than throwing.
            bool verify = certificate.Verify();
            bool trustchain = IsValidTrustChain(filename);
            bool validsubject = IsValidSubject(filename);

            // Prints only the public key as XML, since false leaves out private parameters.
            Console.WriteLine(Environment.NewLine + "Certificate to XML String: " + certificate.PublicKey.Key.ToXmlString(false) + Environment.NewLine);
            RENBEVIA.Shared.RENBEVIAUtils.WriteToTestLog(string.Format("verify={0}, ThumbPrint={1}, Subject={2}, Wintrust={3}; Trustchain={4}, ValidSubject={5}", filename, certificate.Thumbprint, certificate.Subject, wintrust, trustchain, validsubject), true);

            // All four results must be true; this path uses the single-name test in
            // IsValidSubject, not the two-name test in VerifyPublisher.
            return wintrust && verify && trustchain && validsubject;

        }
   
        /// <summary>
        /// Console diagnostic: opens the current user's personal ("MY") store, which must already
        /// exist, prints a summary of it, then builds the chain for the certificate loaded from the
        /// path and prints its details.
        /// </summary>
        public static void TestChain(string certificatePath)
       {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

            Console.WriteLine("Store Information");
            Console.WriteLine("Number of certificates in the store: {0}", store.Certificates.Count);
            Console.WriteLine("Store location: {0}", store.Location);
            Console.WriteLine("Store name: {0} {1}", store.Name, Environment.NewLine);

            X509Certificate2 certificate = new X509Certificate2(certificatePath);
            
            X509Chain ch = new X509Chain();
            ch.Build(certificate);

            Console.WriteLine("Chain Information");
            ch.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            Console.WriteLine("Chain revocation flag: {0}", ch.ChainPolicy.RevocationFlag);
            Console.WriteLine("Chain revocation mode: {0}", ch.ChainPolicy.RevocationMode);
            Console.WriteLine("Chain verification flag: {0}", ch.ChainPolicy.VerificationFlags);
            Console.WriteLine("Chain verification time: {0}", ch.ChainPolicy.VerificationTime);
            Console.WriteLine("Chain status length: {0}", ch.ChainStatus.Length);
            Console.WriteLine("Chain application policy count: {0}", ch.ChainPolicy.ApplicationPolicy.Count);
            Console.WriteLine("Chain certificate policy count: {0} {1}", ch.ChainPolicy.CertificatePolicy.Count, Environment.NewLine);

            // Enumerate chain elements to find what was wrong with the certificate
            Console.WriteLine("Chain Element Information");
            Console.WriteLine("Number of chain elements: {0}", ch.ChainElements.Count);
            Console.WriteLine("Chain elements synchronized? {0} {1}", ch.ChainElements.IsSynchronized, Environment.NewLine);

            X509ChainElementEnumerator enumerator = ch.ChainElements.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509ChainElement element = enumerator.Current;

                Console.WriteLine("Element issuer name: {0}", element.Certificate.Issuer);
                Console.WriteLine("Element certificate valid until: {0}", element.Certificate.NotAfter);
                Console.WriteLine("Element certificate is valid: {0}", element.Certificate.Verify());
                Console.WriteLine("Element error status length: {0}", element.ChainElementStatus.Length);
                Console.WriteLine("Element information: {0}", element.Information);
                Console.WriteLine("Number of element extensions: {0}{1}", element.Certificate.Extensions.Count, Environment.NewLine);

                // Element status lines are printed only when the chain reported more than one
                // status entry.
                if (ch.ChainStatus.Length > 1)
                {
                    for (int index = 0; index < element.ChainElementStatus.Length; index++)
                    {
                        Console.WriteLine(element.ChainElementStatus[index].Status);
                        Console.WriteLine(element.ChainElementStatus[index].StatusInformation);
                    }
                }
            }
            // Closes the store opened at the start of the method.
            store.Close();
        }
    }
}
