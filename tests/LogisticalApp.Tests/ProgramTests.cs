using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CefSharp.WinForms;
using Xunit;

namespace LogisticalApp.Tests
{
    /// <summary>The program as the user starts it: Main, in a working folder holding the file "app".</summary>
    public class ProgramTests
    {
        /// <summary>Runs Main on the UI thread; whileRunning is called on its message loop until it returns true.</summary>
        private static string RunMain(string app, Func<bool> whileRunning)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Main reads the file "app" from the working folder, so the folder is switched here
            // and restored after.
            File.WriteAllText(Path.Combine(folder, "app"), app);
            var previous = Environment.CurrentDirectory;
            // Only the log lines written during this run are returned.
            var logBefore = Ui.Log().Length;
            Environment.CurrentDirectory = folder;
            try
            {
                Ui.Run(() =>
                {
                    // After the deadline the timer only stops polling; Main returns when its own
                    // loop ends.
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    using (var timer = new Timer { Interval = 50 })
                    {
                        timer.Tick += (sender, e) =>
                        {
                            if (whileRunning() || DateTime.UtcNow > deadline)
                            {
                                timer.Stop();
                            }
                        };
                        timer.Start();
                        // Main takes no arguments and runs its message loop on this thread, so the
                        // timer ticks inside it.
                        typeof(MainWindow).Assembly.EntryPoint.Invoke(null, null);
                    }
                });
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                Directory.Delete(folder, true);
            }
            return Ui.Log().Substring(logBefore);
        }

        [Fact]
        public void StartsShowingThePageAndExitAppEndsIt()
        {
            Size clientSize = default;
            string page = null, console = null;
            Icon icon = null;

            var log = RunMain("1E0\n", () =>
            {
                var form = Application.OpenForms.OfType<MainWindow>().FirstOrDefault();
                var browser = form?.Controls.OfType<ChromiumWebBrowser>().FirstOrDefault();
                // Nothing is read until the page's console shows it loaded.
                if (browser == null || !browser.Controls["console"].Text.Contains("Loaded"))
                {
                    return false;
                }
                clientSize = form.ClientSize;
                icon = form.Icon;
                page = browser.Controls[0].Text;
                // Added after the form's own FormClosing handler, so it runs after it.
                form.FormClosing += (sender, e) => console = browser.Controls["console"].Text;
                new JSInteraction(browser, null, form).ExitApp();
                return true;
            });

            Assert.Equal(new Size(1664, 906), clientSize);
            Assert.NotNull(icon);
            Assert.Contains("<body", page);
            // The page is told before the browser shuts down, after which it takes no script.
            Assert.Contains("ExitingApp();", console);
            Assert.Contains("INFO  LogisticalApp - Starting Logistical", log);
            Assert.Contains("INFO  LogisticalApp - Steam loaded", log);
            Assert.Contains("INFO  LogisticalApp - Fetching /index_logistical.html", log);
        }

        [Fact]
        public void AnAppIdThatIsNotHexIsLoggedAndOpensNoWindow()
        {
            var windows = 0;
            var log = RunMain("not hex", () =>
            {
                // This never returns true: the test ends only because Main returns on its own
                // after the error.
                windows += Application.OpenForms.Count;
                return false;
            });

            Assert.Equal(0, windows);
            Assert.Contains("INFO  LogisticalApp - Starting Logistical", log);
            // Only the level is checked, not the text of the error.
            Assert.Contains("ERROR LogisticalApp - ", log);
            Assert.DoesNotContain("Steam loaded", log);
        }
    }
}
