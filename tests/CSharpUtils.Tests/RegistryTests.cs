/*
 * Tests CRegUtils on HKEY_CURRENT_USER under one test key that Dispose removes, passing false so
 * that a test which never created the key does not fail. The assembly-level CollectionBehavior
 * attribute here turns off parallel runs for every test class in the assembly. That also keeps the
 * shared CErrorHandler, the ServicePointManager settings and the working directory used by the
 * other test files from being changed concurrently.
 */
using System;
using CSharpUtils.ErrorHandler;
using CSharpUtils.RegUtils;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSharpUtils.Tests
{
    public class RegistryTests : IDisposable
    {
        private const string root = @"Software\CSharpUtilsTests";

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(root, false);
        }

        [Fact]
        public void CreatesReadsAndDeletesFolderAndValues()
        {
            string path = root + @"\App";
            // The child argument may hold nested names, and both CSharpUtilsTests and App are
            // expected under Software.
            Assert.True(CRegUtils.RegCreateFolder(HKMODE.HKCU, "Software", @"CSharpUtilsTests\App"));
            Assert.True(CRegUtils.RegCreateKey(HKMODE.HKCU, path, "dc", "eu"));
            Assert.True(CRegUtils.RegCreateDwordKey(HKMODE.HKCU, path, "count", -1));

            Assert.True(CRegUtils.RegCheckPathExists(HKMODE.HKCU, path));
            Assert.True(CRegUtils.RegCheckKeyExists(HKMODE.HKCU, path, "dc"));
            Assert.Equal("eu", CRegUtils.RegReadKey(HKMODE.HKCU, path, "dc"));
            // A DWORD of -1 is expected back as the string "-1".
            Assert.Equal("-1", CRegUtils.RegReadKey(HKMODE.HKCU, path, "count", Environment.Is64BitOperatingSystem));

            Assert.True(CRegUtils.RegDelKey(HKMODE.HKCU, path, "dc"));
            Assert.False(CRegUtils.RegCheckKeyExists(HKMODE.HKCU, path, "dc"));
            // Deleting the root removes App with it.
            Assert.True(CRegUtils.RegDelSubKeyTree(HKMODE.HKCU, root));
            Assert.False(CRegUtils.RegCheckPathExists(HKMODE.HKCU, root));
        }

        [Fact]
        public void MissingPathGivesFalseOrEmptyAndCreatesNothing()
        {
            string path = root + @"\Missing";
            // Against a missing key every call gives false or an empty string, and the last
            // assertion shows that none of them created the root key.
            Assert.False(CRegUtils.RegCheckPathExists(HKMODE.HKCU, path));
            Assert.False(CRegUtils.RegCheckKeyExists(HKMODE.HKCU, path, "dc"));
            Assert.Equal("", CRegUtils.RegReadKey(HKMODE.HKCU, path, "dc"));
            Assert.Equal("", CRegUtils.RegReadKey(HKMODE.HKCU, path, "dc", true));
            Assert.False(CRegUtils.RegCreateKey(HKMODE.HKCU, path, "dc", "eu"));
            Assert.False(CRegUtils.RegCreateDwordKey(HKMODE.HKCU, path, "count", 1));
            Assert.False(CRegUtils.RegCreateFolder(HKMODE.HKCU, path, "Sub"));
            Assert.False(CRegUtils.RegDelSubKeyTree(HKMODE.HKCU, path));
            Assert.Null(Registry.CurrentUser.OpenSubKey(root));
        }

        [Fact]
        public void DeletingMissingValueRecordsWinError()
        {
            Registry.CurrentUser.CreateSubKey(root).Dispose();
            CErrorHandler handler = CErrorHandler.GetErrorCodeHandlerInstance();
            // Resetting to SUCCESS first means a WIN_ERROR afterwards can only come from the
            // delete below.
            handler.SetErrorType(CErrorHandler.ERRORCODE_TYPE.SUCCESS);

            Assert.False(CRegUtils.RegDelKey(HKMODE.HKCU, root, "absent"));
            Assert.Equal(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, handler.GetErrorType());
        }
    }
}
