/*
 * Runs GeneralFunctions2's HTTP calls against an HttpListener that this class starts on a free
 * loopback port, and checks both what the calls return and what the server received. The
 * constructor starts the listener and a background Serve loop. Serve records every request with
 * its body in _received, which the tests read after each call. xUnit builds a new instance for
 * each test, so each test gets its own port and an empty _received, and Dispose closes that
 * listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using solvetra.WelteTix;
using Xunit;

namespace SolveTra.Tests
{
    // The portals' requests against a small server on 127.0.0.1
    public class GeneralFunctions2Tests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _baseUrl;
        /// <summary>
        /// Serve fills this on a pool thread in arrival order, so index 0 is the first request a
        /// test's call made. The lock in Serve guards the list while it grows.
        /// </summary>
        private readonly List<(HttpListenerRequest request, string body)> _received = new List<(HttpListenerRequest, string)>();

        public GeneralFunctions2Tests()
        {
            // Binding a TcpListener to port 0 lets the OS pick a free port. It is stopped at once
            // so the HttpListener can take that port under the prefix built from it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            _baseUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        // /redirect -> 302 to /final; /fail -> 500; anything else -> 200 with "odpowiedź"
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    // The body is read to the end before any response is written, so the tests can
                    // check the exact payload the client sent.
                    lock (_received) _received.Add((context.Request, reader.ReadToEnd()));
                }
                var response = context.Response;
                if (context.Request.Url.AbsolutePath == "/redirect")
                {
                    // Redirect answers with a 302 whose Location is /final; the redirect test
                    // depends on the client following it.
                    response.Redirect(_baseUrl + "final");
                }
                else if (context.Request.Url.AbsolutePath == "/fail")
                {
                    response.StatusCode = 500;
                }
                else
                {
                    var body = System.Text.Encoding.UTF8.GetBytes("odpowiedź");
                    response.OutputStream.Write(body, 0, body.Length);
                }
                response.Close();
            }
        }

        private static async Task<WebView2> Browser()
        {
            // Keeps the new control from installing a WindowsFormsSynchronizationContext on the
            // test thread. With that context, continuations after the awaits would be posted to a
            // message loop that nothing runs here.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            var webView2 = new WebView2();
            await webView2.EnsureCoreWebView2Async();
            return webView2;
        }

        [Fact]
        public async Task SendFormDataPostsTheFormAndReportsWhereItEnded()
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent("uploader-7"), "uploaderId");
            var headers = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("X-Session-Verify", "sesja-1") };

            // The POST goes to /redirect, and HttpClientHandler follows the 302 by default. So the
            // reported status, body and requestUri come from /final, while _received[0] still
            // holds the original POST.
            var response = await new GeneralFunctions2().sendFormData(_baseUrl + "redirect", new HttpClientHandler(), headers, form);

            Assert.True(response.isSuccess);
            Assert.Equal(200, response.status);
            Assert.Equal("odpowiedź", response.stringContent);
            Assert.Equal(_baseUrl + "final", response.requestUri);
            var (first, body) = _received[0];
            Assert.Equal("POST", first.HttpMethod);
            Assert.Equal("sesja-1", first.Headers["X-Session-Verify"]);
            Assert.Contains("uploader-7", body);
        }

        [Fact]
        public async Task ReadRequestSendsHeadersAndJsonAndGivesNullWhenTheServerFails()
        {
            var functions = new GeneralFunctions2();
            using (var webView2 = await Browser())
            {
                // The header is given as one "name: value" string, and the server must see it
                // split into NF_WID with the value 42.
                var body = await functions.readRequest(_baseUrl + "form-data", "application/json", "POST", "{\"a\":1}", webView2, new[] { "NF_WID: 42" });

                Assert.Equal("odpowiedź", body);
                var (request, sent) = _received[0];
                Assert.Equal("application/json", request.Headers["Accept"]);
                Assert.Equal("42", request.Headers["NF_WID"]);
                Assert.StartsWith("application/json", request.ContentType);
                Assert.Equal("{\"a\":1}", sent);

                // /fail answers 500 with an empty body, and for that readRequest gives null
                // instead of a string.
                Assert.Null(await functions.readRequest(_baseUrl + "fail", "application/json", "GET", null, webView2));
            }
        }

        [Fact]
        public async Task HttpUploadFileSendsTheFileUnderItsFieldName()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "zawartość-pliku");

            Assert.True(await new GeneralFunctions2().HttpUploadFile(_baseUrl + "upload", file, "upfile", "application/octet-stream"));

            var (request, body) = _received[0];
            Assert.StartsWith("multipart/form-data", request.ContentType);
            // The pattern accepts the field name with or without quotes in the part's headers.
            Assert.Matches("name=\"?upfile\"?", body);
            Assert.Contains("zawartość-pliku", body);
            File.Delete(file);
        }
    }
}
