/*
 * Starts the WPF application: it works out how the product was installed, sets up logging, checks
 * the executable's signature, reads command-line pairs, and lets only one instance run by holding
 * a machine-wide named mutex. It then picks a web server host from the dc code and, depending on
 * app_type, runs a self-update, runs an uninstall, or shows the main window. Static fields hold
 * the shared state (installer type, dc, app type, paths) that the startup steps fill in and that
 * other code reads, for example through GetInfoFromRegistryBasedOnInstallerType. The order
 * matters: installer type is read before the log path is chosen, arguments are parsed before the
 * mutex check, and the mutex is released on exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using CSharpUtils.CommonUtils;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.RegUtils;
using CSharpUtils.AdminUtils;
using CSharpUtils.Globals;
using System.IO;

namespace CustomerPluginApp
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		public static ILogger log = new Logger();
		public static string APP_TITLE_SUB_STR = CustomerPluginApp.Properties.Resources.STR_CX_PLUGIN;
		/// <summary>
		/// Built from APP_TITLE_SUB_STR, which must stay declared above it so that its initializer
		/// has already run.
		/// </summary>
		private static readonly string app_title = CustomerPluginApp.Properties.Resources.STR_EVDEZA_ASSIST + " - " + APP_TITLE_SUB_STR;
		public static string webserver_name = "";
		public static string app_type = "";
		public static string dc = "";
		private const string app_name = "EVDEZA_ASSIST_CXPLUGIN_APP";
		/// <summary>
		/// Folder of the entry executable, used to rebuild the executable path when relaunching as
		/// admin.
		/// </summary>
		public static string working_directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
		public static string rs_working_directory = "";
		/// <summary>
		/// Declared after log because static initializers run in textual order, and this helper is
		/// passed that logger.
		/// </summary>
		public static readonly string localappdata_path = (Utils.GetLocalAppDataPath(log) + "\\");
		public static string logFleDirectoryPath = "";
		/// <summary>
		/// Held from CheckForMutex until OnAppExit releases it, and while it is held later launches
		/// find the name already taken.
		/// </summary>
		private static Mutex one_app_mutex = null;

		public enum INSTALLER_TYPE
		{
			MSI,
			EXE
		}

		/// <summary>
		/// Defaults to MSI. SetInstallerType may change it from the registry, and a -installer_type
		/// argument may override it later.
		/// </summary>
		public static INSTALLER_TYPE installer_type = INSTALLER_TYPE.MSI;
		public static List<string> supported_languages =
			new List<string>() { "en"};
		/// <summary>
		/// Used by CheckForMutex to bring an already running instance's window back to the front.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

		/// <summary>
		/// The constructor runs before the Startup event, so windows created later use the culture
		/// set here.
		/// </summary>
		private App()
		{
			Utils.SetUICultureBasedOnSystemLocale();
		}

		static void InitLogger()
		{
			try
			{
				// Only an elevated MSI install logs to the machine-wide application data folder.
				// Every other case logs under the user's local application data.
				if (AdminUtils.IsCurrentProcessAdmin() && installer_type == INSTALLER_TYPE.MSI)
					logFleDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\EvdezaMeeting\\log";
				else
					logFleDirectoryPath = localappdata_path + @"EvdezaMeeting\log";

				log?.SetFileName("CustomerPluginApp", logFleDirectoryPath,true);
			}
			catch (Exception e)
			{
				log.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
										 e.Message, e.ToString(), (e.InnerException != null ? (e.InnerException.ToString()) : "NULL")));
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(
					CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
			}
		}
		/// <summary>
		/// Pairs the arguments after index 0 (the executable path) as key then value. Example:
		/// [exe, -dc, eu, -app_type, UPDATE] gives {-dc: eu, -app_type: UPDATE}, and a trailing key
		/// with no value is dropped. A repeated key makes Add throw, the catch logs it, and the
		/// pairs collected so far are returned.
		/// </summary>
		static Dictionary<string, string> ProcessCommandLineAndConvertAsDict(string[] cmdline)
		{
			Dictionary<string, string> cmdline_dict = new Dictionary<string, string>();
			try
			{
				string[] splitted_cmdline = cmdline;
				if (splitted_cmdline.Length > 1)
				{
					for (int i = 1; i < splitted_cmdline.Length; i++)
					{
						if (i + 1 < splitted_cmdline.Length)
						{
							cmdline_dict.Add(splitted_cmdline[i], splitted_cmdline[i + 1]);
							// Skips the value just consumed so that the next pass starts at the
							// next key.
							i++;
						}
					}
				}
			}
			catch (Exception e)
			{
				log.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
										 e.Message, e.ToString(), (e.InnerException != null ? (e.InnerException.ToString()) : "NULL")));
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(
					CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
			}

			return cmdline_dict;
		}

		static void ProcessCmdLineArgs()
		{
			try
			{
				Dictionary<string, string> cmdline_dict = ProcessCommandLineAndConvertAsDict(Environment.GetCommandLineArgs());
				foreach (KeyValuePair<string, string> each in cmdline_dict)
				{
					// Keys match case-sensitively and unknown keys are ignored. An installer type
					// other than MSI or EXE leaves the current value unchanged.
					if (each.Key.Equals("-dc"))
						dc = each.Value;
					else if (each.Key.Equals("-app_type"))
						app_type = each.Value;
					else if (each.Key.Equals("-installer_type"))
					{
						if (each.Value.Equals("MSI", StringComparison.CurrentCultureIgnoreCase))
							installer_type = INSTALLER_TYPE.MSI;
						else if (each.Value.Equals("EXE", StringComparison.CurrentCultureIgnoreCase))
							installer_type = INSTALLER_TYPE.EXE;
					}
				}
			}
			catch (Exception e)
			{
				log.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
										 e.Message, e.ToString(), (e.InnerException != null ? (e.InnerException.ToString()) : "NULL")));
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(
					CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
			}
		}

		static void SetInstallerType()
		{
			try
			{
				// The machine-wide MSI key wins. The per-user EXE key under the current user's SID
				// in HKU is checked only if the MSI key is absent, and if neither exists the field
				// keeps its earlier value.
				if (CRegUtils.RegCheckPathExists(HKMODE.HKLM, Globals.CXP_INFO_MSI, log))
					installer_type = INSTALLER_TYPE.MSI;
				else
				{
					string update_exe_path = Utils.GetCurrentSID(log) + "\\" + Globals.CXP_UNINSTALL_EXE;
					if (CRegUtils.RegCheckPathExists(HKMODE.HKU, update_exe_path, log))
						installer_type = INSTALLER_TYPE.EXE;
				}
			}
			catch (Exception e)
			{
				log.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
										 e.Message, e.ToString(), (e.InnerException != null ? (e.InnerException.ToString()) : "NULL")));
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(
					CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
			}
		}

		private void Application_Startup(object sender, StartupEventArgs e)
		{
			try
			{
				string[] arguments = Environment.GetCommandLineArgs();
				// Rebuilds the arguments without the executable path so they can be passed
				// unchanged to an elevated relaunch.
				string cmdline = String.Join(" ", arguments, 1, arguments.Length - 1);
				// Runs before InitLogger because the log folder depends on installer_type. The
				// -installer_type argument is read later, so it does not change the log folder.
				SetInstallerType();
				InitLogger();
				
				// If the running assembly fails the signature subject check, the process exits
				// before any other work.
				if (!SignatureUtils.CheckSubjectNameOfSignature(Assembly.GetExecutingAssembly().Location, log))
				{
					Current.Shutdown();
					Environment.Exit(0);
				}

				if (AdminUtils.IsCurrentProcessAdmin())
					rs_working_directory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"EvdezaMeeting");
				else
					rs_working_directory = System.IO.Path.Combine(localappdata_path, @"EvdezaMeeting");

				log.Trace(String.Format("Initialization - logFleDirectoryPath:{0} working_directory:{1} cmdline:{2}",logFleDirectoryPath,working_directory,cmdline));

				// Parsing must come before CheckForMutex, which branches on app_type.
				ProcessCmdLineArgs();
				if (CheckForMutex())
				{
					// Sets TLS 1.2 for later web requests made through ServicePointManager.
					System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
					// A -dc argument on the command line takes the place of the registry value.
					if (String.IsNullOrEmpty(dc))
						dc = GetInfoFromRegistryBasedOnInstallerType("dc");
					// Maps dc to a host name. 'ca' is tested before the 'assist' substring, then
					// come the fixed codes, and any other code is appended as the last label of
					// the default host. An empty dc leaves webserver_name empty.
					if (!String.IsNullOrEmpty(dc))
					{
						if (dc == "ca")
						{
							webserver_name = "assist.zohocloud." + dc;
						}
						else if (dc.Contains("assist"))
						{
							webserver_name = dc + ".localzoho.com";
						}
						else if (dc == "pre")
						{
							webserver_name = "preassist.evdeza.com";
						}
						else if (dc == "stage")
						{
							webserver_name = "stageassist.evdeza.com";
						}
						else if (dc == "lab")
						{
							webserver_name = "assistlab.evdeza.com";
						}
						else if (dc == "au")
							webserver_name = "assist.evdeza.com.au";
						else if (dc == "cn")
							webserver_name = "assist.evdeza.com.cn";
						else
						{
							webserver_name = "assist.evdeza." + dc;
						}
					}

					// UPDATE runs a self-update only when a network interface is available, then
					// shuts down whether or not the update ran.
					if (app_type.Equals("UPDATE", StringComparison.CurrentCultureIgnoreCase))
					{
						if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
						{
							UpdateHandler.CheckForSelfUpdate(false);
						}
						else
						{
							log?.Info("Network not available");
						}
						Current.Shutdown();
					}
					else if (app_type.Equals("UNINSTALL", StringComparison.CurrentCultureIgnoreCase))
					{
						// May relaunch elevated with the same arguments before the uninstall runs.
						AdminUtils.CheckAndRelaunchAppAsAdmin(Path.Combine(working_directory, Globals.CX_PLUGIN_EXE_NAME), cmdline, log);
						UninstallApp.UnInstallApplication();
						Current.Shutdown();
					}
					else
					{
						// Only MSI installs go through the elevation check before the window
						// opens.
						if (installer_type == INSTALLER_TYPE.MSI)
							AdminUtils.CheckAndRelaunchAppAsAdmin(Path.Combine(working_directory, Globals.CX_PLUGIN_EXE_NAME), cmdline, log);

						MainWindow mainWindow = new MainWindow();

						log.Info(String.Format("Title:{0}", app_title));
						mainWindow.Title = " " + app_title;

						mainWindow.Icon = BitmapFrame.Create(Application.GetResourceStream(new Uri(@"..\Icons\AssistLogo_white_border_32.ico", UriKind.RelativeOrAbsolute)).Stream);
						mainWindow.Show();
					}
				}
				else
				{
					log.Info("quitting the current instance");
					// Reached when CheckForMutex returns false, meaning neither this process nor
					// an uninstall takeover owns the instance.
					Environment.Exit(0);
				}
			}
			catch (Exception exc)
			{
				log.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
										 exc.Message, exc.ToString(), (exc.InnerException != null ? (exc.InnerException.ToString()) : "NULL")));
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(
					CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message);
			}
		}

		public static string GetInfoFromRegistryBasedOnInstallerType(string key)
		{
			//This method to avoid checking installer type everytime a key is read from registry
			string rt_value = "";
			try
			{
				// An EXE install reads from the current user's hive under HKU by SID, and an MSI
				// install reads from HKLM. On an exception the empty string is returned.
				if (installer_type == INSTALLER_TYPE.EXE)
				{
					string cxinfo_exe_path = Utils.GetCurrentSID(log) + "\\" + Globals.CXP_INFO_EXE;
					rt_value = CRegUtils.RegReadKey(HKMODE.HKU, cxinfo_exe_path, key, log);
				}
				else if (installer_type == INSTALLER_TYPE.MSI)
				{
					rt_value = CRegUtils.RegReadKey(HKMODE.HKLM, Globals.CXP_INFO_MSI, key, log);
				}
			}
			catch (Exception e)
			{
				log.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
										 e.Message, e.ToString(), (e.InnerException != null ? (e.InnerException.ToString()) : "NULL")));
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(
					CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, e.GetType().ToString(), e.Message);
			}

			return rt_value;
		}
		/// <summary>
		/// Returns true when this process may continue: either it created and owns the global
		/// mutex, or in UNINSTALL mode it killed a signed running instance. Otherwise it exits the
		/// process itself, or returns false so that the caller exits.
		/// </summary>
		bool CheckForMutex()
		{
			bool result = false;
			try
			{
				// Grants the Everyone SID full control so that processes of any user can open the
				// same Global\ mutex across sessions.
				MutexSecurity mutexSecurity = new MutexSecurity();
				mutexSecurity?.AddAccessRule(new MutexAccessRule(
					 new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
					 MutexRights.FullControl, AccessControlType.Allow));

				// With initiallyOwned set to true, this process owns the mutex only when the call
				// newly creates it, which createdNew reports in result.
				one_app_mutex = new Mutex(true, @"Global\" + app_name, out result, mutexSecurity);
				if (result && one_app_mutex != null)
				{
					log.Info("Mutex acquired");
					result = true;
				}
				else
				{
					log.Info("Mutex not acquired, proceeding with controlling other state of application");
					if (app_type.Equals("UPDATE", StringComparison.CurrentCultureIgnoreCase))
					{
						log.Info("Already an instance of the app running. So quitting the current instance");
						Environment.Exit(0);
					}
					else if (app_type.Equals("UNINSTALL", StringComparison.CurrentCultureIgnoreCase))
					{
						int curr_proc_id = System.Diagnostics.Process.GetCurrentProcess().Id;
						// Kills every other process of the same name whose executable passes the
						// signature check, so the uninstall can continue.
						foreach (System.Diagnostics.Process cp in System.Diagnostics.Process.GetProcessesByName(Assembly.GetExecutingAssembly().GetName().Name))
						{
							if (cp?.Id != curr_proc_id)
							{
								log.Info("Already app is open, so killing the previous instance");
								if (SignatureUtils.CheckSubjectNameOfSignature(cp.MainModule.FileName, log))
								{
									cp?.Kill();
									result = true;
								}
							}
						}
					}
					else
					{
						int curr_proc_id = System.Diagnostics.Process.GetCurrentProcess().Id;
						foreach (System.Diagnostics.Process cp in System.Diagnostics.Process.GetProcessesByName(Assembly.GetExecutingAssembly().GetName().Name))
						{
							if (cp?.Id != curr_proc_id)
							{
								IntPtr handle = cp.MainWindowHandle;
								if (handle != IntPtr.Zero)
								{
									log.Info("Already an instance of the app running, Restoring existing instance for user preview");
									// The value 9 restores a minimised window. The new instance
									// then exits and leaves the old one in front.
									ShowWindowAsync(handle, 9);
									Environment.Exit(0);
								}
								else
								{
									log.Info("Handle not available, quitting the current instance");
									// The message box runs on its own thread and is waited on for
									// at most 60000 ms (one minute). The process then exits
									// whether or not the box was dismissed.
									Thread messageBoxThread = new Thread(() => MessageBox.Show("Another instance of the application is already running.", "Evdeza Assist", MessageBoxButton.OK, MessageBoxImage.Error));
									messageBoxThread.Start();
									messageBoxThread.Join(60000);
									log?.Info("quitting current instance");
									Environment.Exit(0);
								}
							}
						}
					}
				}
			}
			catch (Exception exc)
			{
				log.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
										 exc.Message, exc.ToString(), (exc.InnerException != null ? (exc.InnerException.ToString()) : "NULL")));
				CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(
					CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message);
			}

			// False here, for example when no other process of the same name was found, makes
			// Application_Startup exit.
			return result;
		}

		void OnAppExit(object sender, ExitEventArgs e)
		{
			try
			{
				log.Trace("Exiting the app");

				// Releases before disposing so the named mutex is free for the next launch. Any
				// exception is only logged.
				one_app_mutex?.ReleaseMutex();
				one_app_mutex?.Dispose();
			}
			catch (Exception exc)
			{
				log.Fatal(String.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}",
										 exc.Message, exc.ToString(), (exc.InnerException != null ? (exc.InnerException.ToString()) : "NULL")));
			}
		}
	}
}
