// Stand-in for CefSharp.WinForms' ChromiumWebBrowser: Chromium is a renderer that is not served
// here and does not run under Mono. It loads its address through the scheme handler factory that
// Cef.Initialize registered and shows the page's text. There is no script engine: a console under
// the page logs each script the program sends, and its line runs typed calls such as
// appInteraction.getFormDimensions() on the objects registered for page script.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IBrowser
    {
        private readonly string address;
        private readonly TextBox page;
        private readonly TextBox console;
        private readonly TextBox consoleLine;
        private readonly Frame mainFrame;

        public ChromiumWebBrowser(string address)
        {
            this.address = address;
            mainFrame = new Frame(this);
            Dock = DockStyle.Fill;
            page = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
            console = new TextBox { Name = "console", Multiline = true, ReadOnly = true, WordWrap = false, Dock = DockStyle.Bottom, Height = 180, ScrollBars = ScrollBars.Both };
            consoleLine = new TextBox { Name = "consoleLine", Dock = DockStyle.Bottom };
            consoleLine.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    Run(consoleLine.Text);
                    consoleLine.Clear();
                    e.SuppressKeyPress = true;
                }
            };
            // Docked in reverse order: the line at the bottom, the log above it, the page in the rest.
            Controls.Add(page);
            Controls.Add(console);
            Controls.Add(consoleLine);
        }

        public IDisplayHandler DisplayHandler { get; set; }

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        public event EventHandler<IsBrowserInitializedChangedEventArgs> IsBrowserInitializedChanged;

        public IFrame GetMainFrame()
        {
            return mainFrame;
        }

        public void ShowDevTools()
        {
            OnUiThread(() => consoleLine.Focus());
        }

        /// <summary>Starts loading once the handles exist, so that the loader's calls are marshalled to this thread.</summary>
        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            Task.Run(() =>
            {
                string text;
                try
                {
                    text = Load(address);
                }
                catch (Exception ex)
                {
                    text = ex.Message;
                }
                OnUiThread(() =>
                {
                    page.Text = text;
                    IsBrowserInitializedChanged?.Invoke(this, new IsBrowserInitializedChangedEventArgs(true));
                });
            });
        }

        /// <summary>Loads a page as Chromium does through a registered scheme's resource handler.</summary>
        private string Load(string url)
        {
            var scheme = new Uri(url).Scheme;
            if (!Cef.Schemes.TryGetValue(scheme, out var factory))
            {
                return $"No handler for {scheme}:";
            }
            var request = new Request { Url = url };
            using (var handler = factory.Create(this, mainFrame, scheme, request))
            {
                var callback = new Callback();
                if (handler.ProcessRequest(request, callback) && !callback.Wait())
                {
                    Log($"Failed to load {url}");
                    return "";
                }
                var response = new Response();
                handler.GetResponseHeaders(response, out _, out _);

                var buffer = new byte[32 * 1024];
                var dataOut = new MemoryStream(buffer);
                var body = new MemoryStream();
                bool more;
                do
                {
                    dataOut.Position = 0;
                    more = handler.ReadResponse(dataOut, out var bytesRead, callback);
                    body.Write(buffer, 0, bytesRead);
                }
                while (more);
                Log($"Loaded {url}: {response.StatusCode} {response.MimeType}, {body.Length} bytes");
                return Encoding.UTF8.GetString(body.ToArray());
            }
        }

        /// <summary>Runs a typed call on a worker thread, as Chromium calls bound objects off the UI thread.</summary>
        private void Run(string call)
        {
            Log("> " + call);
            Task.Run(() =>
            {
                try
                {
                    Log(JavascriptObjectRepository.Invoke(call));
                }
                catch (Exception ex)
                {
                    Log("Error: " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
                }
            });
        }

        private void Log(string text)
        {
            OnUiThread(() => console.AppendText(text + Environment.NewLine));
        }

        private void OnUiThread(Action action)
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        private class Frame : IFrame
        {
            private readonly ChromiumWebBrowser browser;

            public Frame(ChromiumWebBrowser browser)
            {
                this.browser = browser;
            }

            /// <summary>Logs the script on the console; nothing runs it.</summary>
            public void ExecuteJavaScriptAsync(string script)
            {
                if (Cef.IsInitialized)
                {
                    browser.Log(script);
                }
            }
        }
    }

    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, KeyValuePair<object, BindingOptions>> objects =
            new Dictionary<string, KeyValuePair<object, BindingOptions>>();

        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            objects[name] = new KeyValuePair<object, BindingOptions>(objectToBind, options);
        }

        /// <summary>
        /// Runs "object.method(arg, ...)", arguments as JSON literals, and returns the result as
        /// JSON, or "undefined" for a method that returns nothing.
        /// </summary>
        internal string Invoke(string call)
        {
            var match = Regex.Match(call, @"^\s*(\w+)\.(\w+)\((.*)\)\s*;?\s*$");
            if (!match.Success)
            {
                throw new ArgumentException("Type a call: object.method(arg, ...)");
            }
            if (!objects.TryGetValue(match.Groups[1].Value, out var bound))
            {
                throw new ArgumentException($"{match.Groups[1].Value} is not defined");
            }
            var args = JArray.Parse("[" + match.Groups[3].Value + "]");
            var camelCase = bound.Value?.CamelCaseJavascriptNames == true;
            var method = bound.Key.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => (camelCase ? char.ToLowerInvariant(m.Name[0]) + m.Name.Substring(1) : m.Name) == match.Groups[2].Value
                    && m.GetParameters().Length == args.Count);
            if (method == null)
            {
                throw new ArgumentException($"{match.Groups[1].Value}.{match.Groups[2].Value} with {args.Count} arguments is not a function");
            }
            var parameters = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
            var result = method.Invoke(bound.Key, parameters);
            return method.ReturnType == typeof(void) ? "undefined" : JsonConvert.SerializeObject(result);
        }
    }
}
