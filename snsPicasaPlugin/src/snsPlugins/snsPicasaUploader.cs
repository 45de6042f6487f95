/*
 * Uploads images to Picasa Web Albums through the Google Data client. An embedded browser drives
 * it: the URLs it visits decide the login state and the target album. ProcessAutorizedURL and
 * ProcessLoggedStateByURL watch navigation. They hand the redirect URL to the base class, record a
 * Picasa album page in m_sCurrAlbum, and clear the token and service on logout. On the first
 * upload, uploadImageImpl builds a PicasaService with an OAuth2 request factory, maps m_sCurrAlbum
 * to an album id, and starts an asynchronous insert that reports back through onGoogleProgress and
 * onGoogleDone. The service, factory and one progress object are reused until ResetToken drops the
 * service, and the service is rebuilt only once auth data is present again.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.IO;
using aldaVel;
using Google.Picasa;
using Google.GData.Photos;
using Google.GData.Client;


namespace snsPlugins
{
    public class snsPicasaUploader : snsBaseGoogleUploader
    {        
        /// <summary>
        /// Used both to navigate after sign-in and, in ProcessAutorizedURL, to recognise the album
        /// list page, which clears the current album.
        /// </summary>
        protected const String googlePicasaAlbums = "https://picasaweb.google.com/lh/myphotos?noredirect=1";
        protected const String googlePicasaAlbumsUrl = "https://picasaweb.google.com/";
        /// <summary>
        /// A Picasa URL that contains this prefix is never taken as a specific album page.
        /// </summary>
        protected const String googlePicasaAlbumsPrefix = "https://picasaweb.google.com/lh";
        protected const String googlePicasaAuthkey = "?authkey=";

        /// <summary>
        /// Created lazily in uploadImageImpl; null means the next upload must fetch a token and
        /// build a new service.
        /// </summary>
        protected PicasaService m_PicasaService;
        protected GOAuth2RequestFactory m_reqPicasaFactory;
        /// <summary>
        /// One progress object is shared by every upload and passed as the async user state, so
        /// CancelAsync can name the insert it stops.
        /// </summary>
        protected GalviVo.UploadProgress m_PicasaFileProgress;
        #region override base SNSBaseWebUploader methods

        public override string GetSNSName()
        {
            return "Picasa";
        }

        public override string GetSNSDescription()
        {
            return "Upload image to Picasa service.";
        }

        public override void Init(WebBrowser browser, GalviVo.CGalviVo send, GalviVo.ErrorHandler errorHandler, Array listOfFiles, string status)
        {
            base.Init(browser, send, errorHandler, listOfFiles, status);
            
        }

        public override bool IsUploadAvailable()
        {
            // All three must hold: auth data present, at least one file queued, and the browser
            // already seen as logged in.
            return (m_googleAuthData != null) && m_sFiles.Length > 0 && m_loggingState == LoginStatus.LOGGED_ID;
        }

        public override void CancelUpload(bool isWellFinished)
        {
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), "isWellFinished:{0}", isWellFinished);
            // Both exist only after the first upload built them, so before that, cancelling just
            // falls through to the base class.
            if ((m_PicasaService != null) && (m_PicasaFileProgress != null)) 
            {
                m_PicasaService.CancelAsync(m_PicasaFileProgress);
            }
            base.CancelUpload(isWellFinished);
            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));
        }

        public override void ResetToken()
        {
 
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));
            // With auth data cleared, uploadImageImpl returns false until new auth data arrives.
            m_googleAuthData = null; 
            m_PicasaService = null;
            m_sCurrAlbum = "";
            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()));
        }

        public override void ProcessAutorizedURL(String sUrl)
        {
            // Index 0 means the URL starts with the redirect address, so it is handed to the base
            // class instead of being checked as a Picasa page.
            int nIndex = sUrl.IndexOf("http://www.docsender.example/edc");
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), "sUrl:{0} index:{1}", sUrl, nIndex);

            if (nIndex == 0)
            {
                base.ProcessAutorizedURL(sUrl);
             }
            else
            {
                nIndex = sUrl.IndexOf(googlePicasaAlbumsUrl);
                if (nIndex == 0)
                {
                    // The album list page means no album is chosen, so uploads go to the default
                    // album.
                    if (sUrl.IndexOf(googlePicasaAlbums) >= 0) 
                    { 
                        m_sCurrAlbum = "";
                    }
                    else if (sUrl.IndexOf(googlePicasaAlbumsPrefix) < 0) 
                    {
                        // Any other Picasa URL outside the prefix is stored as the album URL. It
                        // must match an album's alternate URI exactly later, so a trailing '#' is
                        // removed first.
                        m_sCurrAlbum = sUrl;

                         // RemoveLast '#' symbol from Google Picasa URL
                        if ((m_sCurrAlbum.Length > 0) && (m_sCurrAlbum[m_sCurrAlbum.Length-1] == '#'))
                        {
                            m_sCurrAlbum = m_sCurrAlbum.Substring(0, (m_sCurrAlbum.Length - 1));
                        }
                    }
                    // Any URL under the Picasa root, album or not, marks the user as logged in.
                    m_loggingState = LoginStatus.LOGGED_ID;
                }
                EasyDocumentCreator.SNS.Logger.LOG.Debug("{0} m_loggingState:{1} m_sCurrAlbum:{2}",GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), m_loggingState, m_sCurrAlbum);
            }
           
            // This check runs for every URL, even the redirect URL, so a logout page always wins
            // over the state set above.
            if (IsLoggedOut(sUrl))
            {
                m_loggingState = LoginStatus.LOGGED_OUT;
                ResetToken();
            }

            // After a logout has cleared the token, the sign-in page with elo=1 triggers a token
            // renewal.
            if ((m_loggingState == LoginStatus.LOGGED_OUT) && (m_googleAuthData == null) && sUrl.Contains("accounts.google.com/ServiceLogin?elo=1"))
            {
                RenewAccessToken();
            }

            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), "m_loggingState:{0}", m_loggingState);

        }
        #endregion

        /// <summary>
        /// Returns true once the async insert has started, not when it finishes. Returns false
        /// without auth data or on a GDataRequestException; any other exception, including the one
        /// thrown below, reaches the caller.
        /// </summary>
        protected override bool uploadImageImpl(string s_path, string s_name, byte[] image, string s_content)
        {
            EasyDocumentCreator.SNS.Logger.LOG.MethodEntry(GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), "s_name:{0}", s_name);

            bool bRet = false;
            m_sFileInUpload = s_name;
            if (m_googleAuthData != null)
            {
                try
                {
                    if (m_PicasaService == null)
                    {
                        // A token is fetched only when the service is being built, not on every
                        // upload.
                        ObtainNewGoogleAccessToken();
                        if ((m_googleAuthData == null) || String.IsNullOrEmpty(m_googleAuthData.access_token))
                        {
                            throw new Exception("Unknown error during authentification. Try to go to main menu and make upload again.");
                        }
                        m_PicasaService = new PicasaService("anonymous");

                        Google.GData.Client.OAuth2Parameters parameters = new Google.GData.Client.OAuth2Parameters();
                        parameters.ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com"; 
                        parameters.ClientSecret = "YOUR_CLIENT_SECRET";
                        parameters.AccessType = m_googleAuthData.token_type;
                        parameters.AccessToken = m_googleAuthData.access_token;
                        parameters.RefreshToken = m_googleAuthData.refresh_token;
                        // Expiry counts from this moment: expires_in of 3600 gives one hour from
                        // now, which may be later than the real issue time.
                        parameters.TokenExpiry = DateTime.Now.AddSeconds(m_googleAuthData.expires_in);
                        parameters.TokenType = m_googleAuthData.token_type;

                        m_reqPicasaFactory = new GOAuth2RequestFactory("lh2", googleConsumerName, parameters);
                        m_reqPicasaFactory.AccountType = "google";
                        m_reqPicasaFactory.UseSSL = true;
                        // The timeout is in milliseconds, so 100000 allows 100 seconds per
                        // request.
                        m_reqPicasaFactory.Timeout = 100000;
                        m_PicasaService.RequestFactory = m_reqPicasaFactory;

                        // Handlers are attached only here, while a new service is built, so each
                        // service gets them once.
                        m_PicasaService.AsyncOperationCompleted += onGoogleDone;
                        m_PicasaService.AsyncOperationProgress += onGoogleProgress;

                          m_PicasaFileProgress = new GalviVo.UploadProgress();
                    }

                    // Stays the default album when no album URL is stored or no album matches.
                    String s_album_id = googleDefaultAlbum;

                        if (m_sCurrAlbum.Length > 0)
                        {
                           
                            // Lists the signed-in user's albums on every upload and compares each
                            // alternate URI string with the stored album URL.
                            AlbumQuery aquery = new AlbumQuery(PicasaQuery.CreatePicasaUri("default"));
                             
                            // Retrieve the feed using the AlbumQuery object.
                            Google.GData.Photos.PicasaFeed feed = this.m_PicasaService.Query(aquery);

                            // Look for the album that matches the current album URL.
                            foreach (PicasaEntry entry in feed.Entries)
                            {
                                Album thisAlbum = new Album();
                                thisAlbum.AtomEntry = entry;
                               
                                String sAlbUri = entry.AlternateUri.ToString();

                                if (sAlbUri == m_sCurrAlbum)
                                {
                                    s_album_id = thisAlbum.Id;
                                    break;
                                }
                            }
                        }   
                        
                        Uri postUri = new Uri(PicasaQuery.CreatePicasaUri("default", s_album_id));
                        EasyDocumentCreator.SNS.Logger.LOG.Debug("{0} postUri:{1} s_album_id:{2}", GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), postUri.ToString(), s_album_id);

                        PhotoEntry newEntry = new PhotoEntry();
                        newEntry.Summary.Text = s_name;
                        // The image bytes are wrapped in a stream, and s_content is passed as the
                        // media content type.
                        newEntry.MediaSource = new MediaFileSource(new MemoryStream(image), s_name, s_content);

                        // These fields are overwritten each time, so the shared object describes
                        // only the latest upload.
                        m_PicasaFileProgress.file = s_name;
                        m_PicasaFileProgress.path = s_path;
                        m_PicasaFileProgress.percent = 0;
                        // Returns at once; the result arrives later through onGoogleDone.
                        m_PicasaService.InsertAsync(postUri, newEntry, m_PicasaFileProgress);
                        bRet = true;
                       
                }
                catch (GDataRequestException webex)
                {
                    EasyDocumentCreator.SNS.Logger.LOG.Debug("{0} Exception Message:{1}",GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), webex.Message);
                    processException(webex);
                }

            }
            EasyDocumentCreator.SNS.Logger.LOG.MethodExit(GetCompleteFunctionName(System.Reflection.MethodBase.GetCurrentMethod()), "bRet:{0}", bRet);
            return bRet;
        }

        #region class helpers

 

        protected override Bitmap getIconAssembly()
        {
            return (snsPicasaPlugin.Properties.Resources.sns_logo_picasa_small);
        }

        protected override void navigateToSignedInURL()
        {
            uploadBrowser.Navigate(googlePicasaAlbums);
        }

        /// <summary>
        /// State moves INITIAL to TRIED_IN to LOGGED_ID to LOGGED_OUT, and back to INITIAL when the
        /// login page reappears.
        /// </summary>
        protected override void ProcessLoggedStateByURL(String urlIncoming)
        {
            // Each check reads the state from before this call, so one URL moves the state at most
            // one step. For example, INITIAL plus an lh/myphotos URL gives TRIED_IN, and the next
            // such URL gives LOGGED_ID.
            LoginStatus newState = m_loggingState;
            if (m_loggingState == LoginStatus.INITIAL)
            {
                if (urlIncoming.Contains("lh/myphotos"))
                {
                    newState = LoginStatus.TRIED_IN;
                }
                // If a URL matches both checks while INITIAL, this one wins and the state goes
                // straight to LOGGED_ID.
                if (urlIncoming.Contains(PicasaLoginSuccess))
                {
                    newState = LoginStatus.LOGGED_ID;
                }
            }
            if ((m_loggingState == LoginStatus.TRIED_IN) && urlIncoming.Contains("lh/myphotos"))
            {
                newState = LoginStatus.LOGGED_ID;
            }
            if ((m_loggingState == LoginStatus.LOGGED_ID) && urlIncoming.Contains("/accounts/Logout"))
            {
                newState = LoginStatus.LOGGED_OUT;
                // Clearing the auth data enables the renewal branch below when the sign-in page
                // shows up later.
                m_googleAuthData = null;
            }
            if ((m_loggingState == LoginStatus.LOGGED_OUT) && (m_googleAuthData == null) && urlIncoming.Contains("accounts.google.com/ServiceLogin?elo=1"))
            {
                RenewAccessToken();
                newState = LoginStatus.INITIAL;
                // Builds the OAuth2 authorization URL from the base pattern, with Docs and Picasa
                // scopes, the redirect address and the client id. It then restarts the login in
                // the browser.
                String sAuthUrl = String.Format(googleO2AuthEndPointPattern, "https://docs.google.com/feeds+https://picasaweb.google.com/data", "http://www.docsender.example/edc", "YOUR_CLIENT_ID.apps.googleusercontent.com");
                uploadBrowser.Navigate(sAuthUrl);
            }
            if (newState != m_loggingState)
            {
                // The sender is refreshed only on a real state change, so the UI can re-check
                // IsUploadAvailable.
                m_loggingState = newState;
                m_send.Refresh();
            }
        }
        
        #endregion
    }
}
