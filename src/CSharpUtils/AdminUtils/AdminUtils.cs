/*
 * Checks whether the current Windows user belongs to the built-in Administrators group and whether
 * this process runs elevated, and can start an executable elevated through the shell "runas" verb.
 * CheckAndRelaunchAppAsAdmin ties these together. When the user is in the group but the process is
 * not elevated, and the executable passes the signature subject check, it starts an elevated copy
 * and exits with code 0. Exceptions never escape these methods. They are logged as Fatal when a
 * logger is given, and the methods return false.
 */
using CSharpUtils.CommonUtils;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace CSharpUtils.AdminUtils
{
    public static class AdminUtils
    {
        /// <summary>
        /// Reads the claims of the current token and returns true if any claim's Value equals the
        /// string form of the BUILTIN Administrators SID. Claim type is ignored, so any claim
        /// carrying that SID counts. Callers use this next to IsCurrentProcessAdmin to spot a group
        /// member whose process is not elevated.
        /// </summary>
        public static bool IsCurrentUserInAdminGroup(ILogger logger_handle = null)
        {
            bool status = false;
            try
            {

                var claims = new WindowsPrincipal(WindowsIdentity.GetCurrent()).Claims;
                var adminClaimID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
                status = claims.Any(c => c.Value == adminClaimID);
                if (logger_handle != null)
                {
                    logger_handle.Info($"IsCurrentUserInAdminGroup: {status.ToString()}");
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString() } - inn_exc:{(e.InnerException == null ? "NULL" : e.InnerException.ToString())}");
                }
                // status stays false on failure, and the exception type name and message go into
                // the shared error-code handler as WIN_ERROR.
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);

            }


            return status;
        }

        public static bool IsCurrentProcessAdmin(ILogger logger_handle = null)
        {
            bool status = false;
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // IsInRole on the current principal answers whether this process holds the
                // Administrator role, as opposed to mere group membership.
                status = principal.IsInRole(WindowsBuiltInRole.Administrator);
                if(logger_handle != null)
                { 
                    logger_handle.Info("IsCurrentProcessAdmin: " + status.ToString());
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString() } - inn_exc:{(e.InnerException == null ? "NULL" : e.InnerException.ToString())}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);

            }

            return status;
        }

        /// <summary>
        /// Starts the executable only if SignatureUtils.CheckSubjectNameOfSignature accepts it. A
        /// rejected file returns false without logging. Any exception, including a declined
        /// elevation prompt, is logged but, unlike the other methods, not passed to the error-code
        /// handler.
        /// </summary>
        public static bool ExecuteAppAsAdmin(string exe_path , bool isAdmin, string cmdline,  bool waitForChildToExit = true, bool showWindow = false, ILogger logger_handle = null)
        {
            bool status = false;
            try
            {
                if (SignatureUtils.CheckSubjectNameOfSignature(exe_path,logger_handle))
                {
                    Process process = new Process();
                    // Shell execute must be on for the "runas" verb to take effect.
                    process.StartInfo.UseShellExecute = true;
                    // Quoting keeps a path containing spaces as one file name; cmdline is passed
                    // through unchanged.
                    process.StartInfo.FileName = "\"" + exe_path + "\"";
                    if (isAdmin)
                    {
                        process.StartInfo.Verb = "runas";
                    }
                    if (!showWindow)
                    {
                        process.StartInfo.WindowStyle  = ProcessWindowStyle.Hidden;
                        process.StartInfo.CreateNoWindow = true;
                    }
                    process.StartInfo.Arguments = cmdline;
                    // status is the Start result; with waitForChildToExit it is returned only
                    // after the child exits.
                    status = process.Start();
                    if (waitForChildToExit)
                    {
                        process.WaitForExit();
                    }
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString() } - inn_exc:{(e.InnerException == null ? "NULL" : e.InnerException.ToString())}");
                }

            }

            return status;
        }

        /// <summary>
        /// Example: the user is in Administrators but the process is not elevated. The group check
        /// is true and isAdmin is false, so a verified executable is started elevated, with a
        /// visible window and without waiting. The current process then ends. A non-member or an
        /// already elevated process returns without doing anything.
        /// </summary>
        public static void CheckAndRelaunchAppAsAdmin(string ExecutablePath, string cmdline, ILogger logger_handle = null)
        {
            try
            {
                bool isAdmin = IsCurrentProcessAdmin(logger_handle);
                if (IsCurrentUserInAdminGroup(logger_handle) && !isAdmin)
                {
                    //Verify signature before we restart as Admin.
                    if (SignatureUtils.CheckSubjectNameOfSignature(ExecutablePath, logger_handle))
                    {
                        if (logger_handle != null)
                        {
                            logger_handle.Info($"Restarting the application as admin with arg {cmdline}");
                        }
                        if (ExecuteAppAsAdmin(ExecutablePath, true, cmdline,false,true,logger_handle))
                        {
                            if (logger_handle != null)
                            {
                                logger_handle.Info($"Exiting the application");
                            }
                            // Exit follows only a successful start, so the elevated copy carries
                            // on and this process stops here; on failure execution continues
                            // unelevated.
                            System.Environment.Exit(0);
                        }
                        else
                        {
                            if (logger_handle != null)
                            {
                                logger_handle.Info($"Failed to restart the application as admin, proceeding with current user privelege");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString() } - inn_exc:{(e.InnerException == null ? "NULL" : e.InnerException.ToString())}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);

            }
        }
    }
}
