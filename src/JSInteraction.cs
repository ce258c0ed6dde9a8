using CefSharp.WinForms;
using log4net;
using Newtonsoft.Json;
using System;
using System.Windows.Forms;

namespace LogisticalApp
{
    /// <summary>
    /// Bound to page scripts as "appInteraction"; the resolution calls and SetFormDimensions reach
    /// the form through _form.Invoke so they run on the UI thread.
    /// </summary>
    class JSInteraction
    {
        private readonly ChromiumWebBrowser _myBrowser;
        private SteamInteraction _steamInteraction;
        private MainWindow _form;
        private Resolution _resolution;
        private static readonly ILog log = LogManager.GetLogger("LogisticalGame");

        /// <summary>
        /// Lower-case property names so the object arrives in scripts with plain field names.
        /// </summary>
        public class formDimensions
        {
            public int height { get; set; }
            public int width { get; set; }
            public int top { get; set; }
            public int left { get; set; }
        }

        public JSInteraction(ChromiumWebBrowser myBrowser, SteamInteraction steamInteraction, MainWindow form)
        {
            _myBrowser = myBrowser;
            _steamInteraction = steamInteraction;
            _form = form;
            _resolution = new Resolution();
        }

        public void ExitApp()
        {
            // Closes all forms and ends the message loop started by Application.Run in Main.
            Application.Exit();
        }

        public void Log(string type, string message)
        {
            // Only "info" and "error" are logged; any other type, including null, is dropped
            // without notice.
            switch(type)
            {
                case "info":
                    log.Info(message);
                    break;
                case "error":
                    log.Error(message);
                    break;
                default:
                    break;
            }
        }

        public void ShowDevTools()
        {
            _myBrowser.ShowDevTools();
        }

        /// <summary>
        /// Passes request to Resolution library to change display resolution
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns>bool</returns>
        public bool ChangeResolution( int width, int height)
        {
            try
            {
                Screen currentScreen = null;
                // Invoke blocks until the UI thread has run the lambda, so currentScreen is set
                // before the null check.
                _form.Invoke(new MethodInvoker(() =>
                {
                    currentScreen = Screen.FromControl(_form);
                }));
                if (currentScreen == null)
                {
                    return false;
                }
                // True also when the change needs a restart; any exception gives false.
                return _resolution.ChangeResolution(currentScreen, width, height);
            } catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a JSON object of the current display resolution
        /// </summary>
        /// <returns>string JSON object</returns>
        public string GetCurrentResolution()
        {
            try
            {
                Screen currentScreen = null;
                _form.Invoke(new MethodInvoker(() => {
                    currentScreen = Screen.FromControl(_form);
                }));
                if (currentScreen == null)
                {
                    // Failures come back as plain text, not JSON, so scripts must check the result
                    // before parsing it.
                    return "failed to get current screen";
                }
                return JsonConvert.SerializeObject(_resolution.GetCurrentResolution(currentScreen));
            } catch
            {
                return "failed to get current resolution";
            }
        }

        /// <summary>
        /// Returns a JSON object of all display setting resolutions
        /// </summary>
        /// <returns>string JSON object</returns>
        public string GetResolutionList()
        {
            try
            {
                Screen currentScreen = null;
                _form.Invoke(new MethodInvoker(() => {
                    currentScreen = Screen.FromControl(_form);
                }));
                if (currentScreen == null)
                {
                    // An empty string means no screen; on an exception the exception message is
                    // returned instead of JSON.
                    return "";
                }
                return JsonConvert.SerializeObject(_resolution.ListResolutions(currentScreen));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns a object of current forms top, left, width & height
        /// </summary>
        /// <returns>formDimensions object</returns>
        public formDimensions GetFormDimensions()
        {
            // Outer bounds of the window in pixels, including borders.
            return new formDimensions()
            {
                height = _form.Height,
                width = _form.Width,
                top = _form.Top,
                left = _form.Left
            };
        }

        /// <summary>
        /// Attempts to manually set the form dimensions
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="top"></param>
        /// <param name="left"></param>
        /// <returns>bool</returns>
        public bool SetFormDimensions(int width, int height, int top, int left)
        {
            try
            {
                // Invoke runs the update synchronously on the UI thread; an exception thrown there
                // comes back here and gives false.
                _form.Invoke(new MethodInvoker(() =>
                {
                    updateForm(width, height, top, left);
                }));
                return true;
            } catch
            {
                return false;
            }
        }

        /// <summary>
        /// Updates Forms height, width, top & left
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="top"></param>
        /// <param name="left"></param>
        private void updateForm(int width, int height, int top, int left)
        {
            // Size is set before position; values are applied as given, with no range check.
            _form.Width = width;
            _form.Height = height;
            _form.Top = top;
            _form.Left = left;
        }
    }
}
