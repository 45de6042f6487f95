using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EDCHost;
using GalviVo;
using Xunit;

namespace GalviVo.Tests
{
    /// <summary>
    /// CGalviVo as the host drives it: the host stand-in's window, site and property bag.
    /// </summary>
    public class Session : IDisposable
    {
        static Session()
        {
            Program.InstallStrings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EDCRes-GalviVo.xml"));
        }

        public readonly CGalviVo Sender = new CGalviVo();
        public readonly HostForm Window;
        public readonly HostBag Bag;

        public Session(string share, params string[] files)
        {
            Window = new HostForm(Sender);
            Window.Show();
            System.Windows.Forms.Application.DoEvents();
            Sender.SetSite(Window.HostSite);
            Bag = new HostBag(share, files);
            Sender.Load(Bag, null);
        }

        public static void Installed() { }

        public SNSUploadForm UploadWindow
        {
            get
            {
                IntPtr hWnd = IntPtr.Zero;
                Sender.GetWindow(ref hWnd);
                return (SNSUploadForm)Control.FromHandle(hWnd);
            }
        }

        /// <summary>
        /// Delivers a URL the browser reached, as its Navigated event would.
        /// </summary>
        public void Navigate(string url)
        {
            WebBrowser browser = (WebBrowser)UploadWindow.Controls[0];
            typeof(WebBrowser).GetMethod("OnNavigated", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(browser, new object[] { new WebBrowserNavigatedEventArgs(new Uri(url)) });
        }

        /// <summary>
        /// Runs the window's messages until the condition holds.
        /// </summary>
        public static bool Pump(Func<bool> until, int milliseconds = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!until())
            {
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static string Printed(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        public void Dispose()
        {
            Window.Close();
            Window.Dispose();
        }
    }
}
