/*
 * Decides whether a file may be launched by checking its code signature against an expected
 * publisher. CheckSubjectNameOfSignature first has IsFileSignatureValid ask WinVerifyTrust to
 * verify the embedded Authenticode signature. It then reads the signer certificate from the file
 * and compares its simple name with Globals.SUBJECT_NAME_SIGNATURE, ignoring case. Last it builds
 * the chain with an online revocation check and a required usage OID, and it returns true only
 * when all three steps pass. A failed signature check or any exception is also recorded in the
 * shared CErrorHandler, while a subject or chain failure only logs and returns false.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.Globals;

namespace CSharpUtils.CommonUtils
{
    internal class SignatureUtils
    {
        /// <summary>
        /// Sequential layout with Unicode marshaling, so the path reaches the native API as a wide
        /// string at the expected field offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order must stay as is, since sequential layout maps each field to the native
        /// structure by position. Unset fields stay zero.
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
            /// <summary>
            /// Zero asks the API to keep no verification state, so no closing call is needed and
            /// hWVTStateData stays zero.
            /// </summary>
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// The Guid is marshaled as a pointer to a GUID, as the native signature expects.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2: checks that the file's Authenticode signature matches
        /// its content and comes from a trusted publisher, with no UI. Returns true only for 0.
        /// </summary>
        private static bool IsFileSignatureValid(string filePath)
        {
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = filePath };
            // The unmanaged block that pFile points to must stay allocated until WinVerifyTrust
            // returns, which the finally ensures.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                // fDeleteOld is false because the block is new. Marshaling copies the path string
                // into separately allocated unmanaged memory.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2,             // WTD_UI_NONE
                    fdwRevocationChecks = 0,    // WTD_REVOKE_NONE, the chain below checks revocation
                    dwUnionChoice = 1,          // WTD_CHOICE_FILE
                    pFile = pFile
                };
                // A handle of -1 tells WinVerifyTrust no interactive user is present. Any nonzero
                // return, error code or trust failure alike, becomes false.
                return WinVerifyTrust(new IntPtr(-1), new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data) == 0;
            }
            finally
            {
                // Frees the unmanaged path copy made by StructureToPtr. It must run before
                // FreeHGlobal, while the block is still valid.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }

        public static bool CheckSubjectNameOfSignature(string filePath, ILogger logger_handle = null)
        {
            // Stays false on every path except a chain that builds successfully.
            bool retVal = false;
            try
            {
                if (logger_handle != null)
                {
                    logger_handle.Debug($"filePath:{filePath}");
                }

                // The embedded certificate says who signed the file, not that the file is unchanged
                // since, so the file's own signature is verified first.
                if (!IsFileSignatureValid(filePath))
                {
                    if (logger_handle != null)
                    {
                        logger_handle.Fatal("The file's signature is missing or does not verify");
                    }
                    // Error class "APP" with the default code -1, unlike the exception path, which
                    // stores the exception's type name.
                    CErrorHandler.GetErrorCodeHandlerInstance()
                        .setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, "APP",
                            "Application launch skipped due to signature authentication failure");
                    return false;
                }

                // Loading a signed file this way yields its signer certificate. An unsigned or
                // unreadable file throws, and the catch turns that into false.
                X509Certificate2 cert = new X509Certificate2(filePath);
                if (cert != null)
                {
                    // SimpleName is usually the subject's common name. The ordinal comparison
                    // ignores case, so only letter case may differ from the expected name.
                    if (cert.GetNameInfo(X509NameType.SimpleName, false).Equals(Globals.Globals.SUBJECT_NAME_SIGNATURE, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        X509Chain chain = new X509Chain();
                        // Online mode may contact revocation servers. The RevocationUnknown flags
                        // below keep unreachable servers from failing the build, and
                        // IgnoreNotTimeValid lets an expired signer certificate pass.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                            | X509VerificationFlags.IgnoreEndRevocationUnknown
                            | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                            | X509VerificationFlags.IgnoreRootRevocationUnknown;
                        // The built chain must allow this extended key usage, so a certificate
                        // without it fails even with a matching subject.
                        chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));

                        if (chain.Build(cert))
                        {
                            if (logger_handle != null)
                            {
                                logger_handle.Trace("Certificate found! Signature is valid and matches the expected certificate subject.");
                            }

                            retVal = true;
                        }
                        else
                        {
                            if (logger_handle != null)
                            {
                                string chainStatus = "";
                                // Joins every status into one string, e.g. two statuses give "A:
                                // text B: text ".
                                foreach (X509ChainStatus status in chain.ChainStatus)
                                {
                                    chainStatus += status.Status + ": " + status.StatusInformation + " ";
                                }
                                logger_handle.Fatal($"Certificate found! Subject matches but the certificate chain could not be verified. Status:{chainStatus}");
                            }
                        }
                    }
                    else
                    {
                        if (logger_handle != null)
                        {
                            logger_handle.Fatal($"Certificate found! Signature found but the subject does not match the expected certificate. Found subject:{cert.Subject}");
                        }
                    }

                }
                else
                {
                    if (logger_handle != null)
                    {
                        logger_handle.Fatal("No certificate available");
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex.ToString()} - inn_exc:{(ex.InnerException != null ? ex.InnerException.ToString() : "NULL")}");
                }

                // retVal is still false here, so the method returns false after recording the
                // error.
                CErrorHandler.GetErrorCodeHandlerInstance()
                    .setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(),
                        "Application launch skipped due to signature authentication failure");
            }

            return retVal;
        }

    }
}
