using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogisticalApp.Tests
{
    /// <summary>Runs the tests' form code on one UI thread, as the program has one.</summary>
    static class Ui
    {
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            var thread = new Thread(() =>
            {
                foreach (var action in work.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                    done.Set();
                });
                done.Wait();
            }
            error?.Throw();
        }

        /// <summary>Pumps the UI thread's messages, timers included, until the condition holds.</summary>
        public static void Until(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Calls from a worker thread, as page script calls bound objects, while the UI thread pumps.</summary>
        public static T FromPage<T>(Func<T> call)
        {
            var task = Task.Run(call);
            Until(() => task.IsCompleted);
            return task.Result;
        }

        /// <summary>The log file that the program's configuration writes in the program's folder.</summary>
        public static string Log()
        {
            using (var file = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logistical.log"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(file))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>The main window as Program joins it, for Steam app 480; use it on the UI thread.</summary>
    sealed class Window : IDisposable
    {
        public readonly SteamInteraction Steam;
        public readonly MainWindow Form;

        /// <summary>Runs the test on the UI thread with a new window, closed after it.</summary>
        public static void Use(Action<Window> test)
        {
            Ui.Run(() =>
            {
                using (var window = new Window())
                {
                    test(window);
                }
            });
        }

        public Window()
        {
            Browser.InitBrowser();
            Steam = new SteamInteraction(480);
            Form = new MainWindow(Steam);
            Form.Show();
        }

        public ChromiumWebBrowser WebBrowser => (ChromiumWebBrowser)Form.Controls[0];

        /// <summary>The browser's console: the scripts that the program sent to the page.</summary>
        public string Console => WebBrowser.Controls["console"].Text;

        /// <summary>Pumps, so that Steam's answers arrive on the form's timer, until the page got the script.</summary>
        public void Until(string script)
        {
            Ui.Until(() => Console.Contains(script));
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
