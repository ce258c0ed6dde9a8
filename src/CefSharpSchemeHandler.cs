using System;
using System.IO;
using System.Linq;
using CefSharp;
using System.Threading.Tasks;
using GameResources;
using log4net;

namespace LogisticalApp
{
    /// <summary>
    /// Registered for the "applocal" scheme in Browser.InitBrowser.
    /// </summary>
    public class CefSharpSchemeHandlerFactory : ISchemeHandlerFactory
    {
        public const string SchemeName = "applocal";

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            // A new handler per request, since each instance holds the stream and MIME type of one
            // response.
            return new CefSharpSchemeHandler();
        }
    }

    class CefSharpSchemeHandler : IResourceHandler
    {
        private const string resourceLocationPath = "GameResources.Resources";

        private string mimeType;
        private MemoryStream stream;

        private static readonly ILog log = LogManager.GetLogger("LogisticalApp");

        bool IResourceHandler.ProcessRequest(IRequest request, ICallback callback)
        {
            // Only the path is used: "/index_logistical.html" becomes the resource
            // "GameResources.Resources.index_logistical.html", with each slash turned into a dot.
            var requestUri = new Uri(request.Url);

            string fileName = requestUri.AbsolutePath;

            log.Info($"Fetching {fileName}");

            // Loading runs on a worker task; returning true makes CEF wait for callback.Continue
            // before asking for headers.
            Task.Run(() =>
            {

                // The callback is disposed when the task ends, including the early return.
                using (callback)
                {
                    var gameResources = new GameResources.GameResources();

                    var assy = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(dll => dll.ManifestModule.Name == "GameResources.dll");

                    var resourceName = resourceLocationPath + fileName.Replace('/', '.');
                    var resourceStream = assy.GetManifestResourceStream(resourceName);

                    if (resourceStream == null)
                    {
                        // Without Continue or Cancel, CEF would wait for this request forever.
                        callback.Cancel();
                        return;
                    }

                    var bytes = new Byte[resourceStream.Length];
                    resourceStream.Read(bytes, 0, Convert.ToInt32(resourceStream.Length));

                    var ext = System.IO.Path.GetExtension(fileName);

                    // Resources are stored transformed and then gzip-compressed, so FileOut must
                    // undo the transform before Decompress; swapping these two steps breaks
                    // decoding.
                    bytes = FileTransform.FileOut(bytes);
                    bytes = Decompress(bytes);

                    stream = new MemoryStream(bytes);

                    mimeType = ResourceHandler.GetMimeType(ext);

                    callback.Continue();
                }
            });

            return true;
        }

        void IResourceHandler.GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl)
        {
            // Length is 0 when no stream was produced.
            responseLength = stream == null ? 0 : stream.Length;
            redirectUrl = null;
            response.StatusCode = (int)System.Net.HttpStatusCode.OK;
            response.StatusText = "OK";
            response.MimeType = mimeType;
        }

        bool IResourceHandler.ReadResponse(Stream dataOut, out int bytesRead, ICallback callback)
        {
            // Dispose the callback as it's an unmanaged resource, we don't need it in this case
            callback.Dispose();

            if (stream == null)
            {
                bytesRead = 0;
                return false;
            }
            var buffer = new byte[dataOut.Length];
            bytesRead = stream.Read(buffer, 0, buffer.Length);

            dataOut.Write(buffer, 0, buffer.Length);

            // Returning false once the stream is exhausted ends the response.
            return bytesRead > 0;
        }

        bool IResourceHandler.CanGetCookie(Cookie cookie)
        {
            return true;
        }

        bool IResourceHandler.CanSetCookie(Cookie cookie)
        {
            return true;
        }

        void IResourceHandler.Cancel()
        {

        }

        void IDisposable.Dispose()
        {

        }

        /// <summary>
        /// Reads 4096 bytes at a time until Read returns 0, collecting the whole decompressed
        /// content in memory.
        /// </summary>
        static byte[] Decompress(byte[] gzip)
        {
            using (System.IO.Compression.GZipStream stream = new System.IO.Compression.GZipStream(new MemoryStream(gzip),
                                                    System.IO.Compression.CompressionMode.Decompress))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    do
                    {
                        count = stream.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    return memory.ToArray();
                }
            }
        }
    }
}
