using CefSharp;
using CefSharp.WinForms;
using log4net;
using Steamworks;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace LogisticalApp
{
    static class Program
    {
        private static readonly ILog log = LogManager.GetLogger("LogisticalApp");

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                log.Info("Starting Logistical");
                var appId = GetAppID();
                SteamInteraction steamInteraction = new SteamInteraction(appId);

                // CEF must be initialized before MainWindow creates any ChromiumWebBrowser.
                Browser.InitBrowser();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainWindow(steamInteraction));
            }
            catch (Exception ex)
            {
                log.Error($"{ex.Message}. Stacktrace: {ex.StackTrace}");
            }
        }

        private static uint GetAppID()
        {
            // The file "app" holds the Steam app ID as hex text; trailing spaces or a final
            // newline are trimmed so the parse does not fail on them.
            var appIdHex = File.ReadAllText("app").TrimEnd();
            // Parsed as base 16, so "1A" gives 26; text that is not hex throws, and Main catches
            // and logs it, so the app never starts.
            var appId = Convert.ToUInt32(appIdHex, 16);

            return appId;
        }
    }
}
