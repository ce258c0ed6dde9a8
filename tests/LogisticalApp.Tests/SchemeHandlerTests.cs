using System.IO;
using System.Text;
using System.Threading;
using CefSharp;
using Xunit;

namespace LogisticalApp.Tests
{
    /// <summary>The "applocal" scheme's handler, driven the way Chromium drives it.</summary>
    public class SchemeHandlerTests
    {
        private class Request : IRequest
        {
            public string Url { get; set; }
        }

        private class Response : IResponse
        {
            public int StatusCode { get; set; }
            public string StatusText { get; set; }
            public string MimeType { get; set; }
        }

        private class Callback : ICallback
        {
            /// <summary>
            /// Done is set by Continue or Cancel; Continued tells which one came.
            /// </summary>
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public bool Continued;

            public void Continue()
            {
                Continued = true;
                Done.Set();
            }

            public void Cancel()
            {
                Done.Set();
            }

            public void Dispose()
            {
            }
        }

        private static (bool continued, Response response, long length, string body) Fetch(string url)
        {
            var request = new Request { Url = url };
            // No browser or frame is given; the handler must need only the scheme name and the
            // request.
            var handler = new CefSharpSchemeHandlerFactory().Create(null, null, CefSharpSchemeHandlerFactory.SchemeName, request);
            var callback = new Callback();
            // ProcessRequest answers true even for a missing path; the outcome comes through the
            // callback.
            Assert.True(handler.ProcessRequest(request, callback));
            // The handler may finish on another thread, so the wait is bounded at ten seconds.
            Assert.True(callback.Done.Wait(10000));

            var response = new Response();
            handler.GetResponseHeaders(response, out var length, out _);
            // A small buffer, so that the page takes several reads.
            var buffer = new byte[50];
            var body = new MemoryStream();
            int read;
            while (handler.ReadResponse(new MemoryStream(buffer), out read, callback))
            {
                body.Write(buffer, 0, read);
            }
            // The read that ends the loop must give zero bytes.
            Assert.Equal(0, read);
            return (callback.Continued, response, length, Encoding.UTF8.GetString(body.ToArray()));
        }

        [Fact]
        public void ServesTheStoredPageDecodedWithItsMimeType()
        {
            var (continued, response, length, body) = Fetch("applocal://embedded/index_logistical.html");

            Assert.True(continued);
            Assert.Equal(200, response.StatusCode);
            Assert.Equal("text/html", response.MimeType);
            Assert.StartsWith("<!DOCTYPE html>", body);
            Assert.Contains("<body", body);
            // The header length counts UTF-8 bytes, not characters.
            Assert.Equal(Encoding.UTF8.GetByteCount(body), length);
        }

        [Fact]
        public void AMissingPathIsCancelled()
        {
            var (continued, _, length, body) = Fetch("applocal://embedded/missing/page.html");

            // A missing path is cancelled, with a zero length and no body.
            Assert.False(continued);
            Assert.Equal(0, length);
            Assert.Empty(body);
        }
    }
}
