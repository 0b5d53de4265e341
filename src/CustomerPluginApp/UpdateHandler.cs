/*
 * Checks a web server for a newer build of this plugin or of a Connect component, downloads it,
 * and limits automatic self-update checks with a timestamp kept in the registry.
 * CheckForSelfUpdate first asks CheckLastInstanceCallAndProceedWithUpdate whether more than three
 * hours have passed since the stored time. It then calls Check_and_update and writes the current
 * time back with UpdateLastUpdateTime. Check_and_update builds the query, fetches the update
 * details, and for a plugin update renames the executable aside before downloading, renaming it
 * back if the download fails. Registry locations depend on App.installer_type: HKLM for MSI
 * installs and the current user's SID hive under HKU for EXE installs.
 */
namespace CustomerPluginApp
{
    using CSharpUtils.AdminUtils;
    using CSharpUtils.CommonUtils;
    using CSharpUtils.ErrorHandler;
    using CSharpUtils.Globals;
    using CSharpUtils.JsonResponses;
    using CSharpUtils.RegUtils;
    using CSharpUtils.WebUtils;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    using static CustomerPluginApp.App;
    using Utils = CSharpUtils.CommonUtils.Utils;

    /// <summary>
    /// Holds no state of its own: every member is static, and shared data lives in App fields and
    /// the registry.
    /// </summary>
    internal class UpdateHandler
    {
        /// <summary>
        /// Returns true when the app was updated or already up to date, and false on failure, on an
        /// exception, or when the three-hour limit skips the check. With relaunch_after_update set,
        /// a successful update shuts the app down and starts the same executable minimised.
        /// </summary>
        public static Boolean CheckForSelfUpdate(Boolean relaunch_after_update)
        {
            Boolean ret = false;
            try
            {
                // Skipped checks neither contact the server nor refresh the stored time, so the
                // three-hour window still counts from the last real check.
                if (UpdateHandler.CheckLastInstanceCallAndProceedWithUpdate())
                {
                    App.log.Trace($"Checking for app self update", "CheckForSelfUpdate");

                    string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                    UpdateHandler.UPDATE_STATUS update_status_value = UpdateHandler.Check_and_update(Globals.CXP_ZIP_FILENAME, App.working_directory, version, "customer_plugin", "zip");

                    if (update_status_value == UpdateHandler.UPDATE_STATUS.UPDATED_AND_RESTART)
                    {
                        App.log.Info($"app updated - is relaunch needed after update:{relaunch_after_update.ToString()}", "CheckForSelfUpdate");

                        if (relaunch_after_update == true)
                        {
                            string current_process_cmdline = Environment.GetCommandLineArgs()[0];
                            App.log.Info($"Restarting app after update with cmd_line:{current_process_cmdline} in minimised state", "CheckForSelfUpdate");
                            System.Windows.Application.Current.Shutdown();
                            ProcessStartInfo startInfo = new ProcessStartInfo
                            {
                                FileName = current_process_cmdline,
                                WindowStyle = ProcessWindowStyle.Minimized
                            };
                            Process.Start(startInfo);
                        }
                        ret = true;
                    }
                    else if (update_status_value == UpdateHandler.UPDATE_STATUS.UPTODATE)
                    {
                        App.log.Info("App is upto date.", "CheckForSelfUpdate");
                        ret = true;
                    }
                    else if (update_status_value == UpdateHandler.UPDATE_STATUS.UPDATE_FAILED)
                    {
                        App.log.Info("Check update failed", "CheckForSelfUpdate");
                    }

                    // Runs after updated, up-to-date and failed outcomes alike, so even a failed
                    // check delays the next one by three hours; an exception thrown before this
                    // line skips it.
                    UpdateLastUpdateTime();
                }
                else
                {
                    App.log.Info("Update skipped since last update was checked done recently", "CheckForSelfUpdate");
                }
            }
            catch (Exception exc)
            {
                ret = false;
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "CheckForSelfUpdate");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
            return ret;
        }

        /// <summary>
        /// file_name_to_write and CurrentProcessPath say where the downloaded component goes.
        /// source selects the component and, when it is "customer_plugin" (compared ignoring case),
        /// also turns on the executable rename. The result starts as UPTODATE until a later step
        /// sets another status, and any exception yields UPDATE_FAILED.
        /// </summary>
        public static UPDATE_STATUS Check_and_update(String file_name_to_write, String CurrentProcessPath, string version, string source, String format)
        {
            UPDATE_STATUS ret = UPDATE_STATUS.UPTODATE;
            try
            {
                // Query arguments for the update request: null or empty version, source, registry
                // token or format are left out rather than sent empty, while "os" is always
                // "windows".
                Dictionary<string, string> argu = new Dictionary<string, string>();

                if (!string.IsNullOrEmpty(version))
                {
                    argu.Add("version", version);
                }
                if (!string.IsNullOrEmpty(source))
                {
                    argu.Add("source", source);
                }
                string cxp_token = GetInfoFromRegistryBasedOnInstallerType("cxp_token");
                if (!string.IsNullOrEmpty(cxp_token))
                {
                    argu.Add("cxp_token", cxp_token);
                }

                argu.Add("os", "windows");

                App.log.Info($"download with format: {format}", "Check_and_update");
                if (!string.IsNullOrEmpty(format))
                {
                    argu.Add("format", format);
                }
                CheckUpdateRootObject update_obj = null;

                // The fetched details come back through update_obj, and its representation.update
                // flag decides between reporting up to date and downloading.
                if (CWebUtils.FetchCheckUpdateDetailsForCustomerPlugin(App.webserver_name, argu, out update_obj, App.log) == false)
                {
                    App.log?.Fatal($"FetchCheckUpdateDetailsForCustomerPlugin failed", "Check_and_update");
                    ret = UPDATE_STATUS.UPDATE_FAILED;
                }
                else if (update_obj.representation.update == false)
                {
                    App.log?.Info($"App is upto date, update not required", "Check_and_update");
                    ret = UPDATE_STATUS.UPTODATE;
                }
                else
                {
                    App.log?.Info("update required", "Check_and_update");

                    Boolean rename_status = false;
                    // Only the plugin's own executable is renamed before downloading; for other
                    // sources such as "connect", rename_status stays false and the next test falls
                    // through to the download.
                    if (String.Equals("customer_plugin", source, StringComparison.OrdinalIgnoreCase))
                    {
                        rename_status = Utils.RenameAppforUpdate(CurrentProcessPath, Globals.CX_PLUGIN_EXE_NAME, Globals.CX_PLUGIN_TEMP_EXE_NAME, App.log);
                    }

                    // Example: source "customer_plugin" with a failed rename logs and skips the
                    // download, while a successful rename goes on to the download.
                    if (!rename_status && String.Equals("customer_plugin", source, StringComparison.OrdinalIgnoreCase))
                    {
                        App.log?.Fatal("App rename failed", "Check_and_update");
                    }
                    else if (CWebUtils.ParseAndDownloadComponentFromCheckUpdateRes(update_obj, file_name_to_write, CurrentProcessPath, App.log))
                    {
                        App.log.Info("ParseAndDownloadComponentFromCheckUpdateRes success", "Check_and_update");
                        ret = UPDATE_STATUS.UPDATED_AND_RESTART;
                    }
                    else
                    {
                        App.log.Info("ParseAndDownloadComponentFromCheckUpdateRes failed", "Check_and_update");
                        ret = UPDATE_STATUS.UPDATE_FAILED;

                        // Swaps the name arguments of the earlier rename to undo it, but only when
                        // that rename actually happened.
                        if (rename_status == true && String.Equals("customer_plugin", source, StringComparison.OrdinalIgnoreCase))
                        {
                            App.log?.Fatal("Reverting temp file to CustomerPluginApp due to download failure", "Check_and_update");
                            Utils.RenameAppforUpdate(CurrentProcessPath, Globals.CX_PLUGIN_TEMP_EXE_NAME, Globals.CX_PLUGIN_EXE_NAME, App.log);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ret = UPDATE_STATUS.UPDATE_FAILED;
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "Check_and_update");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }

            return ret;
        }

        /// <summary>
        /// Outcome of Check_and_update; after UPDATED_AND_RESTART the callers shown either offer a
        /// restart or perform one.
        /// </summary>
        public enum UPDATE_STATUS
        {
            UPTODATE,
            UPDATED_AND_RESTART,
            UPDATE_FAILED
        }
        /// <summary>
        /// Returns the path where the Connect executable is expected: under App.working_directory
        /// for an admin process, otherwise in a CustomerPlugin folder under local app data. The
        /// Check_and_update status is not examined, so the path is returned whatever the download
        /// outcome. If an exception is thrown first, the rs_working_directory path set at the start
        /// is returned.
        /// </summary>
        public static string DownloadConnect()
        {
            string connect_path = Path.Combine(App.rs_working_directory, Globals.CONNECT_EXE_NAME);
            try
            {
                if (AdminUtils.IsCurrentProcessAdmin(App.log))
                {
                    App.log.Info($"admin user:downloading Connect.exe in path:{App.rs_working_directory}", "DownloadConnect");
                    Check_and_update(Globals.CONNECT_EXE_NAME, App.working_directory, "0", "connect", "exe");
                    connect_path = Path.Combine(App.working_directory, Globals.CONNECT_EXE_NAME);
                }
                else
                {
                    string local_appdata_path = Path.Combine(App.localappdata_path, @"EvdezaMeeting\CustomerPlugin");
                    // CreateDirectory does nothing when the folder already exists, so repeated
                    // calls do not fail here.
                    Directory.CreateDirectory(local_appdata_path);
                    App.log.Info($"non-admin user:downloading Connect.exe in path:{local_appdata_path}", "DownloadConnect");
                    Check_and_update(Globals.CONNECT_EXE_NAME, local_appdata_path, "0", "connect", "exe");
                    connect_path = Path.Combine(local_appdata_path, Globals.CONNECT_EXE_NAME);
                }
            }
            catch (Exception exc)
            {
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "DownloadConnect");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
            return connect_path;
        }

        /// <summary>
        /// True when more than 10,800,000 ms (three hours) have passed since the stored time.
        /// Example: stored 5,000,000 and now 15,800,001 gives a gap of 10,800,001 and true, while a
        /// gap of exactly 10,800,000 gives false. A missing or unreadable value reads as 0, so the
        /// gap is large and the check goes ahead; an exception also returns true.
        /// </summary>
        public static Boolean CheckLastInstanceCallAndProceedWithUpdate()
        {
            Boolean ret = true;
            try
            {
                // Milliseconds since the Unix epoch in UTC, the same unit UpdateLastUpdateTime
                // writes, so the two values can be subtracted directly.
                long current_time = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                long last_instance_time = GetLastInstanceTimeBasedOnInstallerType();
                ret = ((current_time - last_instance_time) > 10800000); //3hrs
            }
            catch (Exception exc)
            {
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "CheckLastInstanceCallAndProceedWithUpdate");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
            return ret;
        }

        /// <summary>
        /// Reads the stored time as a decimal string of epoch milliseconds. Returns 0 when the
        /// value is empty, when the installer type is neither MSI nor EXE, or when long.Parse
        /// throws and the catch leaves ret_time at 0.
        /// </summary>
        private static long GetLastInstanceTimeBasedOnInstallerType()
        {
            long ret_time = 0;

            try
            {
                string last_update_time = "";
                if (App.installer_type == App.INSTALLER_TYPE.MSI)
                {
                    last_update_time = CRegUtils.RegReadKey(HKMODE.HKLM, Globals.CXP_INFO_MSI, Globals.LAST_UPDATE_CONTACT_TIME, App.log);
                }
                else if (App.installer_type == App.INSTALLER_TYPE.EXE)
                {
                    // For EXE installs the key is read under HKU in the hive named by the current
                    // user's SID.
                    string cxinfo_exe_path = Utils.GetCurrentSID(App.log) + @"\" + Globals.CXP_INFO_EXE;
                    last_update_time = CRegUtils.RegReadKey(HKMODE.HKU, cxinfo_exe_path, Globals.LAST_UPDATE_CONTACT_TIME, App.log);
                }

                if (!string.IsNullOrEmpty(last_update_time))
                {
                    ret_time = long.Parse(last_update_time);
                }
            }
            catch (Exception exc)
            {
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "GetLastInstanceTimeBasedOnInstallerType");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
            return ret_time;
        }

        /// <summary>
        /// Stamps the current epoch-millisecond time under the same key that
        /// GetLastInstanceTimeBasedOnInstallerType reads, creating the parent key first if it is
        /// missing. If that creation fails, no value is written. Installer types other than MSI and
        /// EXE write nothing.
        /// </summary>
        public static void UpdateLastUpdateTime()
        {
            try
            {
                long current_time_in_ms = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                Boolean flag = true;
                App.log?.Trace("updating last time of update in registry", "UpdateLastUpdateTime");
                if (App.installer_type == App.INSTALLER_TYPE.MSI)
                {
                    if (CRegUtils.RegCheckPathExists(HKMODE.HKLM, Globals.CXP_INFO_MSI, App.log) == false)
                    {
                        // The folder is created under HKLM\SOFTWARE\WOW6432Node, where the key
                        // path is then expected to exist before the value is written.
                        string pPath = @"SOFTWARE\WOW6432Node";
                        string pkeyName = @"Evdeza Assist\ZACustomerPluginApp";
                        flag = CRegUtils.RegCreateFolder(HKMODE.HKLM, pPath, pkeyName, App.log);
                    }
                    if (flag == true)
                    {
                        string pPath = Globals.CXP_INFO_MSI;
                        string pkeyName = Globals.LAST_UPDATE_CONTACT_TIME;
                        string pvalue = current_time_in_ms.ToString();
                        flag = CRegUtils.RegCreateKey(HKMODE.HKLM, pPath, pkeyName, pvalue, App.log);
                    }
                }
                else if (App.installer_type == App.INSTALLER_TYPE.EXE)
                {
                    string pPath = Utils.GetCurrentSID(App.log) + @"\" + Globals.CXP_INFO_EXE;

                    if (CRegUtils.RegCheckPathExists(HKMODE.HKU, pPath, App.log) == false)
                    {
                        // pPath is reused here for the parent path, which is why it is rebuilt
                        // before the value is written below.
                        pPath = Utils.GetCurrentSID(App.log) + @"\Software";
                        string pkeyName = @"Evdeza Assist\CXPluginExeInstaller"; //NO i18N
                        flag = CRegUtils.RegCreateFolder(HKMODE.HKU, pPath, pkeyName, App.log);
                    }
                    if (flag == true)
                    {
                        pPath = Utils.GetCurrentSID(App.log) + @"\" + Globals.CXP_INFO_EXE;
                        string pkeyName = Globals.LAST_UPDATE_CONTACT_TIME;
                        string pvalue = current_time_in_ms.ToString();
                        flag = CRegUtils.RegCreateKey(HKMODE.HKU, pPath, pkeyName, pvalue, App.log);
                    }
                }
            }
            catch (Exception exc)
            {
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "UpdateLastUpdateTime");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }
    }
}
