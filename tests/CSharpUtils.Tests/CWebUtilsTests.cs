/*
 * Runs both CWebUtils calls end to end over HTTPS against a TlsResponder, with one responder per
 * test instance and downloads going into a unique temp folder that Dispose deletes. The
 * constructor installs a process-wide certificate callback and Dispose removes it, so these tests
 * rely on nothing running in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using CSharpUtils.JsonResponses;
using CSharpUtils.WebUtils;
using Xunit;

namespace CSharpUtils.Tests
{
    public class CWebUtilsTests : IDisposable
    {
        private readonly TlsResponder server = new TlsResponder();
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CSharpUtilsTests_" + Guid.NewGuid().ToString("N"))).FullName;

        public CWebUtilsTests()
        {
            // Accepts the responder's own certificate and no other.
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert.GetCertHashString() == TlsResponder.Certificate.GetCertHashString();
        }

        public void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback = null;
            server.Dispose();
            Directory.Delete(dir, true);
        }

        private bool Fetch(string host, string version, out CheckUpdateRootObject update_obj)
        {
            // This is the query the app sends, and version is the only value the responder reads
            // when it decides update.
            Dictionary<string, string> args = new Dictionary<string, string> { { "version", version }, { "source", "customer_plugin" }, { "os", "windows" }, { "format", "zip" } };
            return CWebUtils.FetchCheckUpdateDetailsForCustomerPlugin(host, args, out update_obj);
        }

        private static byte[] MakeZip(string entry_name, string content)
        {
            MemoryStream stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable. ToArray runs only after the archive is
            // disposed and its central directory has been written, so the bytes form a complete
            // zip.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry_name).Open()))
            {
                writer.Write(content);
            }
            return stream.ToArray();
        }

        [Fact]
        public void SelfUpdateExtractsZipOverExistingFileAndRemovesIt()
        {
            server.Files["CustomerpluginApplication.zip"] = MakeZip("CustomerPluginApp.exe", "new build");
            // An older file of the same name shows that extraction overwrites.
            File.WriteAllText(Path.Combine(dir, "CustomerPluginApp.exe"), "old build");

            CheckUpdateRootObject update_obj;
            Assert.True(Fetch(server.Host, "1.0.0.0", out update_obj));
            Assert.True(update_obj.representation.update);
            Assert.True(CWebUtils.ParseAndDownloadComponentFromCheckUpdateRes(update_obj, "CustomerpluginApplication.zip", dir));

            Assert.Equal("new build", File.ReadAllText(Path.Combine(dir, "CustomerPluginApp.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "CustomerpluginApplication.zip")));
        }

        [Fact]
        public void NoUpdateWhenVersionIsCurrent()
        {
            CheckUpdateRootObject update_obj;
            Assert.True(Fetch(server.Host, "2.0.0.0", out update_obj));
            Assert.False(update_obj.representation.update);
        }

        [Fact]
        public void FetchFailsWithoutServerOrValidAnswer()
        {
            CheckUpdateRootObject update_obj;
            Assert.False(Fetch("", "1.0.0.0", out update_obj));
            // The extra path moves the request off the check_update path, so the responder answers
            // 404.
            Assert.False(Fetch(server.Host + "/missing", "1.0.0.0", out update_obj));

            // A 200 with a non-JSON body, and then one with JSON lacking representation, must both
            // give false.
            server.CheckUpdateBody = "<html>maintenance</html>";
            Assert.False(Fetch(server.Host, "1.0.0.0", out update_obj));

            server.CheckUpdateBody = "{\"resource_type\":\"check_update\"}";
            Assert.False(Fetch(server.Host, "1.0.0.0", out update_obj));
        }

        [Fact]
        public void FailingDownloadFallsBackAndKeepsNonZipAsDownloaded()
        {
            // The primary URL names a file the responder lacks, so it answers 404 and the download
            // falls back to Connect.exe.
            server.DownloadName = "gone/Connect.exe";
            server.FallbackName = "Connect.exe";
            server.Files["Connect.exe"] = Encoding.ASCII.GetBytes("MZ connect");

            CheckUpdateRootObject update_obj;
            Assert.True(Fetch(server.Host, "0", out update_obj));
            Assert.True(CWebUtils.ParseAndDownloadComponentFromCheckUpdateRes(update_obj, "Connect.exe", dir));
            Assert.Equal("MZ connect", File.ReadAllText(Path.Combine(dir, "Connect.exe")));

            // With both URLs failing the download returns false, and a new target name keeps the
            // earlier Connect.exe from counting as a result.
            server.FallbackName = "gone/Connect.exe";
            Assert.True(Fetch(server.Host, "0", out update_obj));
            Assert.False(CWebUtils.ParseAndDownloadComponentFromCheckUpdateRes(update_obj, "Connect2.exe", dir));
        }
    }
}
