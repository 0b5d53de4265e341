using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.Globals;

namespace CSharpUtils.CommonUtils
{
    internal class SignatureUtils
    {
        public static bool CheckSubjectNameOfSignature(string filePath, ILogger logger_handle = null)
        {
            bool retVal = false;
            try
            {
                if (logger_handle != null)
                {
                    logger_handle.Debug($"filePath:{filePath}");
                }

                X509Certificate2 cert = new X509Certificate2(filePath);
                if (cert != null)
                {
                    if (cert.GetNameInfo(X509NameType.SimpleName, false).Equals(Globals.Globals.SUBJECT_NAME_SIGNATURE, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        X509Chain chain = new X509Chain();
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                            | X509VerificationFlags.IgnoreEndRevocationUnknown
                            | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                            | X509VerificationFlags.IgnoreRootRevocationUnknown;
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

                CErrorHandler.GetErrorCodeHandlerInstance()
                    .setErrorCodeAndMsg(ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(),
                        "Application launch skipped due to signature authentication failure");
            }

            return retVal;
        }

    }
}
