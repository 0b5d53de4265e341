/*
 * Uninstalls the customer plugin. The public entry point removes the update task, cleans up remote
 * support files, removes the plugin's files, registry keys and desktop shortcut, and finally
 * schedules deletion of its own executable. Each step catches and logs its own exceptions and
 * records them in the shared error handler, so a failing step does not stop the later ones. The
 * remote support clean-up may start Connect from the plugin's working directory, so it must run
 * before that directory is deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using CSharpUtils;
using CSharpUtils.Globals;
using CSharpUtils.ErrorHandler;
using CSharpUtils.AdminUtils;
using CSharpUtils.CommonUtils;
using CSharpUtils.RegUtils;
using CSharpUtils.SchedulerUtils;
using CommonUtils = CSharpUtils.CommonUtils;
using SchedulerUtils = CSharpUtils.SchedulerUtils;

namespace CustomerPluginApp
{
	class UninstallApp
	{
		/**
		* Function to uninstall customer plugin
		*/
		public static bool UnInstallApplication()
        {
			// Never set to false, so callers always get true. Failures show up only in the log and
			// in the error handler's recorded code and message.
			bool status = true;
			try
			{
				App.log.Trace(string.Format("UnInstall Application"), "UnInstallApplication");

				// Order matters: the update task goes first, then remote support files, whose
				// clean-up runs Connect from the plugin's folder, then plugin files and keys, and
				// self-deletion is scheduled last.
				SchedulerUtils.TaskScheduler.DeleteSchedulerTask("CustomerPluginUpdate", App.log);
				
				// Return values of both helpers are ignored; each one logs and records its own
				// failures.
				DeleteRemoteSupportFilesBasedOnConfigurations();
				
				DeleteCustomerPluginEntriesBasedOnInstaller();

				CommonUtils.Utils.ScheduleDeletionForSelf(App.log);
			}
			catch (Exception ex)
			{
				App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", 
											ex.Message, ex.ToString(), (ex.InnerException != null ? ex.InnerException.ToString() : "NULL")), "UnInstallApplication");
				// Records the exception type and message as a WIN_ERROR so later code can read
				// what went wrong.
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);

			}
			return status;
		}

		/*
		 * Kill other CustomerPlugin instances
		*/
		private static void KillCustomerPluginInstances()
        {
			try
			{
				/* Kill all instances of currentProcess.Name except for the currentProcessId */
				Process[] p = Process.GetProcessesByName(Assembly.GetExecutingAssembly().GetName().Name);
				// Processes are matched by the executing assembly's name, so the current process
				// has to be skipped by its id.
				int currentProcessId = Process.GetCurrentProcess().Id;
				foreach (Process proc in p)
				{
					// Only processes whose executable passes the signature subject check are
					// killed, so an unrelated program with the same name is left running.
					if ((proc?.Id != currentProcessId) && (SignatureUtils.CheckSubjectNameOfSignature(proc.MainModule.FileName, App.log)))
					{
						proc?.Kill();
						// Kill returns before the process has ended, and its files stay locked until then.
						proc?.WaitForExit();
					}
				}
			}
			catch (Exception ex)
			{
				// The try block wraps the whole loop, so an exception on one process, such as
				// reading MainModule, stops the processes after it from being handled.
				App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
											ex.Message, ex.ToString(), (ex.InnerException != null ? ex.InnerException.ToString() : "NULL")), "KillCustomerPluginInstances");
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
			}
		}

		/*
		 * UnInstall CustomerPlugin based on installer type
		*/
		private static bool DeleteCustomerPluginEntriesBasedOnInstaller()
        {
			// Stays false when the installer type is neither MSI nor EXE, because nothing is then
			// deleted.
			bool status = false;
			try
			{
				App.log.Trace(string.Format("Delete CXP Related Files"), "DeleteCustomerPluginEntriesBasedOnInstaller");

				// Other instances must be stopped before the working directory is deleted, or
				// their locked files could not be removed.
				KillCustomerPluginInstances();

				CommonUtils.Utils.DeleteDirectory(App.working_directory, App.log);
				
				App.log.Info(string.Format("Delete CustomerPlugin Registry Entries And ShortCut based on installer type:{0}", App.installer_type.ToString()), "DeleteCustomerPluginEntriesBasedOnInstaller");
				if (App.installer_type == App.INSTALLER_TYPE.MSI)
				{
					// MSI installs are per machine, so the key is removed from HKLM and the
					// shortcut from the all-users desktop.
					status = CRegUtils.RegDelSubKeyTree(HKMODE.HKLM, Globals.CXP_INFO_MSI, App.log);

					CommonUtils.Utils.DeleteFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Globals.CUSTOMER_PLUGIN_SHORTCUT), App.log);
				}
				else if (App.installer_type == App.INSTALLER_TYPE.EXE)
				{
					HKMODE hkMode = HKMODE.HKCU;
					// When a SID is found, the key is reached through HKU under that SID. For a
					// SID S the path becomes S\ followed by CXP_INFO_EXE. When no SID is found,
					// the prefix stays empty and the key is deleted from HKCU.
					string prefixSID = CommonUtils.Utils.GetCurrentSID(App.log);
					if (!string.IsNullOrEmpty(prefixSID))
					{
						prefixSID = prefixSID + @"\";
						hkMode = HKMODE.HKU;
					}
					status = CRegUtils.RegDelSubKeyTree(hkMode, prefixSID + Globals.CXP_INFO_EXE, App.log);
	
					// EXE installs are per user, so the shortcut is removed from the current
					// user's desktop.
					CommonUtils.Utils.DeleteFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Globals.CUSTOMER_PLUGIN_SHORTCUT), App.log);

					// This overwrites status, so the method's result reflects only the
					// uninstall-key deletion and not the info-key deletion.
					status = CRegUtils.RegDelSubKeyTree(hkMode, prefixSID + Globals.CXP_UNINSTALL_EXE, App.log);
				}
			}
			catch (Exception ex)
			{
				App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
											ex.Message, ex.ToString(), (ex.InnerException != null ? ex.InnerException.ToString() : "NULL")), "DeleteCustomerPluginEntriesBasedOnInstaller");
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
			}
			return status;
		}

		/*
		 * UnInstall RemoteSupport Configurations
		*/
		private static bool DeleteRemoteSupportFilesBasedOnConfigurations()
		{
			// Never set to false, so this method always returns true.
			bool status = true;
			try
			{
				// Passed to both DeleteDirectoryFiles calls below. Those calls decide how the
				// names in this list are applied.
				List<string> deletionFilter = new List<string> { "UnAttended", "log", "CustomerPlugin" };

				bool is_admin = AdminUtils.IsCurrentProcessAdmin(App.log);
				// Uninstall RS Service when remote support is not installed and the process is admin
				if (!CommonUtils.Utils.IsRemoteSupportInstalled(App.log) && is_admin)
                {
					App.log.Trace("Proceeding to clean remote support files for the sessions taken via customer plugin");
					// Connect runs first and is waited on before the Agent process tree is killed
					// and the service and its files are removed.
					LaunchConnectToUninstall("-UNINSTALL REMOTE_PRINTER");
					CommonUtils.Utils.KillProcessTree("Agent", App.log);
					CommonUtils.Utils.DeleteService("ZAService.exe", App.rs_working_directory, App.log);
					// The key is checked before deletion, so a missing key leads to no delete call
					// at all.
					if (CRegUtils.RegCheckPathExists(HKMODE.HKLM, Globals.RS_SERVICE_CONFIG, App.log))
					{
						CRegUtils.RegDelSubKeyTree(HKMODE.HKLM, Globals.RS_SERVICE_CONFIG, App.log);
					}
					CommonUtils.Utils.DeleteDirectoryFiles(App.rs_working_directory, deletionFilter, App.log);
				}

				// Delete everything under local app data EvdezaMeeting except files/folder mentioned in deletion exclusion filters
				App.log.Info(string.Format("Delete local app data RemoteSupport Files"), "DeleteRemoteSupportFilesBasedOnConfigurations");
				CommonUtils.Utils.DeleteDirectoryFiles(Path.Combine(CommonUtils.Utils.GetLocalAppDataPath(App.log), "EvdezaMeeting"), deletionFilter, App.log);

				// Additional cleaning common appdata\EvdezaMeeting
				List<string> extnFilter = new List<string> { ".exe", ".dll", ".config" };
				// Only files with these three extensions are passed on for deletion in the common
				// application data folder.
				CommonUtils.Utils.DeleteDirectoryFilesWithExtension(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvdezaMeeting"), extnFilter, App.log);
            }
			catch (Exception ex)
			{
				App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
											ex.Message, ex.ToString(), (ex.InnerException != null ? ex.InnerException.ToString() : "NULL")), "DeleteRemoteSupportFilesBasedOnConfigurations");
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
			}
			return status;
		}
		/*
		 * Launch connect to uninstall
		*/
		private static bool LaunchConnectToUninstall(string cmd_line)
		{
			bool status = false;

			try
			{
				string connect_path = "";
				// The plugin's working directory is tried first. The local app data copy is used
				// only when the working directory has no Connect executable.
				if (File.Exists(Path.Combine(App.working_directory, Globals.CONNECT_EXE_NAME)))
				{
					connect_path = Path.Combine(App.working_directory, Globals.CONNECT_EXE_NAME);
					status = true;
				}
				else if (File.Exists(App.localappdata_path + @"EvdezaMeeting\CustomerPlugin\" + Globals.CONNECT_EXE_NAME))
				{
					connect_path = App.localappdata_path + @"EvdezaMeeting\CustomerPlugin\" + Globals.CONNECT_EXE_NAME;
					status = true;
				}
				else
				{
					App.log.Info(string.Format("Connect.exe not found in the well-known locations"), "LaunchConnectToUninstall");
				}

				if (status && !string.IsNullOrEmpty(connect_path))
				{
					//check signtaure of connect
					if (!SignatureUtils.CheckSubjectNameOfSignature(connect_path, App.log))
					{
						status = false;
						App.log.Fatal("Failed to launch connect");
					}
					else
					{
						Process process = new Process();
						process.StartInfo.UseShellExecute = false;
						process.StartInfo.FileName = connect_path;
						process.StartInfo.Arguments = cmd_line;
						process.StartInfo.CreateNoWindow = true;
						process.EnableRaisingEvents = true;

						// The result is Start's success, not Connect's exit code. WaitForExit
						// blocks until Connect finishes, so the clean-up steps after it run only
						// once Connect has ended.
						status = process.Start();
						process.WaitForExit();

						App.log.Trace(string.Format(@"Launching connect - path:{0} - cmd_line:{1} - status:{2}", connect_path, process.StartInfo.Arguments, status), "LaunchConnectToUninstall");
					}
				}
			}
			catch (Exception ex)
			{
				// Logs the exception and records it as a WIN_ERROR. If the exception comes after
				// Start, the true set by Start is still returned.
				App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), (ex.InnerException != null ? ex.InnerException.ToString() : "NULL")), "LaunchConnectToUninstall"); CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
			}

			return status;
		}
	}
}
