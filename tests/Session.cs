using System;
using System.IO;
using System.Linq;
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
        public readonly System.Collections.Generic.List<object> Scales = new System.Collections.Generic.List<object>();

        public Session(string share, params string[] files)
        {
            Window = new HostForm(Sender);
            Window.Show();
            System.Windows.Forms.Application.DoEvents();
            Sender.SetSite(Window.HostSite);
            Window.HostSite.Changed += (property, value) => { if (property == CGalviVo.EDCPR_BASE_SCALE) lock (Scales) Scales.Add(value); };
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
        /// Where the service sends the browser from one of its pages, as after the user agrees.
        /// </summary>
        public static string Redirect(string url)
        {
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            using (System.Net.WebResponse response = request.GetResponse())
                return response.Headers["Location"];
        }

        public bool CanUpload()
        {
            uint flags;
            string text;
            Program.QueryStatus(Sender, CGalviVo.EDCID_BASE_FUNC3, COMClasse.OLECMDTEXTF.OLECMDTEXTF_NONE, 0, out flags, out text);
            return (flags & COMClasse.OLECMDF.OLECMDF_ENABLED) != 0;
        }

        public void Exec(uint command)
        {
            Guid group = Guid.Empty;
            Sender.Exec(ref group, command, 0, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Runs the host's Upload and waits for the batch to end with the success toast.
        /// </summary>
        public void Upload()
        {
            Exec(CGalviVo.EDCID_BASE_FUNC3);
            Assert.True(Pump(() => Toast != null));
            Assert.Equal("The content was uploaded successfully.", Toast);
        }

        public string Toast
        {
            get { object toast; lock (Bag.Values) Bag.Values.TryGetValue(CGalviVo.EDCPR_SCAN_TOAST_MSG, out toast); return (string)toast; }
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

        public static string[] Images(int count)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string[] files = new string[count];
            for (int i = 0; i < count; i++)
            {
                files[i] = Path.Combine(folder, "image" + (i + 1) + ".png");
                new System.Drawing.Bitmap(4, 4).Save(files[i], System.Drawing.Imaging.ImageFormat.Png);
            }
            return files;
        }

        /// <summary>
        /// The folder in which the services' stand-in keeps one service's data.
        /// </summary>
        public static string Service(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("EDC_SERVICES_DIR"), name);
        }

        public static string Newest(string folder, string pattern = "*")
        {
            return new DirectoryInfo(folder).GetFileSystemInfos(pattern).OrderBy(f => f.CreationTimeUtc).Last().FullName;
        }

        /// <summary>
        /// The user authorises the request token the plug-in got from an OAuth 1 service, at its
        /// authorisation page; the browser reaches the callback. Returns the user's folder at the service.
        /// </summary>
        public string AuthorizeRequestToken(string service, string authorizePage, string users = "users")
        {
            Assert.True(Pump(() => !UploadWindow.UseWaitCursor));
            string token = Path.GetFileName(Newest(Path.Combine(Service(service), "requests")));
            Navigate(Redirect(authorizePage + token));
            return Newest(Path.Combine(Service(service), users));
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
