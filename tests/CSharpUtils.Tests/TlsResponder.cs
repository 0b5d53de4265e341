/*
 * Serves HTTPS on a loopback port chosen by the OS, one connection at a time, on a background
 * thread the constructor starts. Each connection gets a TLS 1.2 handshake with the test
 * certificate, its request line is read and its headers skipped, and one response with
 * Content-Length and Connection: close is written. The public fields are read on every request, so
 * tests can change answers between calls. Dispose stops the listener, which makes AcceptTcpClient
 * throw and ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace CSharpUtils.Tests
{
    /// <summary>
    /// A small HTTPS server on 127.0.0.1 for the tests: it answers check_update from the query and
    /// serves the files it holds under /files/, 404 for anything else.
    /// </summary>
    public sealed class TlsResponder : IDisposable
    {
        /// <summary>
        /// The certificate is loaded once from test.pfx beside the test assembly and shared by the
        /// server and by the tests' validation callbacks.
        /// </summary>
        public static readonly X509Certificate2 Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.pfx"), "");

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Versions asked below this one get update true.
        /// </summary>
        public Version HeldVersion = new Version(2, 0, 0, 0);
        public string DownloadName = "CustomerpluginApplication.zip";
        public string FallbackName = "CustomerpluginApplication.zip";
        /// <summary>When set, check_update answers this body as it is.</summary>
        public string CheckUpdateBody;

        public TlsResponder()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Host
        {
            get { return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // The using closes each connection after its single response.
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        try
                        {
                            Respond(client);
                        }
                        catch (IOException)
                        {
                            // The client gave up on this connection; the next one is served.
                        }
                    }
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Respond(TcpClient client)
        {
            using (SslStream ssl = new SslStream(client.GetStream()))
            {
                // No client certificate is requested, only TLS 1.2 is offered, and revocation is
                // not checked.
                ssl.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                StreamReader reader = new StreamReader(ssl, Encoding.ASCII);
                // From "GET /files/a HTTP/1.1" the target is "/files/a". The request body is never
                // read, so the method and body do not change the answer.
                string target = reader.ReadLine().Split(' ')[1];
                while (reader.ReadLine().Length > 0) { }
                int status = 200;
                byte[] body = Answer(target, ref status);
                // The reason phrase is a fixed placeholder, since clients read only the number.
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " X\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                ssl.Write(head, 0, head.Length);
                ssl.Write(body, 0, body.Length);
            }
        }

        /// <summary>Connect is asked for with version "0", which Version cannot parse.</summary>
        private static Version Asked(string version)
        {
            Version parsed;
            // A string TryParse rejects becomes 0.0, which compares below HeldVersion.
            return Version.TryParse(version, out parsed) ? parsed : new Version(0, 0);
        }

        private byte[] Answer(string target, ref int status)
        {
            string[] parts = target.Split('?');
            if (parts[0] == "/api/v1/customer_plugin/check_update")
            {
                Dictionary<string, string> query = new Dictionary<string, string>();
                foreach (string pair in parts[1].Split('&'))
                    query[pair.Split('=')[0]] = pair.Split('=')[1];
                string files = "https://" + Host + "/files/";
                // Braces are doubled for string.Format. update is written as a JSON literal true
                // or false, and both URLs point back at /files/ on this server.
                string json = CheckUpdateBody ?? string.Format(
                    "{{\"resource_type\":\"check_update\",\"representation\":{{\"version\":\"{0}\",\"update\":{1},\"download_url\":\"{2}\",\"fallback_url\":\"{3}\"}}}}",
                    HeldVersion, (Asked(query["version"]) < HeldVersion).ToString().ToLower(), files + DownloadName, files + FallbackName);
                return Encoding.UTF8.GetBytes(json);
            }
            byte[] file;
            // Substring(7) drops the seven characters of "/files/", so "/files/a" looks up "a".
            if (parts[0].StartsWith("/files/") && Files.TryGetValue(parts[0].Substring(7), out file))
                return file;
            status = 404;
            return Encoding.ASCII.GetBytes("not found");
        }
    }
}
