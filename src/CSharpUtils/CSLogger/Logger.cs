/*
 * Writes leveled text lines to one log file whose path SetFileName sets, so SetFileName has to run
 * before any level method. SetFileName rebuilds the diagnostics dictionary and resolves the path.
 * It may start the file afresh with a creation line, then appends a banner built from that
 * dictionary. Each level method tags the text with the caller's member name and line number, and
 * WriteFormattedLog puts process id, date, time and level in front. WriteLine then opens, writes
 * and closes the file for each line under a lock, and a failed write only goes to the console.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using System;

namespace CSharpUtils.CSLogger {
    [System.Runtime.InteropServices.ComVisibleAttribute(false)]
    public class Logger : ILogger {

        [Flags]
        private enum LogLevel {
            TRACE,
            INFO,
            DEBUG,
            WARNING,
            ERROR,
            FATAL
        }
        #region

        private const string FILE_EXT = ".log";
        /// <summary>
        /// Date only. In a custom format "/" is the culture's date separator, so day 5 of month 3
        /// shows as 05, separator, 03, separator, four-digit year.
        /// </summary>
        private const string datetimeFormat = "dd/MM/yyyy";
        /// <summary>
        /// An instance lock: it orders writes from threads sharing this Logger, not writes from
        /// separate Logger objects to the same file.
        /// </summary>
        private readonly object fileLock = new object();

        /// <summary>
        /// Null until SetFileName runs, and InitLogHeader reads it, so the header can only be
        /// written after InitGlobalparamsForLog.
        /// </summary>
        private Dictionary<string, string> GlobalDiagnosticsContext;
        /// <summary>
        /// Read by WriteLine on every call. While it is unset, each write fails inside WriteLine's
        /// try and leaves only a console message.
        /// </summary>
        public string log_fle_path { get; set; }

        #endregion

        /// <summary>
        /// Joins with a backslash and adds ".log": Filename "app" with directory "logs" gives
        /// "logs\app.log". The directory is created if absent before anything is written.
        /// </summary>
        public void SetFileName(string Filename, string logFleDirectoryPath, bool append = true) {
            InitGlobalparamsForLog();
            if (string.IsNullOrEmpty(logFleDirectoryPath)) {
                // Only a file name was given, so the log goes to the current directory.
                logFleDirectoryPath = Directory.GetCurrentDirectory();
            }
            log_fle_path = logFleDirectoryPath + "\\" + Filename + FILE_EXT;
            Directory.CreateDirectory(logFleDirectoryPath);
            string file_created_msg = log_fle_path + " is created.";
            // A missing file forces a fresh start, so the creation line is written even when the
            // caller asked to append.
            if (!File.Exists(log_fle_path)) {
                append = false;
            }
            // With append false the StreamWriter opens without append and truncates an existing
            // file. The banner below is then appended after this line.
            if (!append) {
                WriteLine(DateTime.Now.ToString(datetimeFormat) + " " + file_created_msg, append: false);
            }

            // Runs in every case, so each SetFileName call adds one session header, even to an old
            // file.
            InitLogHeader();
        }

        private void InitLogHeader() {
            // The two leading newlines plus the line's own newline leave blank lines between
            // sessions in an appended file.
            WriteLine(
                "\n\n****************************************************************************************************************************", true);
            // InitGlobalparamsForLog adds all five keys, so normally the detail block is printed.
            // Without any one of them only the two rule lines appear.
            if (GlobalDiagnosticsContext.ContainsKey("Application") &&
                GlobalDiagnosticsContext.ContainsKey("Version") &&
                GlobalDiagnosticsContext.ContainsKey("ProcessFullpath") &&
                GlobalDiagnosticsContext.ContainsKey("BuildTimestamp") &&
                GlobalDiagnosticsContext.ContainsKey("OsName")) {
                // Uses DateTime.Today, so only the date is shown. The product name is a fixed
                // literal, not read from the context.
                string msg =
                    $"\t\t\tLogging started from: [{DateTime.Today.ToString(datetimeFormat)}] \n\t\t\tProduct Name: Evdeza Assist \n\t\t\tApplication: {GlobalDiagnosticsContext["Application"]} \n\t\t\tVersion: {GlobalDiagnosticsContext["Version"]} \n\t\t\tProcess path: {GlobalDiagnosticsContext["ProcessFullpath"]} \n\t\t\tBuildTimestamp: {GlobalDiagnosticsContext["BuildTimestamp"]} \n\t\t\tOs Details: {GlobalDiagnosticsContext["OsName"]}";
                WriteLine(msg, true);
            }

            WriteLine(
                "****************************************************************************************************************************\n", true);

        }

        private void InitGlobalparamsForLog() {
            // A new dictionary on each call, so a repeated SetFileName doesn't make the Add calls
            // below fail on duplicate keys. GetExecutingAssembly is the assembly holding Logger,
            // so Application and Version describe this library, not necessarily the host program.
            GlobalDiagnosticsContext = new Dictionary<string, string> {
                {"Application", Assembly.GetExecutingAssembly().GetName().Name},
                {"Version", Assembly.GetExecutingAssembly().GetName().Version.ToString()},

                {
                    "ProcessFullpath",
                    Process.GetCurrentProcess().MainModule.FileName
                }
            };

            var osInfo = System.Environment.OSVersion;
            string osName = String.Format("Version:{0} - Name: {1} ", osInfo.VersionString,
                new Microsoft.VisualBasic.Devices.ComputerInfo().OSFullName);
            GlobalDiagnosticsContext.Add("OsName",
                osName);

            // The file-system creation time of the assembly file on this disk, not a time stored
            // inside the assembly.
            DateTime buildDate = System.IO.File.GetCreationTime(Assembly.GetExecutingAssembly().Location);
            GlobalDiagnosticsContext.Add("BuildTimestamp",
                buildDate.ToString());

        }

        public void Debug(string text, [System.Runtime.CompilerServices.CallerMemberNameAttribute] string methodName = "",
            [System.Runtime.CompilerServices.CallerLineNumberAttribute] int LineNumber = 0) {

            WriteFormattedLog(LogLevel.DEBUG, $"[{methodName}@{LineNumber}] {text}");
        }

        public void Error(string text, [System.Runtime.CompilerServices.CallerMemberNameAttribute] string methodName = "",
            [System.Runtime.CompilerServices.CallerLineNumberAttribute] int LineNumber = 0) {

            WriteFormattedLog(LogLevel.ERROR, $"[{methodName}@{LineNumber}] {text}");
        }

        public void Fatal(string text, [System.Runtime.CompilerServices.CallerMemberNameAttribute] string methodName = "",
            [System.Runtime.CompilerServices.CallerLineNumberAttribute] int LineNumber = 0) {

            WriteFormattedLog(LogLevel.FATAL, $"[{methodName}@{LineNumber}] {text}");
        }

        public void Info(string text, [System.Runtime.CompilerServices.CallerMemberNameAttribute] string methodName = "",
            [System.Runtime.CompilerServices.CallerLineNumberAttribute] int LineNumber = 0) {

            WriteFormattedLog(LogLevel.INFO, $"[{methodName}@{LineNumber}] {text}");
        }

        public void Trace(string text, [System.Runtime.CompilerServices.CallerMemberNameAttribute] string methodName = "",
            [System.Runtime.CompilerServices.CallerLineNumberAttribute] int LineNumber = 0) {
            WriteFormattedLog(LogLevel.TRACE, $"[{methodName}@{LineNumber}] {text}");
        }

        public void Warning(string text, [System.Runtime.CompilerServices.CallerMemberNameAttribute] string methodName = "",
            [System.Runtime.CompilerServices.CallerLineNumberAttribute] int LineNumber = 0) {

            WriteFormattedLog(LogLevel.WARNING, $"[{methodName}@{LineNumber}] {text}");
        }

        /// <summary>
        /// Null or empty text is dropped silently. Opening the file per line keeps no handle open
        /// between calls.
        /// </summary>
        void WriteLine(string text, bool append = true) {
            try {
                if (string.IsNullOrEmpty(text)) {
                    return;
                }
                lock (fileLock) {
                    // Any exception here, including an unset path or a file held by another
                    // process, lands in the catch and is only printed.
                    using (var file = new StreamWriter(log_fle_path, append, Encoding.UTF8)) {
                        file.WriteLine(text);
                    }
                }

            } catch (Exception e) {
                Console.WriteLine("Exception Occurred in LOG : " + e.Message);
            }

        }

        private void WriteFormattedLog(LogLevel level, string text) {

            string prefix;
            string date = DateTime.Now.ToString(datetimeFormat);
            // 24-hour time with four fractional-second digits after a colon, e.g. 14:07:09:0512.
            string time = DateTime.Now.ToString("HH:mm:ss:ffff");
            string p_id = Process.GetCurrentProcess().Id.ToString();

            switch (level) {
                case LogLevel.TRACE:
                    prefix = p_id + " " + date + " " + time + " [TRACE]\t";
                    break;
                case LogLevel.INFO:
                    prefix = p_id + " " + date + " " + time + " [INFO]\t";
                    break;
                case LogLevel.DEBUG:
                    prefix = p_id + " " + date + " " + time + " [DEBUG]\t";
                    break;
                case LogLevel.WARNING:
                    // No tab follows the WARNING tag, unlike the other levels, so its text starts
                    // right after the bracket.
                    prefix = p_id + " " + date + " " + time + " [WARNING]";
                    break;
                case LogLevel.ERROR:
                    prefix = p_id + " " + date + " " + time + " [ERROR]\t";
                    break;
                case LogLevel.FATAL:
                    prefix = p_id + " " + date + " " + time + " [FATAL]\t";
                    break;
                // Reached only for a LogLevel value outside the six names, and that prefix has
                // neither process id nor level tag.
                default:
                    prefix = date + " " + time;
                    break;
            }

            string formatted_text = prefix + text;
            WriteLine(formatted_text);

        }

    }
}
