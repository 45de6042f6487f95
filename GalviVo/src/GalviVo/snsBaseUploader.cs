/*
 * Base class for upload plugins. Init stores the browser, the host object, the error handler, the
 * file list and the status text. UploadImage reads the file, picks a MIME type from its path,
 * records the file name and calls uploadImageImpl, which a subclass must override along with the
 * other members that throw NotImplementedException here. CancelUpload resets the host's progress
 * through OnChange and Refresh and posts a toast message through Write. Each navigation helper
 * starts a page load in the browser and stops the host's progress indicator.
 */
using EasyDocumentCreator.SNS.Logger;
using log4net;
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Reflection;

namespace GalviVo
{
    public class snsBaseUploader : snsPluginInterface
    {
        protected const string edcCallbackUrl = "http://www.quavilor.com/edc";
        protected const string edcSecuredCallbackUrl = "https://www.quavilor.com/edc";
        protected const string edcCallbackUrlBase = "quavilor.com/edc";
        protected const string oauthVerifier = "oauth_verifier=";
        protected const string blankUrl = "about:blank";
        protected const string offlineUrl = "about:offlineinformation";

        protected WebBrowser uploadBrowser;
        protected String m_sFileInUpload = "";

        protected Array m_sFiles;
        protected String m_status = "";
        /// <summary>
        /// Reset to 0 by CancelUpload.
        /// </summary>
        protected UInt32 m_nFileIndex = 0;
        /// <summary>
        /// Cleared at the start of each UploadImage and set by CancelUpload(false); while it is
        /// set, CancelUpload(true) posts no success toast.
        /// </summary>
        protected Boolean m_bCancel = false;

        protected Boolean m_bLoggedOut = true;

        protected CGalviVo m_send;
        protected ErrorHandler m_errorHandler;
        protected Thread m_workingThread = null;
        protected bool m_bLoggedIn = false;

        public virtual void Init(WebBrowser browser, CGalviVo send, ErrorHandler errorHandler, Array listOfFiles, String status)
        {
            uploadBrowser = browser;
            m_sFiles = listOfFiles;
            m_errorHandler = errorHandler;
            m_status = status;
            this.m_send = send;
        }

        public virtual Boolean IsUploadAvailable()
        {
            throw new NotImplementedException();
        }

        public virtual String GetSNSName()
        {
            throw new NotImplementedException();
        }

        public virtual String GetSNSDescription()
        {
            throw new NotImplementedException();
        }

        public virtual Bitmap GetIcon()
        {
            return getIconAssembly();
        }

        public virtual void ProcessAutorizedURL(String sUrl)
        {
            throw new NotImplementedException();
        }

        public virtual void ResetToken()
        {
            throw new NotImplementedException();
        }

        public virtual void RenewAccessToken()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The whole file is read into memory before the upload, and any exception from
        /// File.ReadAllBytes reaches the caller. The exit is logged before uploadImageImpl runs.
        /// </summary>
        public virtual Boolean UploadImage(String s_path)
        {
            LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
            m_bCancel = false;

            String s_name = Path.GetFileName(s_path);
            Byte[] image = File.ReadAllBytes(s_path);
            String s_content = GetContentFromPath(s_path);

            m_sFileInUpload = s_name;
            LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
            return uploadImageImpl(s_path, s_name, image, s_content);
        }

        /// <summary>
        /// Cases: with m_bCancel false and a well-finished upload, the success toast is posted;
        /// with isWellFinished false, m_bCancel becomes true and the cancel toast is posted; with
        /// m_bCancel true and a well-finished upload, it returns after resetting progress. All of
        /// this is skipped when there is no host object.
        /// </summary>
        public virtual void CancelUpload(Boolean isWellFinished)
        {
            m_nFileIndex = 0;
            m_sFileInUpload = "";

            if (m_send != null)
            {
                Object value = 100;
                // Base.scale set to 100 is relayed by CGalviVo.OnChange to every sink, and Refresh
                // then tells them to update.
                m_send.OnChange(CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_SCALE, ref value);
                m_send.Refresh();

                if (m_bCancel && isWellFinished)
                    return;

                m_bCancel = !isWellFinished;
                string strMessage = LocalString.GetString(isWellFinished ? GalviVoResources.IDS_TOAST_SUCCESS : GalviVoResources.IDS_TOAST_CANCEL, string.Empty);
                object varMessage = strMessage;
                // The toast text goes to the host's property bag; the result of Write is not
                // checked.
                m_send.Write(CGalviVo.EDCPR_SCAN_TOAST_MSG, ref varMessage);
            }
        }

        public virtual Boolean WasCanceled()
        {
            return m_bCancel;
        }

        public void SetStatusMessage(String status)
        {
            m_status = status;
        }

        public virtual String GetCurrentUploadedFile()
        {
            return m_sFileInUpload;
        }

        public String GetCompleteFunctionName(MethodBase method)
        {
            return method.DeclaringType.Name + "::" + method.Name;
        }

        /// <summary>
        /// The tests are case-sensitive substring matches anywhere in the path, and a later match
        /// overrides an earlier one. For example, "a.tif.png" gives image/png, "a.PNG" gives
        /// image/jpeg, and ".tiff" is also caught by ".tif".
        /// </summary>
        protected String GetContentFromPath(String s_path)
        {
            String s_content = "image/jpeg";

            if (s_path.IndexOf(".tiff") >= 0 || s_path.IndexOf(".tif") >= 0)
                s_content = "image/tiff";
            if (s_path.IndexOf(".jp2") >= 0)
                s_content = "image/jpeg2000";
            if (s_path.IndexOf(".png") >= 0)
                s_content = "image/png";

            return s_content;
        }

        /// <summary>
        /// Navigate returns before the page loads, so the host's progress indicator is stopped as
        /// soon as navigation starts.
        /// </summary>
        protected void NavigateToBlank()
        {
            uploadBrowser.Navigate(new Uri(blankUrl));
            m_send.StopProgress();
        }
        protected void NavigateToOfflineInformation()
        {
            uploadBrowser.Navigate(new Uri(offlineUrl));
            m_send.StopProgress();
        }
        protected void NavigateTo(String uri)
        {
            uploadBrowser.Navigate(new UriBuilder(uri).Uri);
            m_send.StopProgress();
        }
        protected void NavigateTo(Uri uri)
        {
            uploadBrowser.Navigate(uri);
            m_send.StopProgress();
        }
        protected virtual Boolean uploadImageImpl(String s_path, String s_name, Byte[] image, String s_content)
        {
            throw new NotImplementedException();
        }

        protected virtual Bitmap getIconAssembly()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// The language is read by LocalConfigurationManager from its resource key under
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        protected virtual string GetLocale()
        {
            string retLocale = string.Empty;
            LocalConfigurationManager configMgr = new LocalConfigurationManager();
            RegistryKey baseKey = Registry.LocalMachine;
            RegistryKey registryKey = baseKey.OpenSubKey(LocalConfigurationManager.edcResourceKey);
            configMgr.GetCurrentLanguage(ref retLocale, registryKey);
            return retLocale;
        }
        public string[] signoutStrings = new string[] { "signout", "sign_out", "logout", "log_out", "loggedout", "logged_out" };
        /// <summary>
        /// True when any sign-out word appears anywhere in the URL, ignoring case; for example,
        /// ".../account/LogOut?x=1" matches "logout".
        /// </summary>
        public bool IsLoggedOut(String sUrl)
        {
            bool blnLoggedOut = false;
            for (int index = 0; index < signoutStrings.Length; index++)
            {
                if (sUrl.IndexOf(signoutStrings[index],StringComparison.OrdinalIgnoreCase) >= 0)
                    blnLoggedOut = true;
            }
            return blnLoggedOut;
        }
    }
}
