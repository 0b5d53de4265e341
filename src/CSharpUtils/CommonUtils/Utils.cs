/*
 * Provides Windows helper routines for removing an installed application and updating files in
 * place: deleting files, folders and registry keys, running a service executable's uninstall,
 * killing processes, renaming files and scheduling deletion of the running executable. Several
 * paths must refer to the signed-in user rather than the account running the code. So
 * GetCurrentSessionid feeds GetCurrentSID, and the SID it returns prefixes the HKEY_USERS paths
 * used by the registry check, the registry cleanup and GetLocalAppDataPath. Process killing and
 * the service uninstall first pass the executable path to
 * SignatureUtils.CheckSubjectNameOfSignature and act only when it returns true. Most methods catch
 * every exception, log it as Fatal when a logger is given, record its type and message in the
 * shared CErrorHandler instance, and return a fallback value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using CSharpUtils;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.RegUtils;
using Microsoft.Win32.TaskScheduler;
using File = System.IO.File;
using Process = System.Diagnostics.Process;

namespace CSharpUtils.CommonUtils
{
    public static class Utils
    {
        /// <summary>
        /// Passed as the session id to WTSQuerySessionInformation, -1 asks for the session of the
        /// calling process.
        /// </summary>
        const int WTS_CURRENT_SESSION = (-1);

        /// <summary>
        /// Returns the primary token of the user signed in to the given session; Windows allows
        /// this only for a caller holding the TCB privilege, such as LocalSystem, which is why
        /// GetCurrentSID uses it only in SYSTEM mode.
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        static extern bool WTSQueryUserToken(UInt32 sessionId, out IntPtr tokenHandle);

        /// <summary>
        /// Gives the session attached to the physical console; it serves as the fallback when the
        /// process's own session cannot be read.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern UInt32 WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Maps a process id to its Terminal Services session id; SetLastError lets a failure code
        /// be read through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

        /// <summary>
        /// With a zero server handle this queries the local machine; the result buffer is allocated
        /// by Windows and has to be released with WTSFreeMemory.
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(
        IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("Wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pointer);
        /// <summary>
        /// Declares only the one information class this code queries, with the value Windows
        /// assigns to the user name class.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSUserName = 5
        }
        /// <summary>
        /// Returns true when the per-user uninstall key exists under the signed-in user's
        /// HKEY_USERS hive; an exception leaves the result false.
        /// </summary>
        public static bool IsRemoteSupportInstalled(ILogger logger_handle = null)
        {
            bool result = false;
            try
            {
                //check the registry key HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\Evdeza Assist 
                // The uninstall entry is per user. HKEY_USERS plus the session user's SID is used
                // instead of HKCU, because HKCU follows the account this process runs as, which
                // under SYSTEM is not the signed-in user. If the SID lookup fails it yields an
                // empty string and this path starts with a backslash.
                string path = GetCurrentSID(logger_handle) + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall\Evdeza Assist";
                result = CRegUtils.RegCheckPathExists(HKMODE.HKU, in path, logger_handle);
            }
            catch (Exception e)
            {
                // This catch pattern recurs in most methods here. The full exception, including
                // any inner exception, goes to the log only when a logger was supplied, while the
                // error handler singleton always receives the type name and message. Callers can
                // therefore read the last error even without logging.
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return result;
        }

        /// <summary>
        /// Deletes one file if it exists; a missing file is only logged. An exception, such as from
        /// a locked or read-only file, is caught here, so a caller looping over many files keeps
        /// going after one failure.
        /// </summary>
        public static void DeleteFiles(string filePath, ILogger logger_handle = null)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    if (logger_handle != null)
                    {
                        logger_handle.Info($"Deleted the file :{filePath}");
                    }
                }
                else
                {
                    if (logger_handle != null)
                    {
                        logger_handle.Info($"file not found :{filePath}");
                    }
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
        }

        /// <summary>
        /// Deletes the top-level files one by one through DeleteFiles, then removes the directory
        /// with the non-recursive Directory.Delete. If a subdirectory remains or a file could not
        /// be deleted, that call throws IOException, the catch records it, and the directory stays
        /// in place.
        /// </summary>
        public static void DeleteDirectory(string directoryPath, ILogger logger_handle = null)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    string[] files = Directory.GetFiles(directoryPath);
                    foreach (string file in files)
                    {
                        DeleteFiles(file, logger_handle);
                    }
                    Directory.Delete(directoryPath);
                    if (logger_handle != null)
                    {
                        logger_handle.Info($"Deleted the Directory :{directoryPath}");
                    }
                }
                else
                {
                    if (logger_handle != null)
                    {
                        logger_handle.Info($"Directory not found :{directoryPath}");
                    }
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
        }
        /// <summary>
        /// Removes each entry directly inside directoryPath except those whose bare name is in
        /// ExcludedFileList. Matching uses List.Contains, so it is exact and case-sensitive:
        /// excluding "config.ini" does not protect "Config.ini". A missing directory or a null list
        /// throws and is caught before anything is deleted.
        /// </summary>
        public static void DeleteDirectoryFiles(string directoryPath, List<string> ExcludedFileList, ILogger logger_handle = null)
        {
            try
            {
                if (logger_handle != null)
                {
                    logger_handle.Info($"directorypath: {directoryPath}");
                }
                // GetFileSystemEntries returns both files and subdirectories as full paths, so
                // each entry is tested below to pick the matching delete routine.
                string[] files = Directory.GetFileSystemEntries(directoryPath);
                foreach (string file in files)
                {
                    // Only the last path segment is compared; for example, C:\App\log.txt yields
                    // log.txt.
                    string filename = Path.GetFileName(file);
                    if (!ExcludedFileList.Contains(filename))
                    {
                        if (logger_handle != null)
                        {
                            logger_handle.Debug($"entry: {file}");
                        }

                        if (File.Exists(file))
                        {
                            DeleteFiles(file, logger_handle);
                        }
                        else if (Directory.Exists(file))
                        {
                            // A subdirectory is removed only if it holds no further
                            // subdirectories, because DeleteDirectory deletes just its own
                            // top-level files before calling Directory.Delete.
                            DeleteDirectory(file, logger_handle);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
        }

        /// <summary>
        /// Deletes entries directly in directoryPath whose lowercased extension is in
        /// ExtensionList; subfolders are not searched.
        /// </summary>
        public static void DeleteDirectoryFilesWithExtension(string directoryPath, List<string> ExtensionList, ILogger logger_handle = null)
        {
            try
            {
                if (logger_handle != null)
                {
                    logger_handle.Info($"directorypath: {directoryPath}");
                }
                string[] files = Directory.GetFileSystemEntries(directoryPath);
                foreach (string file in files)
                {
                    // Path.GetExtension keeps the leading dot, so list entries must look like
                    // ".log" in lowercase: "Trace.LOG" becomes ".log" and matches, while a list
                    // entry "LOG" never matches.
                    string fileExtension = Path.GetExtension(file).ToLower();
                    if (ExtensionList.Contains(fileExtension))
                    {
                        // A directory whose name ends in a listed extension also reaches
                        // DeleteFiles, where File.Exists is false, so it is only logged as not
                        // found.
                        DeleteFiles(file, logger_handle);
                    }
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
        }

        /// <summary>
        /// Deletes three registry trees in order: the per-user uninstall key and a per-user key
        /// under Software\Classes, both in the session user's HKEY_USERS hive, and a subkey under
        /// HKLM\SOFTWARE. The calls do not depend on each other's results, but if one throws, the
        /// later ones are skipped and the error is recorded.
        /// </summary>
        public static void DeleteRemoteSupportRegistryEntries(ILogger logger_handle = null)
        {
            try
            {
                //Remote Support
                string path = GetCurrentSID(logger_handle) + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall\Evdeza Assist";
                CRegUtils.RegDelSubKeyTree(HKMODE.HKU, in path, logger_handle);

                //HKLM\SOFTWARE\Evdeza Assist
                //Main registry HKLM
                //Inner Registry HKLM\SOFTWARE\Evdeza Assist\Evdeza Assist Remote support
                // Only the inner subkey is removed. The parent key under SOFTWARE is left in
                // place.
                path = @"SOFTWARE\Evdeza Assist\Evdeza Assist Remote support";
                CRegUtils.RegDelSubKeyTree(HKMODE.HKLM, in path, logger_handle);

                //remove the HKEY_USERS\HKEY_CURRENT_USER\Software\Classes\zohoassistlaunch if found
                string uninstall_path = GetCurrentSID(logger_handle) + @"\Software\Classes\zohoassistlaunch";
                CRegUtils.RegDelSubKeyTree(HKMODE.HKU, in uninstall_path, logger_handle);
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
        }

        /// <summary>
        /// Returns true as soon as the cmd.exe child starts. It neither waits for nor confirms the
        /// deletion, which happens a few seconds later and succeeds only if this process has exited
        /// by then.
        /// </summary>
        public static bool ScheduleDeletionForSelf(ILogger logger_handle = null)
        {
            bool result = false;
            try
            {
                if (logger_handle != null)
                {
                    logger_handle.Trace($"Schedule Deletion For Self");
                }

                // MainModule.FileName is the full path of the running executable; it is quoted
                // below so a path with spaces survives cmd parsing.
                string executablepath = Process.GetCurrentProcess().MainModule.FileName;
                // Five pings of the local host, one second apart, act as a delay of about four
                // seconds whatever the network. This lets the current process exit and release its
                // executable before Del runs, because a running image cannot be deleted.
                string batcmd = string.Format("ping 127.0.0.1 -n {0} > Nul & Del \"{1}\"", (5), (executablepath));
                // /C makes cmd run the chained command and then exit. The & runs Del after ping
                // whatever ping's result.
                ProcessStartInfo Info = new ProcessStartInfo("cmd.exe", "/C " + batcmd);
                Info.CreateNoWindow = true;
                // UseShellExecute must be false for the output redirection set below to be
                // allowed.
                Info.UseShellExecute = false;
                Info.RedirectStandardOutput = true;
                Info.RedirectStandardError = true;
                Process p;
                p = new Process() { StartInfo = Info };
                result = p.Start();
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return result;
        }
        //DeleteService is used to uninstall the service
        public static bool DeleteService(string service_name, string working_dirc = null, ILogger logger_handle = null)
        {
            // Result becomes true once the uninstall process has started and two seconds have
            // passed; its exit code and completion are not checked. It stays false when the
            // executable is missing or fails the signature check.
            bool result = false;
            try
            {
                // A null or empty working_dirc defaults to the folder of the running executable,
                // and service_name is joined to it as a file name; for example, C:\App plus
                // svc.exe gives C:\App\svc.exe.
                if (string.IsNullOrEmpty(working_dirc)){
                    working_dirc = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                }

                string executablePath = Path.Combine(working_dirc, service_name);
                if(logger_handle != null){
                    logger_handle.Info($"DeleteService: {service_name} executablePath: {executablePath}");
                }

                //CheckSubject signature for own installer
                bool isverified = SignatureUtils.CheckSubjectNameOfSignature(executablePath, logger_handle);
                // The signature check runs before File.Exists, so a missing path is passed to it
                // as well; both must hold for the uninstall to run.
                if (File.Exists(executablePath) && isverified)
                {
                    //start the service because, due to some unknown reasons at some devices service is in stop state
                    if (logger_handle != null)
                    {
                        logger_handle.Info($"launching service for deletion");
                    }

                    ProcessStartInfo Info = new ProcessStartInfo();
                    Info.FileName = executablePath;
                    // The service executable itself receives the uninstall command and session
                    // type; this method only launches it.
                    Info.Arguments = "uninstall -SessionType ASSIST";

                    Info.CreateNoWindow = true;
                    Info.UseShellExecute = false;
                    Info.RedirectStandardOutput = true;
                    Info.RedirectStandardError = true;
                    Process p;
                    p = new Process() { StartInfo = Info };
                    p.Start();

                    // A fixed two-second pause follows the launch. The process is not waited on,
                    // so a slower uninstall may still be running when this returns.
                    Thread.Sleep(2000);
                    result = true;
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return result;
        }

        /// <summary>
        /// For every process named parent_process_name (the name without .exe), kills its direct
        /// children and then the process itself, each only if its executable passes the signature
        /// check. Grandchildren are not searched. Returns false when no process matches or an
        /// exception stops the loop, and true otherwise, even if the signature check blocked every
        /// kill.
        /// </summary>
        public static bool KillProcessTree(string parent_process_name, ILogger logger_handle = null)
        {
            bool result = false;
            try
            {
                if (logger_handle != null){
                    logger_handle.Info("KillProcessTree: "+parent_process_name);
                }

                var processes = Process.GetProcessesByName(parent_process_name);
                if (processes.Length == 0)
                {
                    if (logger_handle != null)
                    {
                        logger_handle.Info("No processes found with the name " + parent_process_name);
                    }
                    return false;
                }
                else
                {
                    foreach (var mainProcess in processes)
                    {
                        if (logger_handle != null)
                        {
                            logger_handle.Info($"Killing process {mainProcess.ProcessName} with PID {mainProcess.Id}");
                        }

                        // Find and kill child processes
                        var childProcesses = Process.GetProcesses().Where(p => GetParentId(p) == mainProcess.Id).ToArray();
                        // The child list comes from scanning every running process with one WMI
                        // query each through GetParentId, repeated for each matching parent. A
                        // process whose parent cannot be read gets 0 and is not matched, and each
                        // such failure is also recorded in the error handler.
                        foreach (var childProcess in childProcesses)
                        {
                            if (logger_handle != null)
                            {
                                logger_handle.Debug($"Killing child process {childProcess.ProcessName} with PID {childProcess.Id}");
                            }

                            // Reading MainModule can throw for a process that exits meanwhile or
                            // cannot be opened by this process. That exception leaves through the
                            // outer catch and skips all remaining processes.
                            bool isverified = SignatureUtils.CheckSubjectNameOfSignature(childProcess.MainModule.FileName, logger_handle);
                            if (isverified)
                            {
                                childProcess.Kill();
                            }
                        }
                        bool isverified_main = SignatureUtils.CheckSubjectNameOfSignature(mainProcess.MainModule.FileName, logger_handle);
                        if (isverified_main)
                        {
                            // Kill the main process
                            mainProcess.Kill();
                        }
                    }
                    result = true;
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null){
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return result;
        }

        /// <summary>
        /// Only the first process returned for process_name is considered, and other instances with
        /// that name keep running. Returns true only when that one passes the signature check and
        /// Kill is called.
        /// </summary>
        public static bool KillProcess(string process_name, ILogger logger_handle = null)
        {
            bool result = false;
            try
            {
                if (logger_handle != null){
                    logger_handle.Info($"Kill Process: {process_name}");
                }
                var main_process = Process.GetProcessesByName(process_name).FirstOrDefault();
                if (main_process == null)
                {
                    if (logger_handle != null){
                        logger_handle.Info($"main process {process_name} not found");
                    }
                    return false;
                }

                bool isverified_main = SignatureUtils.CheckSubjectNameOfSignature(main_process.MainModule.FileName, logger_handle);
                if (isverified_main)
                {
                    // Kill the main process
                    main_process.Kill();
                    result = true;
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return result;
        }

        /// <summary>
        /// Looks up the process in WMI's Win32_Process class by its id and reads ParentProcessId.
        /// Returns 0 when the query fails, for example when the process exited between enumeration
        /// and the query.
        /// </summary>
        public static int GetParentId(Process process, ILogger logger_handle = null)
        {
            try
            {
                // Win32_Process is keyed by its Handle property, which holds the process id as a
                // string, as in win32_process.handle='4321'.
                using (var query = new ManagementObject($"win32_process.handle='{process.Id}'"))
                {
                    query.Get();
                    return Convert.ToInt32(query["ParentProcessId"]);
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null){
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Failures are recorded only in the error handler, because this method takes no logger.
        /// </summary>
        public static void SetUICultureBasedOnSystemLocale()
        {
            try
            {
                // The UI culture of this thread and of every later thread follows the system's UI
                // language, so resource lookups pick that language or fall back to the neutral one.
                CultureInfo system_culture = CultureInfo.InstalledUICulture;
                Thread.CurrentThread.CurrentUICulture = system_culture;
                CultureInfo.DefaultThreadCurrentUICulture = system_culture;
            }
            catch (Exception e)
            {
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
        }

        /// <summary>
        /// Moves path_of_app\app_source_name to path_of_app\app_dest_name, replacing any existing
        /// destination. Returns true only when the source existed and the move succeeded.
        /// </summary>
        public static bool RenameAppforUpdate(string path_of_app, string app_source_name, string app_dest_name, ILogger logger_handle = null)
        {
            bool result = false;
            try
            {
                string appfile_path = Path.Combine(path_of_app, app_source_name);
                string appfile_path_change = Path.Combine(path_of_app, app_dest_name);
                // File.Move throws when the destination already exists, so the old destination is
                // deleted first. This delete happens even when the source is missing; the
                // destination is then gone and result stays false.
                if (File.Exists(appfile_path_change)){
                    File.Delete(appfile_path_change);
                }
                if (File.Exists(appfile_path)){
                    File.Move(appfile_path, appfile_path_change);
                    result = true;
                }
                if (logger_handle != null)
                {
                    logger_handle.Info($"source_name:{appfile_path} to destination_name:{appfile_path_change} - result:{result.ToString()}");
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null){
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return result;
        }

        /// <returns>True if current execution is running as system, False otherwise.</returns>
        public static bool IsProcessInSystemMode(ILogger logger_handle = null)
        {
            // Returns false when the check throws, as well as for any account other than
            // LocalSystem.
            bool result = false;
            try
            {
                // LocalSystemSid is the well-known S-1-5-18; the domain argument is null because
                // this SID belongs to no domain.
                SecurityIdentifier systemIdentity = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

                // Only the LocalSystem account matches; LocalService and NetworkService have their
                // own SIDs and give false.
                result = WindowsIdentity.GetCurrent().User.Equals(systemIdentity);
                if (logger_handle != null)
                {
                    logger_handle.Debug("IsProcessInSystemMode: " + result.ToString());
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null){
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return result;
        }

        /// <summary>
        /// Get currentSession id or WTSActive console
        /// </summary>
        private static UInt32 GetCurrentSessionid(ILogger logger_handle = null)
        {
            //refer: https://stackoverflow.com/questions/2950181/process-currentprocess-sessionid-vs-processid-to-sessionid-parameter
            //refer: https://stackoverflow.com/questions/275438/how-do-i-get-the-active-session-id-for-a-windows-service#275672

            //comment: by default session is 0
            UInt32 session_id = 0;
            // Unlike most methods here, an exception is only logged, not recorded in the error
            // handler, and the value returned is 0 unless a session id had already been obtained.
            try
            {
                uint dw_process_id = (uint)Process.GetCurrentProcess().Id;
                // The process's own session is preferred, and the console session is used only if
                // this call fails. A process in a remote desktop session therefore resolves to
                // that session rather than to the console's.
                bool isSuccess = ProcessIdToSessionId(dw_process_id, out session_id);
                if (!isSuccess)
                {
                    if (logger_handle != null)
                    {
                        logger_handle.Error($"ProcessIdToSessionId failed with error: {Marshal.GetLastWin32Error()}");
                    }
                    session_id = WTSGetActiveConsoleSessionId();
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred while getting session SID: {e.ToString()}");
                }
            }
            return session_id;
        }
        /// <summary>
        /// Returns the SID string, such as S-1-5-21-…, of the user signed in to this process's
        /// session, or an empty string on failure. Under LocalSystem it takes the SID from that
        /// user's token; otherwise it reads the value the logon UI stores per session under HKLM.
        /// </summary>
        public static string GetCurrentSID(ILogger logger_handle = null)
        {
            string result = "";
            try
            {
                UInt32 session_id = GetCurrentSessionid(logger_handle);
                if (IsProcessInSystemMode(logger_handle))
                {
                    IntPtr systemTokenHandle;
                    // This fails when no user is signed in to the session, for example in session
                    // 0. The thrown Win32Exception carries the system error code into the catch
                    // below.
                    if (!WTSQueryUserToken(session_id, out systemTokenHandle))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    using (WindowsIdentity wi = new WindowsIdentity(systemTokenHandle))
                    {
                        result = wi.User.ToString();
                    }
                }
                else
                {
                    // Example: session 2 gives ...\SessionData\2, whose LoggedOnUserSID value
                    // holds the SID.
                    string path = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI\\SessionData\\" + session_id.ToString();
                    string name = "LoggedOnUserSID";
                    result = CRegUtils.RegReadKey(HKMODE.HKLM, in path, in name, Environment.Is64BitOperatingSystem, logger_handle);
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null){
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return result;
        }
        /// <summary>
        /// Retrieves the currently signed-in user for the session with the ID WTS_CURRENT_SESSION.
        /// This is used to retrieve corrent user details even when the launcher is running as system.
        /// </summary>
        public static string GetCurrentlyLoggedInUsername(ILogger logger_handle = null)
        {
            // Returns an empty string when the query fails, when the session has no user name, or
            // when an exception occurs.
            string username = "";
            try
            {
                IntPtr buffer;
                uint bytesReturned;
                // bytesReturned counts the terminating null, so a value of 1 means an empty name;
                // requiring more than 1 rejects that case.
                if (WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTS_INFO_CLASS.WTSUserName, out buffer, out bytesReturned) && bytesReturned > 1)
                {
                    // The declaration sets no CharSet, so the ANSI entry point is bound and the
                    // buffer is read as ANSI. The string is copied out before the buffer is freed.
                    username = Marshal.PtrToStringAnsi(buffer);
                    WTSFreeMemory(buffer);
                    if (logger_handle != null)
                    {
                        logger_handle.Debug("Currently signed-in user: " + username);
                    }
                }
                else
                {
                    // A successful query with an empty name still returns a buffer to free.
                    if (buffer != IntPtr.Zero)
                    {
                        WTSFreeMemory(buffer);
                    }
                    if (logger_handle != null)
                    {
                        logger_handle.Error("Could not retrieve the currently signed-in user.");
                    }
                }
            }
            catch (Exception e)
            {

                if (logger_handle != null){
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return username;
        }
        /// <summary>
        /// Starts from this process's own Local AppData folder. If that path does not contain the
        /// signed-in user's name, as under LocalSystem, whose profile lives under the Windows
        /// directory, it reads the signed-in user's Local AppData from their Shell Folders key
        /// instead. An empty user name is contained in every string, so the default path is kept
        /// then; an exception also keeps it.
        /// </summary>
        public static string GetLocalAppDataPath(ILogger logger_handle = null)
        {
            string result = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            try
            {
                string curr_loggedUsername = GetCurrentlyLoggedInUsername(logger_handle);
                // The comparison is case-sensitive, so a profile path whose case differs from the
                // session user name also triggers the registry lookup.
                if (!result.Contains(curr_loggedUsername))
                {
                    string path = GetCurrentSID(logger_handle) + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders";
                    string name = "Local AppData";
                    result = CRegUtils.RegReadKey(HKMODE.HKU, in path, in name, logger_handle);
                }
            }
            catch (Exception e)
            {
                if (logger_handle != null)
                {
                    logger_handle.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException != null ? e.InnerException.ToString() : "NULL")}");
                }
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
            }
            return result;
        }
    }
}
