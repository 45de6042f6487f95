using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection; 
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Windows.Forms;
using EasyDocumentCreator.SNS.Logger;
using GalviVo;
using Google.GData.Client;

namespace aldaVel{
    public abstract class snsBaseGoogleUploader : snsBaseUploader{
        /// <summary> google Consumer key </summary>
        protected const string googleUnregKey = "anonymous";
        /// <summary> google Consumer secret </summary>
        protected const string googleUnregSecret = "anonymous";
        /// <summary> google Consumer name </summary>
        protected const string googleConsumerName = "Easy Document Creator";
        /// <summary> Request url for picasa </summary>
        protected const string googlePicasaRequestUrl = "https://www.google.com/accounts/OAuthGetRequestToken?scope=https://picasaweb.google.com/data&xoauth_displayname=Easy%20Document%20Creator";
        /// <summary> Request url for docs </summary>
        protected const string googleDocsRequestUrl = "https://www.google.com/accounts/OAuthGetRequestToken?scope=https://docs.google.com/feeds&xoauth_displayname=Easy%20Document%20Creator";        
        /// <summary> Authorize url </summary>
        protected const string googleAuthorizeUrl = "https://www.google.com/accounts/OAuthAuthorizeToken";
        /// <summary> Access url </summary>
        protected const string googleAccessUrl = "https://www.google.com/accounts/OAuthGetAccessToken";
        /// <summary> Defaults to use for the album</summary>
        protected const string googleDefaultAlbum = "default";
        /// <summary> key </summary>
        protected const string googleClientID = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";

        /// <summary> secret </summary>
        protected const string googleClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";

        /// <summary> Url to indicate successfull login </summary>
        public const string PicasaLoginSuccess = "accounts.google.com/o/oauth2/postmessageRelay?parent=";

        /// <summary> Url to indicate successfull login </summary>
        public const string googleLoginSuccess = "plus.google.com/u/0/_/notifications/";

        /// <summary> Url to indicate successfull login </summary>
        public const string googleDriveLoginSuccess = "https://docs.google.com/#home";

        /// <summary> Url to indicate login window </summary>
        public const string googleLoginUrl = "plus.google.com/?hl";

        /// <summary> Warning about existing "My Drive" during upload</summary>
        public const string googleDriveWarning = "drive.google.com/drive/?rfd=1#home";

        /// <summary> Validation url part </summary>
        protected const string googleO2TokenValidationUrlPattern = "https://www.googleapis.com/oauth2/v1/tokeninfo?access_token={0}";

        /// <summary> Endpoint for provider auth </summary>
        protected const string googleO2AuthEndPointPattern = "https://accounts.google.com/o/oauth2/auth?scope={0}&state=%2Fprofile&" +
                                                              "redirect_uri={1}&response_type=code&client_id={2}&approval_prompt=force&access_type=offline";

        /// <summary> Url to get the user name by id. </summary>
        protected const string googleUserInfoPattern = "https://www.googleapis.com/oauth2/v1/userinfo?access_token={0}";

        /// <summary> Url part to indicate MyDocs folder </summary>
        protected const string googleFolderUrl = "ddrp=1#folders/";

        /// <summary> key/access for Google after OAuth </summary>
        public OAuth2Parameters m_GoogleOAuthAccessParameters = null;
        
        /// <summary> Current album. </summary>
        protected string m_sCurrAlbum = "";

        /// <summary> Token to use. </summary>
        protected string m_sToken = null;

        /// <summary> Delegate for async initializing. </summary>
        /// <param name="send">The send.</param>
        protected delegate void InitDelegate( CGalviVo send );

        /// <summary>
        /// Authorization Data for Google
        /// </summary>
        protected GoogleAuthData m_googleAuthData = null;

        /// <summary>
        /// The field names match the token endpoint's JSON keys so that a JSON serializer can fill
        /// them.
        /// </summary>
        public class GoogleAuthData
        {
            public string access_token;
            public uint expires_in;
            public string token_type;
            public string refresh_token;
        }

        /// <summary>
        /// Authorization refresh 
        /// </summary>
        public class GoogleAuthRefreshData
        {
            /// <summary>
            /// This has the same fields as GoogleAuthData minus refresh_token, because a refresh
            /// response carries no new refresh token. DataContractJsonSerializer fills the fields
            /// by name.
            /// </summary>
            public string access_token;
            public uint expires_in;
            public string token_type;
        }

        /// <summary> Current logged State. </summary>
        protected LoginStatus m_loggingState = LoginStatus.INITIAL;

        /// <summary>
        /// Initializes the specified web browser.
        /// </summary>
        /// <param name="browser">The web browser.</param>
        /// <param name="send">The send.</param>
        /// <param name="errorHandler">The error handler.</param>
        /// <param name="listOfFiles">The list of files.</param>
        /// <param name="status">The status.</param>
        public override void Init(System.Windows.Forms.WebBrowser browser, CGalviVo send, ErrorHandler errorHandler, 
                                         Array listOfFiles, string status ){
            base.Init(browser,  send,  errorHandler,  listOfFiles,  status );
            // The plug-in initialises on a thread-pool thread, so Init returns before the token is
            // reset and the login page is requested.
            InitDelegate sc = new InitDelegate( this.InitPlugin );
            sc.BeginInvoke(send, null, null);
        }

        /// <summary>
        /// Renews the access token by login to receive http request token.
        /// </summary>
        public virtual void RenewAccessToken(){
            LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()), "m_loggingState:{0}", m_loggingState);

            // This raises the per-host connection limit for the whole process, not only for this
            // plug-in.
            ServicePointManager.DefaultConnectionLimit = 10000;
            // With no auth data the user goes through browser consent. Otherwise the existing
            // token is used and the user goes straight to the signed-in page.
            if (m_googleAuthData == null){
                string sScope = "https://www.googleapis.com/auth/drive https://picasaweb.google.com/data https://www.googleapis.com/auth/plus.me";
                // m_GoogleOAuthAccessParameters must already exist here. InitPlugin creates it
                // before calling this method.
                m_GoogleOAuthAccessParameters.ClientId = googleClientID;
                m_GoogleOAuthAccessParameters.ClientSecret = googleClientSecret;
                m_GoogleOAuthAccessParameters.Scope = sScope;
                m_GoogleOAuthAccessParameters.RedirectUri = "http://www.docsender.example/edc";
                m_GoogleOAuthAccessParameters.ResponseType = "code";
                m_GoogleOAuthAccessParameters.ApprovalPrompt = "force";
                m_GoogleOAuthAccessParameters.AccessType = "offline";

                // The requested scope covers Drive, Picasa and the profile in one consent.
                string sAddress = OAuthUtil.CreateOAuth2AuthorizationUrl(m_GoogleOAuthAccessParameters);
                LOG.Debug("{0} gAccessURL:{1}", GetCompleteFunctionName(MethodBase.GetCurrentMethod()), sAddress);
                NavigateTo(sAddress);

            }else{
                navigateToSignedInURL();
            }

            LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
        }

        /// <summary>
        /// Inits the plugin.
        /// </summary>
        public void InitPlugin( CGalviVo send){
            LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));

            // Old tokens and the current folder are cleared before the new parameters object is
            // built. RenewAccessToken then always takes the browser consent path.
            ResetToken();

            m_loggingState = LoginStatus.INITIAL;
            m_send.StopProgress();

            // Initialize request 
            m_GoogleOAuthAccessParameters = new OAuth2Parameters();
           
            RenewAccessToken();
            LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
        }
        
       /// <summary>
       /// Resets the token.
       /// </summary>
        public override void ResetToken(){
            LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
            m_googleAuthData = null;

            m_sCurrAlbum = "";
            LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
        }

        /// <summary>
        /// Processes the authorized URL.
        /// </summary>
        /// <param name="sUrl">The URL.</param>
        public override void ProcessAutorizedURL(string sUrl){
            // Only a redirect back to this URI counts as the end of the OAuth consent step. It
            // must stay identical to the RedirectUri set in RenewAccessToken and to the one in
            // ProcessLoggedStateByURL.
            int index = sUrl.IndexOf("http://www.docsender.example/edc");
            LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()),"sUrl:{0} index:{1} m_loggingState:{2}", sUrl,index,m_loggingState);

            if (index == 0){
                m_sCurrAlbum = "";
                string sFind = "code=";
                
                int start = sUrl.IndexOf(sFind);
                if (start > -1){                     
                    // Everything after "code=" up to the end of the URL is taken as the code,
                    // including any parameters that follow it.
                    string accessCode = sUrl.Substring(start + sFind.Length);

                    m_GoogleOAuthAccessParameters.AccessCode = accessCode;

                    try{
                        // This exchanges the code for tokens inside the parameters object, and the
                        // values are then copied into m_googleAuthData.
                        OAuthUtil.GetAccessToken(m_GoogleOAuthAccessParameters);
                        m_googleAuthData = new GoogleAuthData();

                        m_googleAuthData.access_token = m_GoogleOAuthAccessParameters.AccessToken;
                        m_googleAuthData.token_type = m_GoogleOAuthAccessParameters.TokenType;
                        m_googleAuthData.refresh_token = m_GoogleOAuthAccessParameters.RefreshToken;
                        // If no refresh token came back, this call throws a
                        // NullReferenceException. That exception, like a failed exchange, is
                        // caught below and reported to the error handler.
                        m_googleAuthData.refresh_token.ToString();
                    }catch (Exception e){
                        LOG.Debug("{0} Exception Message:{1}", GetCompleteFunctionName(MethodBase.GetCurrentMethod()), e.Message);
                        m_errorHandler.ReportError( this, e);
                    }                    
                   
                    // The state becomes logged in even when copying the tokens threw.
                    m_loggingState = snsBaseGoogleUploader.LoginStatus.LOGGED_ID;
                    LOG.Debug("{0} m_loggingState:{1}", GetCompleteFunctionName(MethodBase.GetCurrentMethod()), m_loggingState);

                    navigateToSignedInURL();

                }else{
                    NavigateToBlank();
                }
            }

            //My Docs? Folder is loaded when changing url!
            int folder = sUrl.IndexOf(googleFolderUrl);
            if (folder >= 0){
                int numStart = folder + googleFolderUrl.Length;
                m_sCurrAlbum = sUrl.Substring(numStart);
            }
            //My Docs - root?
            if (sUrl.IndexOf("my-drive") >= 0){
                m_sCurrAlbum = "";
            }

            if (IsLoggedOut(sUrl)){
                m_loggingState = LoginStatus.LOGGED_OUT;
                ResetToken();
            }
            LOG.Debug("{0} m_loggingState:{1} m_sCurrAlbum:{2}",GetCompleteFunctionName(MethodBase.GetCurrentMethod()), m_loggingState,m_sCurrAlbum);

            // A new consent flow starts only on the sign-in page shown after a logout, and only
            // once the tokens are cleared.
            if (m_loggingState.Equals(LoginStatus.LOGGED_OUT) && m_googleAuthData == null && sUrl.Contains("accounts.google.com/ServiceLogin?elo=1")){
                RenewAccessToken();
            }
            LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()), "m_loggingState:{0}", m_loggingState);

        }

        /// <summary>
        /// Tries to load the google token from from the system properties.
        /// </summary>
        protected bool TryLoadGoogleTokenFromProperties(){
            Object value = 0;

            // A stored refresh token is loaded only when no auth data exists yet. A return value
            // of 0 from Read is treated as success.
            if ((m_googleAuthData == null) && (m_send.Read(CGalviVo.EDCPR_BOOT_SAVE_GOOGLEDOCS_REFRESH_TOKEN, ref value, IntPtr.Zero ) == 0u)){
                m_googleAuthData = new GoogleAuthData();
                // Only the refresh token is filled in. The access token stays null until
                // ObtainNewGoogleAccessToken succeeds.
                m_googleAuthData.refresh_token = value.ToString();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Obtains a new google access token with the refresh token saved in the system properties.
        /// </summary>
        /// <returns></returns>
        protected bool ObtainNewGoogleAccessToken(){
            LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));

            bool res = false;

            if (m_googleAuthData != null){
                string refreshPayload = 
                                     "client_id={0}&client_secret={1}&refresh_token={2}&grant_type=refresh_token";
                // Each value is URL-encoded because the body is sent as
                // application/x-www-form-urlencoded.
                string payload = string.Format(refreshPayload, HttpUtility.UrlEncode(googleClientID), 
                                                                         HttpUtility.UrlEncode(googleClientSecret), 
                                                                         HttpUtility.UrlEncode(m_googleAuthData.refresh_token));
                try{
                    HttpWebRequest tokRequest = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/token");
                    
                    tokRequest.Method = "POST";
                    byte[] postBytes = Encoding.UTF8.GetBytes(payload);
                    tokRequest.ContentType = "application/x-www-form-urlencoded";
                    tokRequest.ContentLength = postBytes.Length;
                    using (Stream requestStream = tokRequest.GetRequestStream()){
                        // Send the refresh token and other required info as post request
                        requestStream.Write(postBytes, 0, postBytes.Length);
                        requestStream.Close();
                       


                        // Get the response
                        WebResponse tokResponse = tokRequest.GetResponse();
                        using ( Stream responseStream = tokResponse.GetResponseStream()){
                        

                            // Get the response stream into a reader
                            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(GoogleAuthRefreshData));

                            try{
                                // Read the json response à la .NET
                                GoogleAuthRefreshData gr = ser.ReadObject(responseStream) as GoogleAuthRefreshData;
                                m_googleAuthData.access_token = gr.access_token;
                                m_googleAuthData.expires_in = gr.expires_in;
                                m_googleAuthData.token_type = gr.token_type;

                                // Remember that we've already got a new access token - this is essentially what we want from the refresh token
                                res = true;
                            }catch ( Exception ){
                                // There's something wrong with the refresh token, prompt for renew of Remember Me -option
                            }
                        }
                    }
                }catch (Exception ex){
                    // Network and HTTP failures, including error status codes from GetResponse,
                    // are reported to the error handler. Parse failures above are not.
                    m_errorHandler.ReportError( this, ex);
                }
            }
            // Any failure drops the auth data. The next RenewAccessToken then falls back to the
            // browser consent flow.
            if (!res){
                m_googleAuthData = null;
            }
            LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()), "res:{0}",res);
            return res;
        }


        /// <summary>
        /// Called when a google request is done.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Google.GData.Client.AsyncOperationCompletedEventArgs"/> instance containing the event data.</param>
        protected void onGoogleDone(object sender, AsyncOperationCompletedEventArgs e){
           LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()), "m_bCancel:{0}", m_bCancel);
            if(!m_bCancel){
                if (e.Error != null){
                    // A failed file is reported and ends the whole batch; the remaining files are
                    // not tried.
                    processException(e.Error);
                    CancelUpload(false);
                    uploadBrowser.Refresh();
                    return;

                }else{
                    // A true result means the next file is in flight, so the upload must stay
                    // open. A false result means every file is done, and CancelUpload(true) ends
                    // it as a success.
                    if (continueUpload()){                        
                        return;
                    }
                    CancelUpload(true);
                    uploadBrowser.Refresh();
                    return;
                }

            }else{
                CancelUpload(false);
                uploadBrowser.Refresh();
            }
            LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
        }

        /// <summary>
        /// Called when a google request is progressing.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Google.GData.Client.AsyncOperationProgressEventArgs"/> instance containing the event data.</param>
        protected void onGoogleProgress(object sender, AsyncOperationProgressEventArgs e){
            float fileCount = m_sFiles.Length;
            // m_nFileIndex holds the index of the file now uploading. Each file is worth
            // 100/fileCount points. Finished files add m_nFileIndex*100/fileCount and the
            // current file adds its own percent divided by fileCount. For example, 4 files with
            // index 1 at 50% gives 50/4 + 100/4 = 37.5, which the uint cast makes 37.
            object value = (uint)(((uint)e.ProgressPercentage/fileCount) + ((uint)(m_nFileIndex*100) / fileCount) );
            if (m_send != null){
                m_send.OnChange( CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_SCALE, ref value);
            }
        }

        /// <summary>
        /// Navigates to the my documents.
        /// </summary>
        protected virtual void navigateToSignedInURL(){            
        }

        /// <summary>
        /// Continues the upload with next file.
        /// </summary>
        /// <returns></returns>
        protected virtual bool continueUpload(){
            LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()), "m_nFileIndex:{0}", m_nFileIndex);
            // The index moves on before the bounds check. Past the last file it equals
            // m_sFiles.Length and the method returns false, which the caller takes as "all files
            // done".
            m_nFileIndex++;
            if (( m_bCancel == false) && ( m_nFileIndex < m_sFiles.Length)){
                if ( UploadImage( (string)m_sFiles.GetValue(m_nFileIndex)) ){
                    // This is the bar value once file m_nFileIndex has started. With 4 files and
                    // index 2 it is 2*100/4 = 50.
                    object value = (uint)(((float)(m_nFileIndex*100) / m_sFiles.Length));
                    if ( m_send != null ){
                        m_send.OnChange( CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_SCALE, ref value);
                        m_send.Refresh();
                    }
                }
                // This returns true whenever another file was attempted, even if UploadImage
                // returned false. The caller then waits for the next completion event instead of
                // closing the upload.
                return true;
            }

        	LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
        	return false;
        }

        /// <summary>
        /// Processes the exception (from Google).
        /// </summary>
        /// <param name="ex">The ex.</param>
        protected void processException(Exception ex){
            int err;
            LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
            LOG.Debug("{0} Exception Message:{1}", GetCompleteFunctionName(MethodBase.GetCurrentMethod()), ex.Message);

            // Any exception outside the LoggedException family keeps this default code.
            // ServiceUnavailableException is tested before the general authentication case so it
            // gets its own code.
            err = GalviVoResources.IDS_UPLOAD_ERROR;//CSUPLOAD_FAIL Reason:: you Need to login 
            //Special errorhandling as Google has some generic Errors. We first try to find concrete (Authentication) errors and
            //  on fail get more generic ones.
            if (ex is LoggedException){
                if(ex is AuthenticationException){
                    if (ex is ServiceUnavailableException){
                        err = GalviVoResources.IDS_HTTP_ERROR_503; //CSUPLOAD_FAIL Reason:: Not available
                    }else if( ex is CaptchaRequiredException){
                            //this is expected by Google, needs to be displayed in Browser to get further data from User! (zeichkey/image of captcha must be saved
                            // to allow continued login)
                            return;
                    }else{
                        err = GalviVoResources.IDS_HTTP_ERROR_401; //CSUPLOAD_FAIL Reason:: Login wrong
                    }
                    
                }
                // This test runs after the authentication branch, so it overrides any code set
                // there when the exception is also a GDataRequestException.
                if (ex is GDataRequestException){
                    err = GalviVoResources.IDS_HTTP_ERROR_403; //CSUPLOAD_FAIL Network error
                }
            }
            m_errorHandler.ReportError( this, err);
            LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
        }

        /// <summary>
        /// Processes the state of the logged URL.
        /// </summary>
        /// <param name="urlIncoming">The URL incoming.</param>
        protected virtual void ProcessLoggedStateByURL(string urlIncoming){
            // The new state is worked out against the state from before this call and stored once
            // at the end. A change of state also refreshes the sender.
            snsBaseGoogleUploader.LoginStatus newStatus = this.m_loggingState;

            if (this.m_loggingState.Equals(snsBaseGoogleUploader.LoginStatus.INITIAL)){
                if (urlIncoming.Contains("ServiceLoginAuth") || urlIncoming.Contains("accounts.google.com/o/oauth2/auth")){
                    newStatus = snsBaseGoogleUploader.LoginStatus.TRIED_IN;
                }                   
            }
            // The state moves to logged in only from TRIED_IN, so a docs.google.com URL seen
            // before any login attempt changes nothing.
            if (this.m_loggingState.Equals(snsBaseGoogleUploader.LoginStatus.TRIED_IN) && urlIncoming.Contains("docs.google.com")){
                newStatus = snsBaseGoogleUploader.LoginStatus.LOGGED_ID;
            }

            if (IsLoggedOut(urlIncoming)){
                newStatus = snsBaseGoogleUploader.LoginStatus.LOGGED_OUT;
                m_googleAuthData = null;
            }

            // This tests the stored state, not newStatus. A logout found in this call therefore
            // restarts the consent flow only on a later call.
            if (this.m_loggingState.Equals(snsBaseGoogleUploader.LoginStatus.LOGGED_OUT) && this.m_googleAuthData == null){                
                newStatus = snsBaseGoogleUploader.LoginStatus.INITIAL;

                // The redirect URI here must match the one ProcessAutorizedURL looks for.
                string sAddress = string.Format(googleO2AuthEndPointPattern, "https://docs.google.com/feeds+https://picasaweb.google.com/data", "http://www.docsender.example/edc", googleClientID);
                NavigateTo( sAddress );

            }
            if (!newStatus.Equals(this.m_loggingState)){
               this.m_loggingState = newStatus;
               m_send.Refresh();
            }
        }


        /// <summary> Current Logging state. </summary>
        public enum LoginStatus{
            /// <summary>
            /// INITIAL is 0, so it is also the default value of a LoginStatus field.
            /// </summary>
            INITIAL = 0,
            TRIED_IN = 1,
            LOGGED_ID = 2,
            LOGGED_OUT = 3,
            DICONNECTED = 4,
        }

    }
}
