/*
 * Hosts a browser in a borderless form and drives an upload through an sns plug-in chosen by name.
 * Init must run first: it keeps the CGalviVo whose Read supplies the chosen service and file list,
 * sets the parent handle for ErrorHandler and hooks the browser's Navigated event. SetType then
 * loads the plug-ins, picks the one whose name equals base.share and hands it the browser, the
 * CGalviVo, the error handler and the files. From then on every navigation goes to that plug-in
 * and the host is refreshed. Upload, cancel and status calls go to the same plug-in, and they do
 * nothing or report false while none is chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using EasyDocumentCreator.SNS.Logger;

namespace GalviVo
{
    /// <summary>
    /// The upload window inside the host: it holds the browser in which the user signs in to the
    /// chosen service and hands every URL the browser reaches to that service's plug-in.
    /// </summary>
    public class SNSUploadForm : Form
    {
        private CGalviVo m_send;
        private WebBrowser m_browser;
        private ErrorHandler m_errorHandler;
        private snsPluginInterface m_plugin;
        private Array m_files;

        public void Init(CGalviVo send, IntPtr hParent)
        {
            m_send = send;
            // MainHandle is static, so the most recent Init sets it for every ErrorHandler.
            ErrorHandler.MainHandle = hParent;

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            // Manual, so the form keeps whatever location it is given instead of one Windows
            // picks.
            StartPosition = FormStartPosition.Manual;

            m_browser = new WebBrowser();
            m_browser.Dock = DockStyle.Fill;
            m_browser.Navigated += OnNavigated;
            Controls.Add(m_browser);

            m_errorHandler = new ErrorHandler();
        }

        /// <summary>
        /// Creates every plug-in found in the assemblies beside GalviVo.dll, keyed by its name; a
        /// plug-in that gives an empty name stays out of the list.
        /// </summary>
        public static Dictionary<string, snsPluginInterface> SearchPlugins()
        {
            Dictionary<string, snsPluginInterface> plugins = new Dictionary<string, snsPluginInterface>();
            Assembly self = typeof(SNSUploadForm).Assembly;
            string folder = Path.GetDirectoryName(self.Location);

            foreach (string file in Directory.GetFiles(folder, "sns*.dll"))
            {
                // Any failure while loading this file is logged and skips the rest of the file: a
                // bad image, a missing dependency, a constructor without arguments that is absent
                // or throws, or a throwing GetSNSName. Plug-ins already added from this file stay
                // in the dictionary, and the other files still load.
                try
                {
                    foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                    {
                        // Skips abstract types, interfaces and types from this assembly, which
                        // keeps out anything GalviVo itself defines.
                        if (type.IsAbstract || !type.IsClass || type.Assembly == self || !typeof(snsPluginInterface).IsAssignableFrom(type))
                            continue;

                        snsPluginInterface plugin = (snsPluginInterface)Activator.CreateInstance(type);
                        string name = plugin.GetSNSName();
                        if (!String.IsNullOrEmpty(name))
                            plugins[name] = plugin;
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Plugin {0} not loaded: {1}", file, ex.Message);
                }
            }
            return plugins;
        }

        /// <summary>
        /// Starts the service the host chose (base.share) with the files it gives (list.file.array).
        /// </summary>
        public void SetType()
        {
            object share = null;
            object files = null;
            m_send.Read(CGalviVo.EDCPR_BASE_SHARE, ref share, IntPtr.Zero);
            m_send.Read(CGalviVo.EDCPR_LIST_FILE_ARRAY, ref files, IntPtr.Zero);

            // Anything that is not an Array, null included, becomes an empty array, so
            // m_files.Length is always safe to read later.
            m_files = files as Array ?? new string[0];
            m_plugin = null;
            if (share != null)
                SearchPlugins().TryGetValue(share.ToString(), out m_plugin);

            LOG.Info("SNSUploadForm::SetType share:{0} files:{1} found:{2}", share, m_files.Length, m_plugin != null);
            if (m_plugin != null)
            {
                // The wait cursor stays on until DoStopProgress clears it.
                UseWaitCursor = true;
                m_plugin.Init(m_browser, m_send, m_errorHandler, m_files, "");
            }
        }

        public void DoStopProgress()
        {
            // When called from another thread, the method re-posts itself to the UI thread. Before
            // the handle exists, InvokeRequired is false and the property is set directly.
            if (InvokeRequired && IsHandleCreated)
                BeginInvoke(new MethodInvoker(DoStopProgress));
            else
                UseWaitCursor = false;
        }

        private void OnNavigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            // Every URL reached goes to the plug-in, which decides whether it matters, and the
            // host is refreshed even when no plug-in is chosen.
            if (m_plugin != null)
                m_plugin.ProcessAutorizedURL(e.Url.ToString());
            m_send.Refresh();
        }

        /// <summary>
        /// Uploads the first file; the plug-in goes on with the rest.
        /// </summary>
        public void DoUpload()
        {
            if (m_plugin != null && m_files.Length > 0)
                m_plugin.UploadImage((string)m_files.GetValue(0));
        }

        public void DoCancel()
        {
            if (m_plugin != null)
                m_plugin.CancelUpload(false);
        }

        public bool IsProgress()
        {
            // An upload counts as in progress only while the plug-in names a current file that is
            // not empty.
            return m_plugin != null && !String.IsNullOrEmpty(m_plugin.GetCurrentUploadedFile());
        }

        public bool canUpload()
        {
            return m_plugin != null && m_plugin.IsUploadAvailable();
        }

        public string GetStatusInUpload()
        {
            string file = m_plugin == null ? "" : m_plugin.GetCurrentUploadedFile();
            // The IDS_PROG text, a space, then the file name. With no plug-in, the result ends
            // with the space.
            return LocalString.GetString(GalviVoResources.IDS_PROG, "") + " " + file;
        }

        public string GetLang()
        {
            string lang = "";
            // If the key is missing, the language stays "".
            RegistryKey key = Registry.LocalMachine.OpenSubKey(LocalConfigurationManager.edcResourceKey);
            if (key != null)
                new LocalConfigurationManager().GetCurrentLanguage(ref lang, key);
            return lang;
        }
    }
}
