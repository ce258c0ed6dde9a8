using CefSharp;
using CefSharp.WinForms;
using System.Windows.Forms;

namespace LogisticalApp
{
    public static class Browser
    {
        private static ChromiumWebBrowser browserInstance;
        private static MainWindow _form;

        public static void InitBrowser()
        {
            CefSettings settings = new CefSettings();

            // Every "applocal" request goes to CefSharpSchemeHandlerFactory, which serves pages
            // from embedded resources instead of disk or network.
            settings.RegisterScheme(new CefCustomScheme()
            {
                SchemeName = CefSharpSchemeHandlerFactory.SchemeName,
                SchemeHandlerFactory = new CefSharpSchemeHandlerFactory()
            });

            Cef.Initialize(settings);

        }

        public static ChromiumWebBrowser CreateInstance(SteamInteraction steamInteraction, MainWindow form)
        {
            _form = form;
            // Only the path of this URL is used by the scheme handler to pick the resource.
            var browser = new ChromiumWebBrowser("applocal://embedded/index_logistical.html");
            browser.DisplayHandler = new DisplayHandler();

            var options = new BindingOptions
            {
                CamelCaseJavascriptNames = true
            };

            // Camel-case names mean scripts call methods such as appInteraction.exitApp(); with
            // isAsync false, return values come back directly.
            browser.JavascriptObjectRepository.Register("appInteraction", new JSInteraction(browser, steamInteraction, form),
                isAsync: false, options: options);
            browser.JavascriptObjectRepository.Register("steamFunctions", steamInteraction, isAsync: false, options: options);
            browser.JavascriptObjectRepository.Register("sqLite", new GIS(), isAsync: false, options: options);
            // ExecJS always targets the last browser created here, so CreateInstance must run
            // before ExecJS.
            browserInstance = browser;
            return browser;
        }

        public static void ExecJS(string script)
        {
            browserInstance.GetMainFrame()
                .ExecuteJavaScriptAsync(script);
        }

        public static void CloseBrowser()
        {
            // Cef.Shutdown is run on the form's UI thread, marshalled there when called from
            // another thread.
            if (_form.InvokeRequired)
            {
                _form.Invoke(new MethodInvoker(() => {
                    Cef.Shutdown();
                }));
            } else
            {
                Cef.Shutdown();
            }
        }
    }
}
