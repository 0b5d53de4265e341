/*
 * Tests Utils and SignatureUtils helpers in a unique temp folder per test. The constructor resets
 * the shared CErrorHandler to SUCCESS, so each error assertion reflects only the call under test.
 * Names returns the folder's entries sorted, so they can be compared as arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CSharpUtils.CommonUtils;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using Xunit;

namespace CSharpUtils.Tests
{
    public class UtilsTests : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CSharpUtilsTests_" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly CErrorHandler handler = CErrorHandler.GetErrorCodeHandlerInstance();

        public UtilsTests()
        {
            handler.SetErrorType(CErrorHandler.ERRORCODE_TYPE.SUCCESS);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string MakeFile(string name, string content = "x")
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        private string[] Names()
        {
            // Ordinal order puts upper case before lower case, e.g. "UnAttended" before "log".
            return Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void UICultureFollowsTheSystem()
        {
            // A culture other than the installed one is used, so the assertion shows the call
            // actually changed it.
            CultureInfo other = new CultureInfo(CultureInfo.InstalledUICulture.Name == "fr-FR" ? "de-DE" : "fr-FR");
            Thread.CurrentThread.CurrentUICulture = other;
            try
            {
                Utils.SetUICultureBasedOnSystemLocale();
                Assert.Equal(CultureInfo.InstalledUICulture, Thread.CurrentThread.CurrentUICulture);
                Assert.Equal(CultureInfo.InstalledUICulture, CultureInfo.DefaultThreadCurrentUICulture);
            }
            finally
            {
                // Clears the process default so that threads started later do not pick it up.
                CultureInfo.DefaultThreadCurrentUICulture = null;
            }
        }

        [Fact]
        public void DeleteDirectoryFilesKeepsExactExcludedNames()
        {
            MakeFile("log");
            MakeFile("Log");
            MakeFile("Connect.exe");
            Directory.CreateDirectory(Path.Combine(dir, "UnAttended"));
            Directory.CreateDirectory(Path.Combine(dir, "Old"));

            // Only the listed names survive. The file Connect.exe and the folder Old are deleted,
            // and the listed name CustomerPlugin, absent here, changes nothing.
            Utils.DeleteDirectoryFiles(dir, new List<string> { "UnAttended", "log", "CustomerPlugin" });

            Assert.Equal(new[] { "UnAttended", "log" }, Names());
        }

        [Fact]
        public void DeleteDirectoryFilesWithExtensionDeletesOnlyListedExtensions()
        {
            MakeFile("Agent.EXE");
            MakeFile("lib.dll");
            MakeFile("notes.txt");
            MakeFile("app.config.bak");

            // Extensions match regardless of case, so ".EXE" is deleted, and app.config.bak is
            // kept because its extension is .bak.
            Utils.DeleteDirectoryFilesWithExtension(dir, new List<string> { ".exe", ".dll", ".config" });

            Assert.Equal(new[] { "app.config.bak", "notes.txt" }, Names());
        }

        [Fact]
        public void DeleteDirectoryFailsOnSubfolderAndRecordsError()
        {
            MakeFile("a.txt");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));

            // A subfolder makes the delete fail partway: the files go, the subfolder and the
            // folder remain, and WIN_ERROR is recorded.
            Utils.DeleteDirectory(dir);

            Assert.True(Directory.Exists(dir));
            Assert.Equal(new[] { "sub" }, Names());
            Assert.Equal(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, handler.GetErrorType());
        }

        [Fact]
        public void RenameAppforUpdateReplacesOldDestination()
        {
            MakeFile("CustomerPluginApp.exe", "new");
            MakeFile("CustomerPluginAppTemp.exe", "old");

            // The source replaces the existing destination, and a second call fails because the
            // source is gone.
            Assert.True(Utils.RenameAppforUpdate(dir, "CustomerPluginApp.exe", "CustomerPluginAppTemp.exe"));

            Assert.Equal(new[] { "CustomerPluginAppTemp.exe" }, Names());
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "CustomerPluginAppTemp.exe")));
            Assert.False(Utils.RenameAppforUpdate(dir, "CustomerPluginApp.exe", "Other.exe"));
        }

        [Fact]
        public void DeleteServiceWithoutFolderLooksNextToTheProcess()
        {
            Logger logger = new Logger();
            logger.SetFileName("service", dir);

            // With a null folder the executable path is built next to the running process, as the
            // log line checked below shows. No such service exists, so the call returns false.
            Assert.False(Utils.DeleteService("ZAService.exe", null, logger));

            string expected = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "ZAService.exe");
            Assert.Contains("executablePath: " + expected, File.ReadAllText(logger.log_fle_path));
            File.Delete(logger.log_fle_path);
        }

        [Fact]
        public void SignatureCheckRefusesUnsignedFile()
        {
            string path = MakeFile("Connect.exe", "MZ not signed");

            // An unsigned file must fail the check and record WIN_ERROR.
            Assert.False(SignatureUtils.CheckSubjectNameOfSignature(path));
            Assert.Equal(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, handler.GetErrorType());
        }
    }
}
