/*
 * Tests CHTTPUtils against a plain-HTTP HttpListener on a free loopback port. Each request test
 * starts AnswerOnce before calling the client, because GetContext blocks until a request arrives.
 * It awaits that task afterwards so that a server-side exception fails the test. The TLS test uses
 * TlsResponder and changes process-wide ServicePointManager settings, so it resets them in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CSharpUtils.ErrorHandler;
using CSharpUtils.HTTPUtils;
using Xunit;

namespace CSharpUtils.Tests
{
    public class CHTTPUtilsTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string url;

        public CHTTPUtilsTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Answers one request: 404 for /missing, else 200 with "METHOD path?query|body".
        /// </summary>
        private Task AnswerOnce()
        {
            return Task.Run(() =>
            {
                HttpListenerContext ctx = listener.GetContext();
                // A GET has no body, so its echo ends in a bare "|".
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + "|" + body);
                // The status is set before any output is written, because it goes out with the
                // headers.
                ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            });
        }

        [Fact]
        public async Task GetSendsQueryAndReturnsBody()
        {
            Task server = AnswerOnce();
            int status = 0;

            string res = CHTTPUtils.HttpGetReq(new Uri(url + "api"), new Dictionary<string, string> { { "k", "v" }, { "k2", "a b&c=d#e" } }, ref status);

            await server;
            // The second value is expected to be encoded with space as %20, & as %26, = as %3D and
            // # as %23, so the reserved characters stay inside the value.
            Assert.Equal("GET /api?k=v&k2=a%20b%26c%3Dd%23e|", res);
            Assert.Equal(200, status);
        }

        [Fact]
        public async Task GetOfMissingPageGives404AndHttpError()
        {
            Task server = AnswerOnce();
            int status = 0;

            string res = CHTTPUtils.HttpGetReq(new Uri(url + "missing"), null, ref status);

            await server;
            // On 404 the client is expected to return an empty string, report the status, and
            // record HTTP_ERROR with code 404 in the shared CErrorHandler.
            Assert.Equal("", res);
            Assert.Equal(404, status);
            Assert.Equal(CErrorHandler.ERRORCODE_TYPE.HTTP_ERROR, CErrorHandler.GetErrorCodeHandlerInstance().GetErrorType());
            Assert.Equal(404, CErrorHandler.GetErrorCodeHandlerInstance().GetErrorCode());
        }

        [Fact]
        public async Task PostSendsBody()
        {
            Task server = AnswerOnce();
            int status = 0;

            string res = CHTTPUtils.HttpPostReq(new Uri(url + "action"), "{\"a\":1}", ref status);

            await server;
            Assert.Equal("POST /action|{\"a\":1}", res);
            Assert.Equal(200, status);
        }

        [Fact]
        public void PostUsesTls12WhenTheProcessDefaultIsOlder()
        {
            // TLS 1.0 becomes the process default while TlsResponder accepts only TLS 1.2, so the
            // request can succeed only if HttpPostReq turns on TLS 1.2 itself. The callback
            // accepts just the responder's certificate, compared by hash.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert.GetCertHashString() == TlsResponder.Certificate.GetCertHashString();
            try
            {
                using (TlsResponder tls_server = new TlsResponder())
                {
                    tls_server.Files["a"] = Encoding.ASCII.GetBytes("ok");
                    int status = 0;

                    Assert.Equal("ok", CHTTPUtils.HttpPostReq(new Uri("https://" + tls_server.Host + "/files/a"), "", ref status));
                    Assert.Equal(200, status);
                }
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
                // Leaves the process at TLS 1.2 with no callback, so later tests do not inherit
                // this test's settings.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
        }

        [Fact]
        public void StatusCodeOfMessageWithoutParenthesesIs400()
        {
            // The code is taken from the number in parentheses in the message, and without one the
            // expected value is 400.
            Assert.Equal(400, CHTTPUtils.GetStatusCodeFromWebExceptionMSg("Unable to connect to the remote server"));
            Assert.Equal(503, CHTTPUtils.GetStatusCodeFromWebExceptionMSg("The remote server returned an error: (503) Server Unavailable."));
        }
    }
}
