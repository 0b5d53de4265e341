/*
 * Checks the log file Logger creates and the line format of each level. Each test uses a fresh
 * logger whose file "test" goes into a unique temp folder. That folder is not made here, so
 * SetFileName is relied on to create it.
 */
using System;
using System.IO;
using CSharpUtils.CSLogger;
using Xunit;

namespace CSharpUtils.Tests
{
    public class LoggerTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "CSharpUtilsTests_" + Guid.NewGuid().ToString("N"));
        private readonly Logger logger = new Logger();

        public LoggerTests()
        {
            logger.SetFileName("test", dir);
        }

        public void Dispose()
        {
            File.Delete(logger.log_fle_path);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SetFileNameCreatesFileWithHeader()
        {
            string text = File.ReadAllText(logger.log_fle_path);
            Assert.Contains(logger.log_fle_path + " is created.", text);
            Assert.Contains("Product Name: Evdeza Assist", text);
        }

        [Fact]
        public void EachLevelWritesItsPrefixAndCaller()
        {
            logger.Trace("t", "M", 1);
            logger.Debug("d", "M", 2);
            logger.Info("i", "M", 3);
            logger.Warning("w", "M", 4);
            logger.Error("e", "M", 5);
            logger.Fatal("f", "M", 6);

            string text = File.ReadAllText(logger.log_fle_path);
            // The expected layout is the level in brackets, a tab, then [method@number] and the
            // message. WARNING is followed directly by the bracket, with no tab.
            Assert.Contains("[TRACE]\t[M@1] t", text);
            Assert.Contains("[DEBUG]\t[M@2] d", text);
            Assert.Contains("[INFO]\t[M@3] i", text);
            Assert.Contains("[WARNING][M@4] w", text);
            Assert.Contains("[ERROR]\t[M@5] e", text);
            Assert.Contains("[FATAL]\t[M@6] f", text);
        }

        [Fact]
        public void SetFileNameWithOnlyANameLogsInTheCurrentDirectory()
        {
            string cwd = Directory.GetCurrentDirectory();
            ILogger named_only = new Logger();
            Directory.SetCurrentDirectory(dir);
            try
            {
                named_only.SetFileName("named");
                // With no folder, the file is the name plus .log in the current directory, joined
                // with a backslash.
                Assert.Equal(dir + "\\named.log", named_only.log_fle_path);
                Assert.Contains("Product Name: Evdeza Assist", File.ReadAllText(named_only.log_fle_path));
            }
            finally
            {
                // The working directory is put back before cleanup, so later tests do not resolve
                // relative paths inside the temp folder that Dispose deletes.
                Directory.SetCurrentDirectory(cwd);
                File.Delete(named_only.log_fle_path);
            }
        }
    }
}
