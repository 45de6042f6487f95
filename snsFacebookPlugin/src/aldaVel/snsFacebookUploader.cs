/*
 * Uploads images to Facebook as a plugin of snsBaseUploader, driving login through an embedded
 * browser. Init runs InitPlugin in the background, which checks connectivity, clears the token and
 * opens the OAuth dialog in the browser. Each URL the browser reaches goes to ProcessAutorizedURL:
 * the redirect yields the token, which is saved through m_send, and SetFacebookAlbumId then finds
 * or creates the default album and sets m_bLoggedIn, while album page URLs pick m_sCurrAlbum.
 * uploadImageImpl starts one asynchronous post, and m_Facebook_PostCompleted either starts the
 * next file through continueUpload or sends 100 to OnFacebookPostDone on the browser's thread.
 * CancelUpload raises m_bUploadCanceled, which makes the completion handler delete the photo just
 * posted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Net;

using GalviVo;

namespace aldaVel
{
    /// <summary>
    /// Relies on base members such as m_send, m_sFiles, m_nFileIndex, m_bCancel, m_bLoggedIn,
    /// m_bLoggedOut, m_errorHandler and uploadBrowser, which this class reads and updates but does
    /// not declare.
    /// </summary>
    public class snsFacebookUploader : snsBaseUploader
    {
        /// <summary>
        /// Compared exactly, trailing period included, with each album's "name" in
        /// SetFacebookAlbumId, and used as the name when that album has to be created.
        /// </summary>
        protected const string facebookAlbumDefaultName = "Easy Document Creator Photos.";
        protected const string facebookDefaultMessage = "The image is uploaded by Easy Document Creator application";
        /// <summary>
        /// Marker searched for in browser URLs; the text after it, up to the next '.', is taken as
        /// an album id.
        /// </summary>
        protected const string albumURL = "www.facebook.com/media/set/?set=a.";
        /// <summary>
        /// Used both to find the token in the redirect URL and to cut the token out of the logged
        /// URL.
        /// </summary>
        protected const string accessToken = "access_token=";
        protected const string photostreamPostfix = "&sk=photos_stream";
        protected const string initialPlace = "https://www.facebook.com/";
        protected const string facebookUrl = "www.facebook.com";
        /// <summary>
        /// Seen after the user signs in again; together with m_bLoggedOut it triggers a new token
        /// request in ProcessAutorizedURL.
        /// </summary>
        protected const string facebookLoginUri = "https://www.facebook.com/ai.php?";

        /// <summary>
        /// Implicit OAuth flow (response_type=token), so the token comes back inside the redirect
        /// URL that ProcessAutorizedURL parses; the scopes ask for photo reading and publishing
        /// rights.
        /// </summary>
        protected string facebookAccessURL =  String.Format("https://www.facebook.com/dialog/oauth?client_id=YOUR_FACEBOOK_APP_ID&redirect_uri={0}&scope=user_photos,publish_stream,user_website,publish_actions&response_type=token", "https://www.edc-redirect.example/edc");
        public snsFacebookUploader()
        {
            // The user only counts as logged in once SetFacebookAlbumId has completed without an
            // API exception.
            m_bLoggedIn = false;
        }
        #region Constants and Inner classes

        /// <summary>
        /// Null until a token is parsed from the redirect URL; ResetToken sets it back to null.
        /// </summary>
        protected string m_sToken = null;
        protected string m_sID = String.Empty;
        /// <summary>
        /// Empty means uploads go to "/me/photos"; otherwise it holds the id of an album confirmed
        /// to belong to the user.
        /// </summary>
        protected string m_sCurrAlbum = String.Empty;
        /// <summary>
        /// Created on the first upload and then reused, so the PostCompleted handler is attached
        /// only once.
        /// </summary>
        protected Facebook.FacebookClient m_Facebook=null;
        
        #region Event and Thread Methods

        protected delegate void InitDelegate(CGalviVo send);

        protected delegate void OnFacebookDoneEvent(Object value);
        /// <summary>
        /// Raised by CancelUpload while a client exists and cleared again in OnFacebookPostDone
        /// after each notification.
        /// </summary>
        private bool m_bUploadCanceled = false;
        #endregion

        #endregion

        #region snsBaseUploader
        /// <summary>
        /// Returns an empty name when the locale is "Chinese" and "Facebook" in every other case.
        /// </summary>
        public override string GetSNSName() 
        {
            if (GetLocale().Equals("Chinese"))
            {
                return string.Empty;
            }
            return "Facebook";
        }  


        public override String GetSNSDescription() { return "Upload image to Facebook social network."; }

        public override void Init(WebBrowser browser, GalviVo.CGalviVo send, GalviVo.ErrorHandler errorHandler, Array listOfFiles, String status)
        {
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            // The base class is set up first; InitPlugin, started below, uses m_send and the
            // browser navigation helpers.
            base.Init(browser, send, errorHandler, listOfFiles, status);

            // BeginInvoke runs InitPlugin on a thread-pool thread with no callback, so Init
            // returns before the connectivity checks finish.
            InitDelegate initDelegate = new InitDelegate(InitPlugin);
            initDelegate.BeginInvoke(send, null, null);

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            return;
        }
        public void InitPlugin(GalviVo.CGalviVo send)
        {
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            // With no connection, an offline page is shown and the plugin stays logged out;
            // m_send.Refresh lets the host pick up the state.
            if (HttpAPILayer.IsConnectionAvailable(facebookUrl) == false)
            {
                NavigateToOfflineInformation();
                m_bLoggedIn = false;
                m_send.Refresh();
                return;
            }
            // If the host can be reached but is not accessible, the browser is sent to the
            // Facebook page itself instead of the OAuth dialog.
            if (HttpAPILayer.IsConnectionAccessible(facebookUrl) == false)
            {
                NavigateTo(facebookUrl);
                m_bLoggedIn = false;
                m_send.Refresh();
                return;
            }
            // Token and album are cleared before navigating, so every Init goes through
            // authorization again.
            ResetToken();
            RenewAccessToken();

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));
        }
        public override void CancelUpload(bool isWellFinished)
        {
            // The flag is only raised once a client exists, which happens when the first upload
            // starts.
            if (m_Facebook != null)
            {
                m_bUploadCanceled = true;
            }           
            base.CancelUpload(isWellFinished);
        }
        public override bool IsUploadAvailable()
        {
            // Upload needs both a successful login and at least one queued file.
            return ((m_bLoggedIn) && (m_sFiles.Length > 0));
        }

        /// <summary>
        /// Called with the URLs the browser reaches; it handles the OAuth redirect, album page
        /// selection and logout and login detection.
        /// </summary>
        public override void ProcessAutorizedURL(String sUrl)
        {      
            // Index 0 means the URL starts with the redirect address, i.e. it is the OAuth
            // response.
            int nIndex = sUrl.IndexOf("https://www.edc-redirect.example/edc");
            int nTokenIndex = sUrl.IndexOf(accessToken);
            // The token is masked before logging: "...#access_token=ABC&x=1" is logged as
            // "...#access_token=***".
            string sLogUrl = nTokenIndex >= 0 ? sUrl.Substring(0, nTokenIndex + accessToken.Length) + "***" : sUrl;
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()),
                "sUrl:{0} index:{1}", sLogUrl, nIndex);

            if (nIndex == 0)
            {
                // Searches for the token parameter after the redirect prefix.
                nIndex = sUrl.IndexOf(accessToken, nIndex + "http://www.edc-redirect.example/edc".Length);
                if (nIndex >= 0)
                {
                    // The token is taken up to the next '&', or to the end of the URL when it is
                    // the last parameter.
                    int nEndIndex = sUrl.IndexOf('&', nIndex + accessToken.Length);
                    if (nEndIndex < 0)
                    {
                        nEndIndex = sUrl.Length;
                    }
                    string strGet = sUrl.Substring(nIndex, nEndIndex - nIndex);
                    // Strips the "access_token=" prefix: for "...#access_token=ABC&expires_in=0",
                    // strGet is "access_token=ABC" and the token is "ABC".
                    this.m_sToken = strGet.Substring(accessToken.Length, (strGet.Length - accessToken.Length));
                    if (m_send != null)
                    {
                        object oToken = this.m_sToken;
                        // Stores the token under the host's Facebook token key through m_send.
                        m_send.Write(CGalviVo.EDCPR_BOOT_SAVE_FACEBOOK_TOKEN, ref oToken);
                    }
                    // Runs the default album lookup synchronously; on success it sets m_bLoggedIn
                    // and moves the browser to the album.
                    SetFacebookAlbumId(true, null);
                }
                else
                {
                    // A redirect without a token leaves the browser on a blank page and the user
                    // logged out.
                    NavigateToBlank();
                }
            }
            else
            {
                // Any other URL is only inspected for an album page, which selects the upload
                // album.
                int nUrlStart = sUrl.IndexOf(albumURL);
                if (nUrlStart >= 0)
                {
                    SetFacebookAlbumId(false, sUrl);
                }
            }

            // After a logout, reaching the login page again requests a new token and returns
            // early, skipping the logout check below.
            if (m_bLoggedOut && sUrl.IndexOf(facebookLoginUri) >= 0 && !m_bLoggedIn)
            {
                m_bLoggedOut = false;
                RenewAccessToken();
                return;
            }

            // On logout, the token and album are dropped and m_bLoggedOut is set so a later login
            // can be detected above.
            if (this.IsLoggedOut(sUrl))
            {
                m_bLoggedIn = false;
                m_bLoggedOut = true;
                this.ResetToken();
            }            

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            return;
        }
        /// <summary>
        /// Returns true once the post has been started, not when it finishes; the result arrives
        /// through m_Facebook_PostCompleted.
        /// </summary>
        protected override bool uploadImageImpl(String s_path, String s_name, byte[] image, string s_content)
        {
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), 
                "s_name:{0} m_sCurrAlbum:{1}",s_name, m_sCurrAlbum);

            bool bRet = false;            
            m_sFileInUpload = s_name;
            try
            {       
                if (m_Facebook == null)
                {
                    m_Facebook = new Facebook.FacebookClient();
                    m_Facebook.PostCompleted += new EventHandler<Facebook.FacebookApiEventArgs>(m_Facebook_PostCompleted);
                }

                Dictionary<String, Object> args = new Dictionary<String, Object>();
                Facebook.FacebookMediaObject fcImage = new Facebook.FacebookMediaObject();
                fcImage.FileName = s_name;
                fcImage.ContentType = s_content;
                // The image bytes are attached as a media object with the caller's file name and
                // content type.
                fcImage.SetValue(image);
                args.Add("image", fcImage);
                args.Add("access_token", m_sToken);

                // Posts to the selected album when one is set, otherwise to the user's default
                // photos edge.
                if (m_sCurrAlbum != null && m_sCurrAlbum != string.Empty)
                {
                    m_Facebook.PostAsync("/" + m_sCurrAlbum + "/photos", args);
                }
                else
                {
                    m_Facebook.PostAsync("/me/photos", args);
                }

                bRet = true;
            }
            catch (Exception ex)
            {
                EasyDocumentCreator.SNS.Logger.LOG.Debug(
                    "{0} Exception Message:{1}",
                    GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), 
                    ex.Message);
                // Failures to start the post are reported through ProcessException and the method
                // returns false.
                ProcessException(ex);
            }

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()),
                "bRet:{0}", bRet);

            return bRet;
        }

        protected override System.Drawing.Bitmap getIconAssembly()
        {
            return snsFacebookPlugin.Properties.Resources.sns_logo_facebook_small;
        }
        
        #endregion

        #region local methods
        // Token loading for settings, not used anymore
        private bool TryLoadFacebookTokenfromProperties(CGalviVo send)
        {
            // Starts as a boxed int, so the string check below only passes when Read replaced it
            // with a string.
            object objValue = 0;

            // A zero return from Read is treated as success.
            if (send.Read(CGalviVo.EDCPR_BOOT_SAVE_FACEBOOK_TOKEN, ref objValue, IntPtr.Zero) == 0)
            {
                string sValue = "";
                // True when objValue is a string; an empty string still leaves the token unset.
                if (objValue.GetType().IsInstanceOfType(sValue))
                {
                    sValue = (string)objValue;
                    if (sValue.Length > 0)
                    {
                        m_sToken = sValue;
                        return true;
                    }
                }
            }
            return false;
        }

        // real check for an oauth token validity, should be called asynchronously as it blocks
        protected bool CheckCurrentFacebookAccessToken()
        {
            try
            {
                WebClient webClient = new WebClient();
                // Blocking Graph request for the current user with the stored token.
                string strResult = webClient.DownloadString("https://graph.facebook.com/me?access_token=" + this.m_sToken);

                Facebook.JSONObject jsonObj = Facebook.JSONObject.CreateFromString(strResult);

                // A JSON reply with an "error" key means the token is not accepted.
                bool bContainError = jsonObj.Dictionary.ContainsKey("error");

                return !bContainError;
            }
            catch (Facebook.FacebookAPIException exOAuth)
            {
                this.ProcessException(exOAuth);
            }
            catch (Exception)
            {
                // network access exception, e.g. the message returned by API is not correct format json string
            }

            // Any exception also yields false; only the Facebook API exception is reported.
            return false;
        }

        public override void RenewAccessToken()
        {
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            // The result arrives later, when the browser reaches the redirect URL handled by
            // ProcessAutorizedURL.
            NavigateTo(facebookAccessURL);

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            return;
        }

        public override void ResetToken()
        {

            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            this.m_sToken = null;
            // The album is cleared too, so until one is selected again uploads go to "/me/photos".
            this.m_sCurrAlbum = "";

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            return;
        }

        /// <summary>
        /// With defaultAlbum true it finds or creates the default album and opens it in the
        /// browser; otherwise it extracts an album id from albumUrl and selects it if the user owns
        /// it.
        /// </summary>
        protected void SetFacebookAlbumId(bool defaultAlbum, string albumUrl)
        {

            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()),
                "defaultAlbum:{0}, albumUrl:{1}", defaultAlbum, albumUrl);

            try
            {
                Facebook.FacebookAPI fb = new Facebook.FacebookAPI(this.m_sToken);
                // Only the albums in this response's "data" array are examined.
                Facebook.JSONObject result = fb.Get("/me/albums");
                string strAlbumLink = string.Empty;
                int nNumAlbum = result.Dictionary["data"].Array.Length;

                EasyDocumentCreator.SNS.Logger.LOG.Debug(
                    "{0} User Albums Count:{1}",
                    GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), 
                    nNumAlbum);

                if (defaultAlbum)
                {
                    // go to albums tab when navigate directly. 
                    for (int i = 0; nNumAlbum > 0 && i < nNumAlbum; i++)
                    {
                        if (result.Dictionary["data"].Array[i].Dictionary["name"].String.ToString() == facebookAlbumDefaultName)
                        {
                            strAlbumLink = result.Dictionary["data"].Array[i].Dictionary["link"].String;
                            EasyDocumentCreator.SNS.Logger.LOG.Debug(
                                "{0} Default Album Link:{1}",
                                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), 
                                strAlbumLink);
                            break;
                        }
                    }

                    // If no album has the default name, one is created and the list is read again
                    // to get its link.
                    if ((nNumAlbum == 0) || (strAlbumLink == string.Empty))
                    {
                        EasyDocumentCreator.SNS.Logger.LOG.Debug(
                            "{0} Default album not available, creating one",
                            GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

                        Dictionary<string, string> args = new Dictionary<string, string>();
                        args.Add("name", facebookAlbumDefaultName);
                        args.Add("message", facebookDefaultMessage);
                        fb.Post("/me/albums", args);
                        result = fb.Get("/me/albums");
                        nNumAlbum = result.Dictionary["data"].Array.Length;
                        for (int i = 0; nNumAlbum > 0 && i < nNumAlbum; i++)
                        {
                            if (result.Dictionary["data"].Array[i].Dictionary["name"].String.ToString() == facebookAlbumDefaultName)
                            {
                                strAlbumLink = result.Dictionary["data"].Array[i].Dictionary["link"].String;
                                EasyDocumentCreator.SNS.Logger.LOG.Debug(
                                    "{0} Newly created album link:{1}",
                                    GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()),
                                    strAlbumLink);
                                break;
                            }
                        }
                    }
                    // Falls back to the Facebook home page when the album still cannot be found.
                    if (strAlbumLink == string.Empty)
                    {
                        this.uploadBrowser.Navigate(facebookUrl);
                    }
                    else
                    {
                        this.uploadBrowser.Navigate(strAlbumLink);
                    }
                }
                else //process albumUrl
                {
                    // The id sits between "set=a." and the next '.', or the end of the URL. For
                    // ".../set/?set=a.123.456&type=3" the id is "123".
                    int index = albumUrl.IndexOf(albumURL);
                    // If albumURL were missing, index would be -1; callers only pass URLs that
                    // contain it.
                    int begin = index + albumURL.Length;
                    int end = albumUrl.IndexOf('.', begin);                    
                    if (end < 0)
                    {
                        end = albumUrl.Length;
                    }
                    string strId = albumUrl.Substring(begin, end - begin);

                    // The id is accepted only if it matches one of the user's albums; otherwise
                    // m_sCurrAlbum is left unchanged.
                    for (int n = 0; n < nNumAlbum; n++)
                    {
                        if (result.Dictionary["data"].Array[n].Dictionary["id"].String == strId)
                        {
                            this.m_sCurrAlbum = strId;
                            break;
                        }
                    }
                }

                // Reached in both modes once no API exception occurred; other exception types,
                // such as a missing key, are not caught here.
                this.m_bLoggedIn = true;
            }
            catch (Facebook.FacebookAPIException exApi)
            {
                // A Graph failure leaves the user logged out and reports a mapped error code.
                this.m_bLoggedIn = false;
                EasyDocumentCreator.SNS.Logger.LOG.Debug(
                    "{0} Exception message:{1}",
                    GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), 
                    exApi.Message);
                ProcessException(exApi);
            }

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            return;
        }
        #endregion

        #region Event and thread methods
        /// <summary>
        /// Runs on the browser's thread through BeginInvoke. A UInt32 value is a progress
        /// percentage passed to the host; any other value marks a failure.
        /// </summary>
        void OnFacebookPostDone(Object value)
        {
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            try
            {
                if (m_send != null)
                {
                    if (value.GetType() == typeof(UInt32))
                    {
                        m_send.OnChange(CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_SCALE, ref value);
                        UInt32 Value = (UInt32)value;
                        // At 100, or when the user cancelled, the upload is ended as well
                        // finished; otherwise the host is only refreshed.
                        if ((100 == Value) || m_bCancel)
                        {
                            CancelUpload(true);
                            this.uploadBrowser.Refresh();
                        }
                        else
                        { 
                            m_send.Refresh();
                        }
                        
                    }
                    else
                    {
                        // A non-percentage value ends the upload as not well finished.
                        CancelUpload(false);
                        this.uploadBrowser.Refresh();
                    }
                    // The cancel flag is cleared after every notification, so it only covers the
                    // post that was in flight.
                    m_bUploadCanceled = false; 
                }
            }
            catch (Exception ee)
            {
                m_bUploadCanceled = false; 
                m_errorHandler.ReportError(this, ee);
            }

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            return;
        }
        
        /// <summary>
        /// Called when an asynchronous post finishes; it decides between deleting the photo,
        /// continuing with the next file, or ending the upload.
        /// </summary>
        void m_Facebook_PostCompleted(object sender, Facebook.FacebookApiEventArgs e)
        {
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            OnFacebookDoneEvent _delegate = new OnFacebookDoneEvent(OnFacebookPostDone);
            if (m_bUploadCanceled)
            {
                // After a cancel, the photo that just finished is deleted by the id in the
                // response, with a blocking call.
                Facebook.FacebookClient fbClient = new Facebook.FacebookClient(this.m_sToken);
                
                Facebook.JsonObject result = (Facebook.JsonObject)e.GetResultData();
                object fileId;

                if (result.TryGetValue("id", out fileId))
                {
                    fbClient.Delete(fileId.ToString());
                }
            }
            else if (!e.Cancelled)
            {
                // An error is reported and a failure notice is queued, but the loop still goes on
                // to the next file.
                if (e.Error != null)
                {
                    m_errorHandler.ReportError(this, e.Error.Message);
                    this.uploadBrowser.BeginInvoke(_delegate, new Object[] { false });
                }
                // When another file was started, nothing more is sent; the next completion
                // continues the chain.
                if (continueUpload())
                {
                    return;
                }
            }
            else
            {
                // A cancelled post is reported through ProcessException.
                ProcessException(e.Error);
            }
            // Every path that did not return sends 100, which ends the upload in
            // OnFacebookPostDone.
            Object value = (UInt32)100;
            this.uploadBrowser.BeginInvoke(_delegate, new Object[] { value });

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            return;
        }

        protected virtual void navigateToSignedInURL()
        {
            // Empty hook that subclasses may override.
            return;
        }

        /// <summary>
        /// Advances to the next file and starts its upload; returns true when another file was
        /// attempted and false when the list is done or the user cancelled.
        /// </summary>
        protected virtual bool continueUpload()
        {
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()),
                "m_nFileIndex:{0} m_bCancel:{1} m_sFiles.Length:{2}", m_nFileIndex, m_bCancel, m_sFiles.Length);

            OnFacebookDoneEvent _delegate = new OnFacebookDoneEvent(OnFacebookPostDone);
            
            // m_nFileIndex is the index of the current file; it moves forward once per finished
            // post.
            ++m_nFileIndex;
            if ((false == m_bCancel)&&(m_nFileIndex < m_sFiles.Length))
            {
                if (UploadImage((String)m_sFiles.GetValue(m_nFileIndex)))
                {
                    // Progress counts finished files: with 4 files, after the first completes
                    // m_nFileIndex is 1 and the value is 25.
                    Object value = (UInt32)((float)(m_nFileIndex * 100) / m_sFiles.Length);
                    if (m_send != null)
                    {
                        this.uploadBrowser.BeginInvoke(_delegate, new Object[] { value });
                    }
                 }
                return true;
            }

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(
                GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));

            return false;
        }
        #endregion

        #region Additional support functions
        /// <summary>
        /// Maps an exception to a message code for m_errorHandler; every check runs, so when
        /// several match, the last one decides the code.
        /// </summary>
        void ProcessException(Exception ex)
        {
            // Used when no specific exception type matches.
            int nCode = GalviVoResources.IDS_UPLOAD_ERROR;

            if (ex is Facebook.FacebookApiException)
            {
                nCode = GalviVoResources.IDS_HTTP_ERROR_503;
            }
            if (ex is Facebook.FacebookOAuthException)
            {
                nCode = GalviVoResources.IDS_HTTP_ERROR_401;
            }
            if (ex is Facebook.FacebookApiLimitException)
            {
                nCode = GalviVoResources.IDS_EXCEEDED_IMAGE_QUOTA;
            }
            // An API exception whose Type is "Server Error" is reported as a 503.
            if (ex is Facebook.FacebookAPIException && (((Facebook.FacebookAPIException)ex).Type).Equals("Server Error"))
            {
                nCode = GalviVoResources.IDS_HTTP_ERROR_503;
            }

            m_errorHandler.ReportError(this, nCode);
        }
        #endregion
    }
}
