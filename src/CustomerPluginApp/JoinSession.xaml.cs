/*
 * Lets a customer type or paste a session ID and a name, keeps the ID as grouped digits, and
 * launches a signed external connect program for that session. The join click validates both
 * fields and picks a domain from the session ID. It then hands both values to a BackgroundWorker,
 * which finds, downloads or reuses the connect executable, checks its signature and starts it with
 * a built command line. The completion handler runs back on the UI thread and either shows the
 * shared error handler's message or minimizes the main window. The fields assist_domain_name and
 * connect_launch_result carry state between the UI thread and the worker, so the domain must be
 * set before the worker starts. When the launched process exits, the inputs are cleared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using CSharpUtils.CommonUtils;
using CSharpUtils.ErrorHandler;
using CSharpUtils.Globals;

namespace CustomerPluginApp
{
    /// <summary>
    /// Interaction logic for JoinSession.xaml
    /// </summary>
    public partial class JoinSession : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The property's name matches its type, so a later `WindowState.Minimized` in this class
        /// still resolves to the enum value.
        /// </summary>
        public System.Windows.WindowState WindowState { get; private set; }

        public static object UPDATE_STATUS
        {
            get; internal set;
        }

        /// <summary>
        /// Member order must match dc_list, because each member is cast to int and used as an index
        /// into that list; adding a member means adding its string at the same position.
        /// </summary>
        private enum DC_NAMES
        {
            COM, EU, IN, AU, CN, JP, CA, UK, SA, AE, UNKNOWN
        }
        /// <summary>
        /// Index i holds the lowercase domain text for DC_NAMES member i, for example index 1 is
        /// "eu" and index 10 is "unknown".
        /// </summary>
        private static readonly List<string> dc_list = new List<string>(new string[] { "com", "eu", "in", "au", "cn", "jp", "ca", "uk", "sa", "ae", "unknown" });
        /// <summary>
        /// Starts as "com". Each join overwrites it on the UI thread before the worker runs, and
        /// LaunchConnectExe may overwrite it again on the worker thread.
        /// </summary>
        private string assist_domain_name = dc_list[(int)DC_NAMES.COM];
        /// <summary>
        /// Kept so that repeated About clicks bring the same window forward while it is still
        /// loaded.
        /// </summary>
        private AboutWindow about_window_instance = null;
        /// <summary>
        /// Matches any run of non-digit characters, so a string passes IsTextAllowed only when it
        /// has no such run; the empty string passes.
        /// </summary>
        private static readonly Regex _regex = new Regex("[^0-9]+");

        /// <summary>
        /// A new worker is created for each join; IsBusy on the latest one blocks a second join
        /// while a launch is running.
        /// </summary>
        private BackgroundWorker connect_launch_bgworker;
        /// <summary>
        /// Written on the worker thread, read by the completion handler, and then reset to false so
        /// each join starts from a failed state.
        /// </summary>
        private bool connect_launch_result;

        /// <summary>
        /// Carries both inputs to the worker through e.Argument; because it is a struct, DoWork
        /// unboxes its own copy.
        /// </summary>
        public struct SessionObject
        {
            public string Session_id { get; set; }
            public string Cx_name { get; set; }
        }

        public JoinSession()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on a pool thread. An "unknown" domain fails without launching anything; any
        /// exception is caught here and recorded in the shared error handler, which leaves
        /// connect_launch_result false so the completion handler shows that message.
        /// </summary>
        private void BgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SessionObject srObj = (SessionObject)e.Argument;

            try
            {
                // GetDCFromSessionID has already stored "Invalid SessionID" for this case, and
                // that text is what the user sees.
                if (assist_domain_name == dc_list[(int)DC_NAMES.UNKNOWN])
                {
                    connect_launch_result = false;
                }
                else
                {
                    // The text box value still holds the inserted dashes, for example
                    // "123-456-789" becomes "123456789" before it is passed on.
                    string scrub_sessionid = srObj.Session_id.Replace("-", "");

                    connect_launch_result = LaunchConnectExe(scrub_sessionid, srObj.Cx_name);
                }
            }
            catch (Exception ex)
            {
                App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"), "BgWorker_DoWork");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread once DoWork returns. There are three outcomes: interrupted (log
        /// only), failed (error dialog) and launched (minimize).
        /// </summary>
        private void BgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null || e.Cancelled)
                {
                    App.log.Info("Connect launch process interrupted.", "BgWorker_RunWorkerCompleted");
                }
                else if (!connect_launch_result)
                {
                    // Writes the shared handler's class, message and code to the log before the
                    // same message is shown to the user.
                    App.log?.Info(string.Format("[{0}] ({1}): {2} - error:{3}", CErrorHandler.GetErrorCodeHandlerInstance().GetType().ToString(),
                            CErrorHandler.GetErrorCodeHandlerInstance().GetErrorClass().ToString(),
                            CErrorHandler.GetErrorCodeHandlerInstance().GetErrorMsg(),
                            CErrorHandler.GetErrorCodeHandlerInstance().GetErrorCode().ToString()), "BgWorker_RunWorkerCompleted");

                    // Embeds the last message stored in the shared error handler, such as "Invalid
                    // SessionID" for an unknown domain or an exception message from the launch.
                    string invalid_sessionid_errmsg = string.Format("Join session failed due to the following reason:\n{0}. Please contact the technician for further assistance.", CErrorHandler.GetErrorCodeHandlerInstance().GetErrorMsg());

                    MessageBox.Show(Application.Current.MainWindow, invalid_sessionid_errmsg, "Evdeza Assist", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // The connect program is running by now, so the plugin window gets out of its
                    // way.
                    Dispatcher.Invoke(() => { Application.Current.MainWindow.WindowState = WindowState.Minimized; });
                    App.log.Info("Connect launched, minimizing the app", "BgWorker_RunWorkerCompleted");
                }

                // These two steps run after all three branches, so the result flag is cleared and
                // the loading overlay hidden whatever the outcome.
                connect_launch_result = false;
                LoadingScreenGrid.Visibility = System.Windows.Visibility.Hidden;
            }
            catch (Exception ex)
            {
                App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"), "BgWorker_RunWorkerCompleted");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
        }

        /// <summary>
        /// Leaves both boxes truly empty rather than showing placeholders; the placeholders come
        /// back only when a box later loses focus while empty.
        /// </summary>
        public void ResetTextboxInputs()
        {
            this.SessionIDTxtBox.Text = string.Empty;
            this.CXNameTxtBox.Text = string.Empty;

            App.log.Info("- Input fields cleared -", "ResetTextboxInputs");
        }

        /// <summary>
        /// Strips line breaks and dashes from pasted text so that only digits should remain, for
        /// example "123-456-789\r\n" becomes "123456789". Spaces are not removed, so "123 456 789"
        /// later fails the digit check. On an exception it logs and returns the input as it stood
        /// at that point.
        /// </summary>
        private string NormaliseSessionIDInput(string sessionid)
        {
            try
            {
                if (sessionid.Length > 0)
                {
                    //If there are extra spaces as soruce string might be terminated with '\r and '\n'
                    if (sessionid.Contains("\r") && sessionid.Contains("\n"))
                    {
                        // When both characters occur, only the "\r\n" pair is removed; a lone "\r"
                        // or "\n" elsewhere in the string stays in.
                        sessionid = sessionid.Replace("\r\n", "");
                    }
                    else if (sessionid.Contains("\r") || sessionid.Contains("\n"))
                    {
                        sessionid = sessionid.Replace("\r", "");
                        sessionid = sessionid.Replace("\n", "");
                    }

                    //We are traversing through txtbox & appending '-', no need of white space
                    if (sessionid.Contains("-"))
                    {
                        // Dashes are reinserted by FormatSessionid, so any that were pasted are
                        // dropped here.
                        sessionid = sessionid.Replace("-", "");
                    }
                }
            }
            catch (Exception ex)
            {
                App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"), "NormaliseSessionIDInput");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }

            return sessionid;
        }

        /// <summary>
        /// SessionID has to be digits only 
        /// </summary>
        private bool IsTextAllowed(string text)
        {
            //true if RegEx not found
            return !_regex.IsMatch(text);
        }

        /// <summary>
        /// Bound to preview text input. Typed text containing any non-digit is marked handled and
        /// never reaches the box; for example "5" is accepted and "a" or "-" is dropped.
        /// </summary>
        private void PreviewSessionIDTextbox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            //true if input not permitted
            e.Handled = !IsTextAllowed(e.Text);
        }

        /// <summary>
        /// Accepts only string clipboard data. It normalises the text, cancels the paste if
        /// anything other than digits remains, and otherwise swaps the pasted data for the
        /// formatted ID; for example "123456789\r\n" is inserted as "123-456-789".
        /// </summary>
        private void PastingHandler(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string clipboardDataSource = (string)e.DataObject.GetData(typeof(string));

                string normalisedDataSource = NormaliseSessionIDInput(clipboardDataSource);

                if (!IsTextAllowed(normalisedDataSource))
                    e.CancelCommand();
                else
                {
                    // Clearing first makes the paste replace the whole box instead of inserting at
                    // the caret, which would otherwise mix old and new digits.
                    SessionIDTxtBox.Clear();

                    DataObject dataObject = new DataObject();
                    // Only the formatted text is offered, so a paste of more than 10 digits is cut
                    // to its first 10.
                    dataObject.SetData(DataFormats.Text, FormatSessionid(normalisedDataSource));

                    e.DataObject = dataObject;
                }
            }
            else
                e.CancelCommand();

        }

        /// <summary>
        /// Drops dashes, keeps at most the first 10 characters and inserts a dash before positions
        /// 3 and 6. For example "123456789" becomes "123-456-789" and "1234567890" becomes
        /// "123-456-7890", so a 10-digit ID has a last group of four.
        /// </summary>
        private string FormatSessionid(string session_id)
        {
            var sb = new StringBuilder();
            string input_str = session_id.Replace("-", "");

            for (int i = 0; i < input_str.Length && i < 10; i++)
            {
                // Position 9 is a multiple of 3 but is excluded, so the tenth digit joins the
                // third group instead of starting a fourth.
                if (i != 0 && (i % 3) == 0 && i != 9)
                {
                    sb.Append("-");
                }

                sb.Append(input_str[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reformats the whole box after every key release, so typed digits are regrouped at once;
        /// setting Text moves the caret, which is why it is placed again below.
        /// </summary>
        private void SessionIDTxtBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            string formattedString = FormatSessionid(SessionIDTxtBox.Text);

            SessionIDTxtBox.Text = formattedString;

            // Arrow, Ctrl and Shift keys keep the caret where the user put it, so they can still
            // move and select; any other key sends the caret to the end.
            if (!(e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl || e.Key == Key.LeftShift || e.Key == Key.RightShift))
            {
                SessionIDTxtBox.CaretIndex = formattedString.Length;
            }
        }

        /// <summary>
        /// Backspace is not marked handled, so after this runs the text box still deletes the
        /// character before the caret. When the caret sits at 5 or 9 (one digit past a dash), that
        /// digit is removed here and the caret steps back, so the box's own delete then removes the
        /// dash. For example "123-456-789" with the caret at 5 becomes "123-56-789", then
        /// "12356-789", and key-up regroups it to "123-567-89".
        /// </summary>
        private void SessionIDTxtBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back && SessionIDTxtBox.CaretIndex > 1)
            {
                int current_caret_index = SessionIDTxtBox.CaretIndex;

                StringBuilder sb = new StringBuilder(SessionIDTxtBox.Text);

                // At any other caret position the text is reassigned unchanged and only the caret
                // is restored.
                if (current_caret_index == 5 || current_caret_index == 9)
                {
                    sb.Remove(--current_caret_index, 1);
                }

                SessionIDTxtBox.Text = sb.ToString();

                SessionIDTxtBox.CaretIndex = current_caret_index;
            }
        }

        /// <summary>
        /// Shared by both text boxes and told apart by control name. It removes the placeholder
        /// only when the box still holds exactly the placeholder resource text, hides that field's
        /// warning and applies the focused colours.
        /// </summary>
        private void HandleTextBoxGotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textbox = sender as TextBox;

            if (textbox.Name == "SessionIDTxtBox")
            {
                if ((SessionIDTxtBox.Text.ToString()).CompareTo(Properties.Resources.STR_ENTER_SESSIONID) == 0)
                {
                    textbox.Clear();
                }

                SessionidWarning.Visibility = System.Windows.Visibility.Hidden;
            }

            if (textbox.Name == "CXNameTxtBox")
            {
                if ((CXNameTxtBox.Text.ToString()).CompareTo(Properties.Resources.STR_ENTER_YOUR_NAME) == 0)
                {

                    textbox.Clear();
                }

                CxNameWarning.Visibility = System.Windows.Visibility.Hidden;
            }

            textbox.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            textbox.BorderBrush = System.Windows.Media.Brushes.LightSkyBlue;
        }

        /// <summary>
        /// An empty box gets its gray placeholder back. That placeholder text is then rejected by
        /// the join checks, which compare against the same resource strings.
        /// </summary>
        private void HandleTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textbox = sender as TextBox;

            textbox.BorderBrush = System.Windows.Media.Brushes.LightGray;

            //if zero chars
            if (textbox.Text.Length == 0)
            {
                textbox.Foreground = System.Windows.Media.Brushes.LightGray;

                if (textbox.Name == "SessionIDTxtBox")
                {
                    textbox.Text = Properties.Resources.STR_ENTER_SESSIONID;
                }

                if (textbox.Name == "CXNameTxtBox")
                {
                    textbox.Text = Properties.Resources.STR_ENTER_YOUR_NAME;
                }
            }
        }

        /// <summary>
        /// Enter runs the same path as the join button; KeyEventArgs is a RoutedEventArgs, so it
        /// can be passed straight through.
        /// </summary>
        private void OnKeyDownHandler(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                HandleJoinSessionBtnClick(sender, e);
            }
        }

        /// <summary>
        /// Builds the report page address from App.dc, widened by GetFullConstructedDCName. For
        /// example "au" gives the standard prefix plus "com.au/report-abuse", while "ca" uses a
        /// separate fixed host prefix instead of Globals.JOIN_URL_PREFIX.
        /// </summary>
        private void Hyperlink_ReportAbuseNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                string constructed_dc_name = GetFullConstructedDCName(App.dc);
                string uri_to_navigate = ((constructed_dc_name == "ca")
                    ? "https://join.zohocloud." : Globals.JOIN_URL_PREFIX) + constructed_dc_name + "/report-abuse";

                App.log.Trace(string.Format("User clicked report abuse :{0}", uri_to_navigate), "Hyperlink_ReportAbuseNavigate");
                System.Diagnostics.Process.Start(uri_to_navigate);
            }
            catch (Exception ex)
            {
                App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"), "Hyperlink_ReportAbuseNavigate");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
        }


        /// <summary>
        /// Only one About window is reused while it stays loaded: a hidden one is shown again and
        /// brought forward. After it closes, IsLoaded is false and a new instance is created and
        /// set up.
        /// </summary>
        private void HandleAboutMenuOption(object sender, RoutedEventArgs e)
        {
            try
            {
                App.log.Trace("Cx accessed About menu", "HandleAboutMenuOption");

                if (about_window_instance != null && about_window_instance.IsLoaded)
                {
                    if (!about_window_instance.IsVisible)
                    {
                        about_window_instance.Show();
                    }

                    about_window_instance.Activate();
                    // Topmost is set and left on, so the window stays above others from then on.
                    about_window_instance.Topmost = true;
                    about_window_instance.Focus();
                    return;
                }
                else
                {
                    about_window_instance = new AboutWindow(this);
                }

                if (about_window_instance != null)
                {
                    about_window_instance.Title = "About - " + App.APP_TITLE_SUB_STR;

                    // The same icon file is loaded twice: once as the window icon from the
                    // application resource stream, and once as the image shown inside the window.
                    about_window_instance.Icon = BitmapFrame.Create(Application.GetResourceStream(new Uri("..\\Icons\\AssistLogo_white_border_32.ico", UriKind.RelativeOrAbsolute)).Stream);
                    about_window_instance.Img_Aboutwndw.Source = new BitmapImage(new Uri("..\\Icons\\AssistLogo_white_border_32.ico", UriKind.RelativeOrAbsolute));

                    about_window_instance.Show();
                }
            }
            catch (Exception ex)
            {
                App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"), "HandleAboutMenuOption");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
        }

        /// <summary>
        /// Opens a fixed help address in the system's default handler; a failure is only logged and
        /// recorded.
        /// </summary>
        private void HandleLearnmoreOption(object sender, RoutedEventArgs e)
        {
            try
            {
                string url_to_navigate = "https://www.evdeza.com/assist/help/overview.html";

                App.log.Trace(string.Format("User clicked Learn more option:{0}", url_to_navigate), "HandleLearnmoreOption");
                System.Diagnostics.Process.Start(url_to_navigate);
            }
            catch (Exception ex)
            {
                App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"), "HandleLearnmoreOption");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
        }

        /// <summary>
        /// A session ID is accepted when it has at least 9 digits once dashes are removed; since
        /// formatting caps it at 10, that means 9 or 10 digits. For example "123-456-78" has 8 and
        /// shows the warning. Any name text other than the placeholder is accepted, including
        /// spaces only.
        /// </summary>
        private void HandleJoinSessionBtnClick(object sender, RoutedEventArgs e)
        {
            string current_sessionid = "";
            string customer_name = "";

            // Both fields are checked before anything returns, so both warnings can show at once.
            // Placeholder text counts as empty. The dashes the box inserts are not counted.
            if ((SessionIDTxtBox.Text.ToString()).Replace("-", "").Length >= 9 && (SessionIDTxtBox.Text.ToString()).CompareTo(Properties.Resources.STR_ENTER_SESSIONID) != 0)
            {
                current_sessionid = SessionIDTxtBox.Text.ToString();
            }
            else
            {
                //case2: sessionid is < 9 digits || does not have a proper sessionid

                this.SessionidWarning.Visibility = System.Windows.Visibility.Visible;
            }

            if ((CXNameTxtBox.Text.ToString()).Length > 0 && (CXNameTxtBox.Text.ToString()).CompareTo(Properties.Resources.STR_ENTER_YOUR_NAME) != 0)
            {
                customer_name = CXNameTxtBox.Text.ToString();
            }       
            else
            {
                this.CxNameWarning.Visibility = System.Windows.Visibility.Visible;
            }

            // Enter still reaches the text boxes under the overlay, so no second join starts while
            // one is running.
            if (!string.IsNullOrEmpty(current_sessionid) && !string.IsNullOrEmpty(customer_name) && connect_launch_bgworker?.IsBusy != true)
            {
                // The overlay shown here is hidden again by the completion handler.
                this.LoadingScreenGrid.Visibility = System.Windows.Visibility.Visible;
                // This must happen before RunWorkerAsync, because DoWork reads the field instead
                // of taking the domain through SessionObject.
                assist_domain_name = GetDCFromSessionID(current_sessionid);

                App.log.Trace(string.Format("SessionID:{0} / Customer Name:{1}", current_sessionid, customer_name), "HandleJoinSessionBtnClick");

                // Each join wires a new worker, so handlers on earlier workers are never reused.
                connect_launch_bgworker = new BackgroundWorker();
                connect_launch_bgworker.DoWork += new DoWorkEventHandler(BgWorker_DoWork);
                connect_launch_bgworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgWorker_RunWorkerCompleted);

                SessionObject srObj = new SessionObject()
                {
                    Session_id = current_sessionid,
                    Cx_name = customer_name
                };

                // The struct is boxed here and unboxed in BgWorker_DoWork.
                connect_launch_bgworker.RunWorkerAsync(srObj);
            }
        }

        private void OnConnectApp_Exited(object sender, EventArgs e)
        {
            // Exited is raised on a worker thread, so the inputs are cleared on the UI thread.
            Dispatcher.Invoke(() => { ResetTextboxInputs(); });
        }

        /// <summary>
        /// Quotes one argument so that standard Windows command-line parsing reads it back
        /// unchanged. Backslashes in front of a quote are doubled and the quote is escaped, and
        /// trailing backslashes are doubled because the closing quote follows them. For example a"b
        /// becomes "a\"b" and x\ becomes "x\\".
        /// </summary>
        private static string QuoteCommandlineArgument(string arg)
        {
            string escaped = Regex.Replace(arg, @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Returns text that starts with a space, for example ` -k 123456789 -join_src
        /// CustomerPlugin -dc com -email "my name"`. The ID and domain are inserted unquoted, and a
        /// registry token is appended when one exists. On an exception, whatever had been built so
        /// far is returned.
        /// </summary>
        private string GetCommandlineforConnectApp(string session_id, string cxname, string dc)
        {
            string cmd_line_fmt_str = "";

            try
            {
                if (string.IsNullOrEmpty(cxname))
                {
                    // With no name, the -email switch is left out entirely rather than passed
                    // empty.
                    cmd_line_fmt_str = string.Format(" -k {0} -join_src CustomerPlugin -dc {1}",
                                                                session_id, dc);
                }
                else
                {
                    cmd_line_fmt_str = string.Format(" -k {0} -join_src CustomerPlugin -dc {1} -email {2}",
                                                                session_id, dc, QuoteCommandlineArgument(cxname));
                }

                // The token is appended as is, without quoting, after the other switches.
                string cxp_token = App.GetInfoFromRegistryBasedOnInstallerType("cxp_token");

                if (!string.IsNullOrEmpty(cxp_token))
                {
                    cmd_line_fmt_str += " -cxp_token " + cxp_token;
                }
            }
            catch (Exception ex)
            {
                App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"), "GetCommandlineforConnectApp");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }

            return cmd_line_fmt_str;
        }

        /// <summary>
        /// Runs on the worker thread. It looks for the executable in the working directory, then
        /// under App.localappdata_path, and otherwise downloads it. It starts the program only if
        /// the file exists and passes the signature subject check, and returns true only when
        /// Process.Start reports a start.
        /// </summary>
        private bool LaunchConnectExe(string sessionID, string cxName)
        {
            bool is_connect_exe_found = false;

            try
            {
                string connect_exe_path = "";

                // For a "com" session on a web server whose name contains one of the four listed
                // substrings, the domain is taken from App.dc instead; the field keeps that value
                // until the next join resets it.
                if (assist_domain_name == "com")
                {
                    if ((App.webserver_name.Contains("assistlab") || App.webserver_name.Contains("stageassist") || (App.webserver_name.Contains("preassist") || App.webserver_name.Contains("localzoho"))))
                    {
                        assist_domain_name = App.dc;
                    }
                }

                // The working directory is checked first, so a copy there takes precedence over
                // the per-user copy.
                if (File.Exists(Path.Combine(App.working_directory, Globals.CONNECT_EXE_NAME)))
                {
                    connect_exe_path = Path.Combine(App.working_directory, Globals.CONNECT_EXE_NAME);
                    is_connect_exe_found = true;
                }
                else if (File.Exists(App.localappdata_path + @"EvdezaMeeting\CustomerPlugin\" + Globals.CONNECT_EXE_NAME))
                {
                    // The path is built by plain concatenation, so App.localappdata_path must
                    // already end with a separator.
                    connect_exe_path = App.localappdata_path + @"EvdezaMeeting\CustomerPlugin\" + Globals.CONNECT_EXE_NAME;
                    is_connect_exe_found = true;
                }
                else
                {
                    App.log.Info("Connect.exe not found in the well-known locations. So proceeding with download & start approach...", "LaunchConnectExe");

                    // Success is judged only by whether the returned path exists afterward.
                    connect_exe_path = UpdateHandler.DownloadConnect();

                    if (File.Exists(connect_exe_path))
                    {
                        App.log.Info(string.Format("Connect.exe download succeeded path:{0}", connect_exe_path), "LaunchConnectExe");
                        is_connect_exe_found = true;
                    }
                }

                // Because of short-circuiting, the signature check runs only on a file that was
                // actually found.
                if (is_connect_exe_found && SignatureUtils.CheckSubjectNameOfSignature(connect_exe_path, App.log))
                {
                    Process pro = new Process();
                    pro.StartInfo.UseShellExecute = false;
                    pro.StartInfo.FileName = connect_exe_path;
                    pro.StartInfo.Arguments = GetCommandlineforConnectApp(sessionID, cxName, assist_domain_name);
                    pro.StartInfo.CreateNoWindow = true;
                    pro.EnableRaisingEvents = true;


                    // The handler is attached before Start, and EnableRaisingEvents is true, so
                    // the inputs are cleared when the program exits.
                    pro.Exited += new System.EventHandler(OnConnectApp_Exited);
                    // The flag is reused to hold whether Process.Start started the program.
                    is_connect_exe_found = pro.Start();
                    // Hides the token value in the log, for example "-cxp_token abc" is logged as
                    // "-cxp_token ****".
                    string logged_arguments = Regex.Replace(pro.StartInfo.Arguments, @"-cxp_token\s+\S+", "-cxp_token ****");
                    App.log.Trace(string.Format("Launching connect - path:{0} - cmd_line:{1} - status:{2}", connect_exe_path, logged_arguments, is_connect_exe_found), "LaunchConnectExe");

                    if (is_connect_exe_found)
                    {
                        //Sleep for sometime so connect process launches 
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                else
                {
                    // This branch is reached when no file was found or the signature check failed;
                    // it records no error code of its own.
                    is_connect_exe_found = false;
                    App.log.Fatal("failed to launch connect", "LaunchConnectExe");
                }
            }
            catch (Exception ex)
            {
                is_connect_exe_found = false;
                App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"), "LaunchConnectExe");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }

            return is_connect_exe_found;
        }

        /// <summary>
        /// Removes dashes and picks the domain from the length and the fourth digit. Nine digits
        /// gives "com"; longer IDs use index 3, where 1 to 9 map in order from "eu" to "ae" and 0
        /// gives "unknown" plus an "Invalid SessionID" error. For example "123-456-7890" has digit
        /// 4 at index 3 and gives "cn". IDs shorter than 9 digits keep "com".
        /// </summary>
        private string GetDCFromSessionID(string session_id)
        {
            string dc_name = dc_list[(int)DC_NAMES.COM];
            session_id = session_id.Replace("-", "");

            try
            {
                //default DC COM
                if (session_id.Length == 9)
                {
                    dc_name = dc_list[(int)DC_NAMES.COM];
                }
                else if (session_id.Length > 9)
                {
                    // A non-digit at index 3 would make this conversion throw; the catch below
                    // logs it and the default "com" is returned.
                    int dccode = Convert.ToInt32(session_id[3].ToString());

                    if (dccode == 1)
                    {
                        dc_name = dc_list[(int)DC_NAMES.EU];
                    }
                    else if (dccode == 2)
                    {
                        dc_name = dc_list[(int)DC_NAMES.IN];
                    }
                    else if (dccode == 3)
                    {
                        dc_name = dc_list[(int)DC_NAMES.AU];
                    }
                    else if (dccode == 4)
                    {
                        dc_name = dc_list[(int)DC_NAMES.CN];
                    }
                    else if (dccode == 5)
                    {
                        dc_name = dc_list[(int)DC_NAMES.JP];
                    }
                    else if (dccode == 6)
                    {
                        dc_name = dc_list[(int)DC_NAMES.CA];
                    }
                    else if (dccode == 7)
                    {
                        dc_name = dc_list[(int)DC_NAMES.UK];
                    }
                    else if (dccode == 8)
                    {
                        dc_name = dc_list[(int)DC_NAMES.SA];
                    }
                    else if (dccode == 9)
                    {
                        dc_name = dc_list[(int)DC_NAMES.AE];
                    }
                    else
                    {
                        // Returning "unknown" makes BgWorker_DoWork skip the launch and report
                        // failure with the message set here.
                        dc_name = dc_list[(int)DC_NAMES.UNKNOWN];
                        App.log.Info(string.Format("UKNOWN DC - Need an update to handle this domain: DC_Num:{0}", dccode), "GetDCFromSessionID");
                        CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, "APP", "Invalid SessionID");
                    }
                }
            }
            catch (Exception ex)
            {
                App.log.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"), "GetDCFromSessionID");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }

            App.log.Info(string.Format("DC name based on sessionid is : {0}", dc_name), "GetDCFromSessionID");
            return dc_name;
        }

        /// <summary>
        /// Only "au" and "cn", in any letter case, get a "com." prefix, keeping their original
        /// case; for example "AU" becomes "com.AU". Any other value is returned unchanged.
        /// </summary>
        public string GetFullConstructedDCName(string dc)
        {
            string constructed_dc = dc;

            if (dc.Equals(dc_list[(int)DC_NAMES.AU], StringComparison.OrdinalIgnoreCase) || dc.Equals(dc_list[(int)DC_NAMES.CN], StringComparison.OrdinalIgnoreCase))
            {
                constructed_dc = "com." + dc;
            }

            return constructed_dc;
        }
    }
}
