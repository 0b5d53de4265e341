/*
 * Shows the about dialog with the running assembly version and lets the user run an update check
 * on demand. Clicking the check-update link starts a BackgroundWorker whose DoWork calls
 * Check_for_update off the UI thread. That method stores the result of
 * UpdateHandler.Check_and_update in update_status_value, and RunWorkerCompleted later reads that
 * field on the UI thread to choose which label or icon to show. OnClickAppRestart shuts the
 * application down and launches the same executable again. Closing the window while the worker is
 * busy only requests cancellation.
 */
namespace CustomerPluginApp
{
    using CSharpUtils.AdminUtils;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;

    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        #region #Members 

        /// <summary>
        /// Created anew on each click of the check-update link and null until then, which OnClosing
        /// checks before asking it to cancel.
        /// </summary>
        BackgroundWorker check_update_bgworker;
        /// <summary>
        /// Only tested for null: Check_for_update contacts the update server only when a parent
        /// window was passed in.
        /// </summary>
        private readonly JoinSession parent_wndw;
        /// <summary>
        /// Written on the worker thread by Check_for_update and read on the UI thread by the
        /// completion handler; starts as UPTODATE for every new window.
        /// </summary>
        UpdateHandler.UPDATE_STATUS update_status_value;

        #endregion

        public AboutWindow(JoinSession joinSession_wndw)
        {
            parent_wndw = joinSession_wndw;
            InitializeComponent();

            check_update_bgworker = null;
            update_status_value = UpdateHandler.UPDATE_STATUS.UPTODATE;

            lbl_version.Content = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + " (32-bit)";
            // A non-admin process under an MSI install gets no check-update link, so it can never
            // start the update worker from this window.
            if (CSharpUtils.AdminUtils.AdminUtils.IsCurrentProcessAdmin(App.log) == false &&
                App.installer_type == App.INSTALLER_TYPE.MSI)
            {
                hyperlnk_checkupdate.Visibility = Visibility.Collapsed;
            }
        }

        private void CheckUpdate_Navigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Hidden rather than Collapsed keeps the link's layout space while the spinner and
                // status label take its place, and a hidden link takes no further clicks that
                // could start a second worker.
                hyperlnk_checkupdate.Visibility = Visibility.Hidden;
                LoadingIcon.Visibility = Visibility.Visible;
                lbl_updatestatus_txt.Visibility = Visibility.Visible;
                App.log.Trace("CheckUpdate trigerred. Backgroundworker initiated for update task", "CheckUpdate_Navigate");
                // A fresh worker per click; the completion handler may touch controls because
                // RunWorkerCompleted is raised through the context of the thread that called
                // RunWorkerAsync, here the UI thread.
                check_update_bgworker = new BackgroundWorker();
                check_update_bgworker.DoWork += new DoWorkEventHandler(BackgroundWorker_DoWork);
                check_update_bgworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);
                check_update_bgworker.WorkerSupportsCancellation = true;
                check_update_bgworker.RunWorkerAsync();
            }
            catch (Exception exc)
            {
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "CheckUpdate_Navigate");
                CSharpUtils.ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CSharpUtils.ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so nothing here may touch WPF controls; the result reaches
        /// the UI only through update_status_value.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Check_for_update();
            }
            catch (Exception exc)
            {
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "BackgroundWorker_DoWork");
                CSharpUtils.ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CSharpUtils.ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }

        /// <summary>
        /// Returns true for UPDATED_AND_RESTART or UPTODATE and false otherwise, but the dialog
        /// acts on the side effect on update_status_value. With a null parent_wndw no check runs
        /// and the field keeps its earlier value.
        /// </summary>
        private Boolean Check_for_update()
        {
            Boolean ret = false;

            try
            {
                if (parent_wndw != null)
                {
                    string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    // Sends this assembly's version with source "customer_plugin" and format
                    // "zip"; Check_and_update picks one of the three statuses.
                    update_status_value = UpdateHandler.Check_and_update(CSharpUtils.Globals.Globals.CXP_ZIP_FILENAME, App.working_directory, version, "customer_plugin", "zip");

                    if (update_status_value == UpdateHandler.UPDATE_STATUS.UPDATED_AND_RESTART)
                    {
                        App.log.Info("App updated successfully, waiting for cx input to restart & apply new changes", "Check_for_update");
                        ret = true;
                    }
                    else if (update_status_value == UpdateHandler.UPDATE_STATUS.UPTODATE)
                    {
                        App.log.Info("App is upto date.", "Check_for_update");
                        ret = true;
                    }
                    else if (update_status_value == UpdateHandler.UPDATE_STATUS.UPDATE_FAILED)
                    {
                        App.log.Info("Check update failed", "Check_for_update");
                    }
                }
            }
            catch (Exception exc)
            {
                ret = false;
                // Forces the failure status so the completion handler shows the failure message
                // rather than a value left over from before.
                update_status_value = UpdateHandler.UPDATE_STATUS.UPDATE_FAILED;
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "Check_for_update");
                CSharpUtils.ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CSharpUtils.ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
            return ret;
        }

        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Only a run without error or cancellation updates the dialog; otherwise the
                // spinner and status label stay as the click handler left them.
                if (e.Error == null && !e.Cancelled)
                {
                    LoadingIcon.Visibility = Visibility.Hidden;
                    lbl_updatestatus_txt.Visibility = Visibility.Hidden;

                    if (update_status_value == UpdateHandler.UPDATE_STATUS.UPDATED_AND_RESTART)
                    {
                        lbl_restartupdatestatus_txt.Visibility = Visibility.Visible;
                    }
                    else if (update_status_value == UpdateHandler.UPDATE_STATUS.UPTODATE)
                    {
                        Img_updatetick.Visibility = Visibility.Visible;
                        lbl_updatestatus_txt.Content = CustomerPluginApp.Properties.Resources.STR_APP_IS_UPTO_DATE;
                        lbl_updatestatus_txt.Visibility = Visibility.Visible;
                        // The up-to-date and failed branches both reuse lbl_updatestatus_txt with
                        // new text and move it to the same fixed margin.
                        lbl_updatestatus_txt.Margin = new Thickness(162.394, 97.605, 81.605, 43.394);
                    }
                    else if (update_status_value == UpdateHandler.UPDATE_STATUS.UPDATE_FAILED)
                    {
                        lbl_updatestatus_txt.Content = CustomerPluginApp.Properties.Resources.STR_APP_UPDATE_FAILED_MSG;
                        lbl_updatestatus_txt.Visibility = Visibility.Visible;
                        lbl_updatestatus_txt.Margin = new Thickness(162.394, 97.605, 81.605, 43.394);
                    }
                }
            }
            catch (Exception exc)
            {
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "BackgroundWorker_RunWorkerCompleted");
                CSharpUtils.ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CSharpUtils.ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Only a running worker is asked to cancel; CancelAsync sets the worker's
                // CancellationPending flag, and the window closes either way.
                if (check_update_bgworker != null && check_update_bgworker.IsBusy)
                {
                    App.log.Trace("Close triggerred during update process. Force killing update thread", "OnClosing");
                    check_update_bgworker.CancelAsync();
                }
                base.OnClosing(e);
            }
            catch (Exception exc)
            {
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "OnClosing");
                CSharpUtils.ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CSharpUtils.ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }

        private void OnClickAppRestart(object sender, RoutedEventArgs e)
        {
            try
            {
                // Element 0 of the command-line arguments is the path of the running program, used
                // to start a new instance after shutting this one down.
                string current_process_cmdline = Environment.GetCommandLineArgs()[0];
                App.log.Trace($"Restarting app after update with cmd_line:{current_process_cmdline}", "OnClickAppRestart");
                System.Windows.Application.Current.Shutdown();
                Process.Start(current_process_cmdline);
            }
            catch (Exception exc)
            {
                App.log.Fatal($"Exception occurred msg:{exc.Message} - exc:{exc.ToString()} - inn_exc:{(exc.InnerException != null ? exc.InnerException.ToString() : "NULL")}", "OnClickAppRestart");
                CSharpUtils.ErrorHandler.CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CSharpUtils.ErrorHandler.CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exc.GetType().ToString(), exc.Message, -1);
            }
        }
    }
}
