// Stand-in for CefSharp: Chromium is a renderer that is not served here and does not run under
// Mono. This holds only the members that the program calls; see ChromiumWebBrowser.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CefSharp
{
    public static class Cef
    {
        internal static readonly Dictionary<string, ISchemeHandlerFactory> Schemes =
            new Dictionary<string, ISchemeHandlerFactory>(StringComparer.OrdinalIgnoreCase);
        internal static bool IsInitialized;

        public static bool Initialize(CefSettings settings)
        {
            foreach (var scheme in settings.Schemes)
            {
                Schemes[scheme.SchemeName] = scheme.SchemeHandlerFactory;
            }
            return IsInitialized = true;
        }

        /// <summary>Ends the browsers: they load and run no script after this.</summary>
        public static void Shutdown()
        {
            Schemes.Clear();
            IsInitialized = false;
        }
    }

    public class CefSettings
    {
        internal readonly List<CefCustomScheme> Schemes = new List<CefCustomScheme>();

        public void RegisterScheme(CefCustomScheme scheme)
        {
            Schemes.Add(scheme);
        }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public class BindingOptions
    {
        public bool CamelCaseJavascriptNames { get; set; }
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public interface IResourceHandler : IDisposable
    {
        bool ProcessRequest(IRequest request, ICallback callback);
        void GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl);
        bool ReadResponse(Stream dataOut, out int bytesRead, ICallback callback);
        bool CanGetCookie(Cookie cookie);
        bool CanSetCookie(Cookie cookie);
        void Cancel();
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IResponse
    {
        int StatusCode { get; set; }
        string StatusText { get; set; }
        string MimeType { get; set; }
    }

    public interface ICallback : IDisposable
    {
        void Continue();
        void Cancel();
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
        void ExecuteJavaScriptAsync(string script);
    }

    public interface IDisplayHandler
    {
    }

    public class Cookie
    {
    }

    public class IsBrowserInitializedChangedEventArgs : EventArgs
    {
        public IsBrowserInitializedChangedEventArgs(bool isBrowserInitialized)
        {
            IsBrowserInitialized = isBrowserInitialized;
        }

        public bool IsBrowserInitialized { get; }
    }

    public static class ResourceHandler
    {
        /// <summary>The MIME type of a file extension such as ".html", from the framework's table.</summary>
        public static string GetMimeType(string extension)
        {
            return System.Web.MimeMapping.GetMimeMapping("file" + extension);
        }
    }

    /// <summary>A request as Chromium hands it to a scheme handler.</summary>
    internal class Request : IRequest
    {
        public string Url { get; set; }
    }

    internal class Response : IResponse
    {
        public int StatusCode { get; set; }
        public string StatusText { get; set; }
        public string MimeType { get; set; }
    }

    /// <summary>Signalled by Continue, or by Cancel, which fails the request. Dispose alone leaves the request waiting, as in Chromium.</summary>
    internal class Callback : ICallback
    {
        private readonly ManualResetEventSlim done = new ManualResetEventSlim();
        private bool continued;

        public void Continue()
        {
            continued = true;
            done.Set();
        }

        public void Cancel()
        {
            done.Set();
        }

        public void Dispose()
        {
        }

        /// <summary>Waits for the handler and tells whether it continued.</summary>
        public bool Wait()
        {
            done.Wait();
            return continued;
        }
    }
}
