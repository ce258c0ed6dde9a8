/*
 * Hosts a Chromium browser in a Windows Forms window and ties the browser and the Steam
 * interaction to the window's lifetime. On load it creates the browser through
 * Browser.CreateInstance, adds it to the form and starts the Steam callbacks. On closing it
 * notifies the page, shuts Steam down and then closes the browser.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace LogisticalApp
{
    public class MainWindow : Form
    {
        private SteamInteraction _steamInteraction;
        private ChromiumWebBrowser myBrowser;
        private IContainer components;
        private BackgroundWorker backgroundWorker1;

        public MainWindow(SteamInteraction steamInteraction)
        {
            _steamInteraction = steamInteraction;
            InitializeComponent();
        }

        private void MainWindow_Load(object sender, EventArgs e)
        {
            myBrowser = Browser.CreateInstance(_steamInteraction, this);

            myBrowser.IsBrowserInitializedChanged += new EventHandler<IsBrowserInitializedChangedEventArgs>(OnBrowserInitialized);

            // The browser only fills the window once it is added to the form's controls.
            this.Controls.Add(myBrowser);

            SteamInteraction.StartCallbacks();
        }

        //handle the closing of the various CEF browser instances
        private void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The page script is run while the browser still exists, so CloseBrowser has to come
            // last.
            Browser.ExecJS("ExitingApp();");
            SteamInteraction.Shutdown();
            Browser.CloseBrowser();
        }

        public void OnBrowserInitialized(object sender, IsBrowserInitializedChangedEventArgs e)
        {
            if (e.IsBrowserInitialized)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainWindow));
            this.backgroundWorker1 = new BackgroundWorker();
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Black;
            this.BackgroundImageLayout = ImageLayout.None;
            this.ClientSize = new Size(1664, 906);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "MainWindow";
            this.Text = "LOGistICAL";
            this.FormClosing += new FormClosingEventHandler(this.MainWindow_FormClosing);
            this.Load += new EventHandler(this.MainWindow_Load);
            this.ResumeLayout(false);
        }
    }
}
