/*
 * Uploads images to Twitter from an embedded browser, and handles the OAuth sign-in that must come
 * first. The abstract base runs InitPlugin off the caller's thread to check connectivity, then
 * either reuses a verified stored access token or starts a new request-token authorization.
 * ProcessAutorizedURL watches browser navigations to catch the callback verifier, exchange it for
 * an access token and persist it through m_send. The derived class posts each file as a signed
 * multipart request. WebClient completion events then chain to continueUpload for the next index
 * in m_sFiles, or to finilizeUpload, with m_nFileIndex, m_bCancel and m_twitAccessToken as the
 * shared state.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Reflection;

using GalviVo;

using Twitterizer;

namespace aldaVel
{
    /*
    * sns broadcast plugin base class for Twitter
    */
    public abstract class snsBaseTwitterUploader : snsBaseUploader
    {
        /** Twitter link actions */
        protected const string twitConsumerKey      = "YOUR_TWITTER_CONSUMER_KEY";
        protected const string twitConsumerSecret   = "YOUR_TWITTER_CONSUMER_SECRET";
        /// <summary>
        /// The {0} placeholder takes the signed-in user's screen name, which navigateToSignedInURL
        /// and the stored-token branch of InitPlugin supply.
        /// </summary>
        protected const string twitSignedInUrlPattern = "https://twitter.com/#!/{0}/media/grid";
        
        protected const string twitPostedUrl        = "https://www.twitter.com";
        /// <summary>
        /// Matched as a substring of any navigated URL in ProcessAutorizedURL, where it signals
        /// that the user refused authorization.
        /// </summary>
        protected const string edcCallbackUrlDenied = "www.edc-vendor.example/edc?denied";
        /// <summary>
        /// Host name passed to the HttpAPILayer connection checks in InitPlugin and
        /// IsUploadAvailable.
        /// </summary>
        protected const string twitterUrl           = "www.twitter.com";
        /// <summary>
        /// Default status text, used by uploadImageImpl only when m_status is empty.
        /// </summary>
        protected const string twitMessage          = "The image is uploaded by Easy Document Creator application";
        
        /// <summary>
        /// Lets InitPlugin be started with BeginInvoke, so its network calls run on a thread-pool
        /// thread rather than the caller's.
        /// </summary>
        protected delegate void InitDelegate(CGalviVo send);

        /** Twitter internal variables and objects */
        protected Twitterizer.OAuthTokenResponse m_twitRequestToken;
        /// <summary>
        /// Null means "not signed in", and almost every branch tests it. It is set by
        /// TryLoadTwitterTokenFromProperties or the verifier exchange, and cleared when offline, on
        /// logout or by ResetTwitterToken.
        /// </summary>
        protected Twitterizer.OAuthTokenResponse m_twitAccessToken;
        /// <summary>
        /// Created lazily by the first uploadImageImpl call and reused for later files, so its two
        /// event handlers are attached only once.
        /// </summary>
        protected System.Net.WebClient            m_twitWebClient;

        /// <summary>
        /// base.Init runs first so m_send and the browser fields are set before InitPlugin reads
        /// them. InitPlugin is then started asynchronously, so Init returns before any network
        /// check finishes.
        /// </summary>
        public override void Init(System.Windows.Forms.WebBrowser browser, CGalviVo send, ErrorHandler errorHandler, Array listOfFiles, string status)
        {
            base.Init(browser, send, errorHandler, listOfFiles, status);

            InitDelegate startInitPlugin = new InitDelegate(InitPlugin);
            startInitPlugin.BeginInvoke(send, null, null);
        }

        /** 
          * Initialize plugin 
          */
        public void InitPlugin(CGalviVo send)
        {
            // The three connectivity states are checked in order. With no connection it shows
            // offline information; if the host is reachable but not accessible it navigates to the
            // host; only after both checks pass does token handling run. In every failing case the
            // in-memory token is dropped.
            if (!HttpAPILayer.IsConnectionAvailable(twitterUrl))
            {
                NavigateToOfflineInformation();
                m_twitAccessToken = null;
                m_send.Refresh();
            }
            else if (!HttpAPILayer.IsConnectionAccessible(twitterUrl))
            {
                NavigateTo(twitterUrl);
                m_twitAccessToken = null;
                m_send.Refresh();
            }
            else if (m_twitAccessToken == null)
            {
                //if null - Authorize the user in Twitter. Including from token service
                if (TryLoadTwitterTokenFromProperties())
                {
                    if (CheckCurrentTwitterAccessToken())
                    {
                        NavigateTo(String.Format(twitSignedInUrlPattern, m_twitAccessToken.ScreenName.ToString()));
                        return;
                    }
                    else
                    {
                        ResetTwitterToken();
                    }
                }

                // Starts as blankUrl so the NavigateTo below still has a target if getting the
                // request token throws.
                System.Uri twitUri = new System.Uri(blankUrl);
                try
                {
                    //Send request to get the request token
                    m_twitRequestToken = Twitterizer.OAuthUtility.GetRequestToken(twitConsumerKey, twitConsumerSecret, "http://www.edc-vendor.example/edc");
                    twitUri = Twitterizer.OAuthUtility.BuildAuthorizationUri(m_twitRequestToken.Token);
                }
                catch
                {
                    m_twitAccessToken = null;
                    NavigateToBlank();
                }
                // Runs on both paths. After a failure the catch has already navigated blank, and
                // this navigates to blankUrl again.
                NavigateTo(twitUri);
            }
            else //Yes - Show twitte image list
            {
                // A token is already held in memory, so no authorization is needed.
                NavigateTo(twitPostedUrl);
            }
        }

        /** 
          * Stop upload to SNS
          * @param isWellFinished false if was canceled, true if all images are sent
          */
        public override void CancelUpload(bool isWellFinished)
        {
            if (m_twitWebClient != null)
            {
                m_twitWebClient.CancelAsync();
            }

            if(!isWellFinished)
            {
                uploadBrowser.Stop();
            }
            base.CancelUpload(isWellFinished);
        }

        /** 
          * URL change on internal WebBrowser on SNS-plugin UI
          * 
          * @param sUrl : the url which has been navigated
          */
        public override void ProcessAutorizedURL(string sUrl)
        {
            // Canceled by the user. Request a new request token
            if (sUrl.IndexOf(edcCallbackUrlDenied) >= 0)
            {
                try
                {
                    // On a denial a new request token is fetched and the authorization page
                    // reopened, and the method returns. If that fails, the request token is
                    // cleared and the remaining checks still run on the same URL.
                    m_twitRequestToken = Twitterizer.OAuthUtility.GetRequestToken(twitConsumerKey, twitConsumerSecret, "http://www.edc-vendor.example/edc");
                    NavigateTo(Twitterizer.OAuthUtility.BuildAuthorizationUri(m_twitRequestToken.Token));
                    return;
                }
                catch
                {
                    m_twitRequestToken = null;
                    NavigateToBlank();
                }
            }

            // Checking if the user has granted the application access to their twitter account
            var twitVerifierIndex = sUrl.IndexOf("http://www.edc-vendor.example/edc");
            if (twitVerifierIndex >= 0)
            {
                twitVerifierIndex = sUrl.IndexOf(oauthVerifier, twitVerifierIndex + 1);
                if (twitVerifierIndex >= 0)
                {
                    // The verifier is exchanged only while no access token is held, so a repeated
                    // navigation to the callback URL does not request a second token.
                    if (m_twitAccessToken == null)
                    {
                        //Parse the returned url and extract the verifier code
                        var twitVerifierIndexEnd = sUrl.IndexOf("&", twitVerifierIndex + 1);
                        // Takes the text from the end of the marker up to the next '&', or to the
                        // end of the string. For example, with the marker at index 40, a marker
                        // length of 16 and '&' at 60, this gives Substring(56, 4).
                        var twitVerifier = sUrl.Substring(twitVerifierIndex + oauthVerifier.Length, (twitVerifierIndexEnd < 0 ? sUrl.Length : twitVerifierIndexEnd) - twitVerifierIndex - oauthVerifier.Length);

                        //Now make a request for the access token using the request token and the verifier
                        m_twitAccessToken = Twitterizer.OAuthUtility.GetAccessToken(twitConsumerKey, twitConsumerSecret, m_twitRequestToken.Token, twitVerifier);

                        // Persists token, secret, screen name and user id in the same order that
                        // TryLoadTwitterTokenFromProperties reads them back.
                        if (m_send != null)
                        {
                            object twitTokenToSave = m_twitAccessToken.Token.ToString();
                            m_send.Write(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_TOKEN, ref twitTokenToSave);

                            twitTokenToSave = m_twitAccessToken.TokenSecret.ToString();
                            m_send.Write(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_SECRET, ref twitTokenToSave);

                            twitTokenToSave = m_twitAccessToken.ScreenName.ToString();
                            m_send.Write(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_SCREENNAME, ref twitTokenToSave);

                            // Twitter user ids are 64-bit, so the id is kept as a long.
                            twitTokenToSave = (long)m_twitAccessToken.UserId;
                            m_send.Write(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_USERID, ref twitTokenToSave);
                        }
                    }
                    
                    // A no-op in the base class; snsTwitterUploader overrides it to open the
                    // user's media page.
                    navigateToSignedInURL();
                }
                else
                {
                    // The callback URL came back without a verifier, so the browser is cleared.
                    NavigateToBlank();
                }
            }

            // A URL containing "sessions" either restarts sign-in asynchronously when no token is
            // held, or moves on to the posted page when one is.
            if (sUrl.IndexOf("sessions") >= 0)
            {
                if (m_twitAccessToken == null)
                {
                    var startInitPlugin = new InitDelegate(InitPlugin);
                    startInitPlugin.BeginInvoke(m_send, null, null);
                }
                else
                {
                    uploadBrowser.Navigate(twitPostedUrl);
                }
            }
            
            // On logout the in-memory token and all four stored values are cleared, so the next
            // InitPlugin starts a new authorization.
            if (IsLoggedOut(sUrl))
            {
                m_twitAccessToken = null;
                ResetTwitterToken();
            }
        }
        
        /** 
          * Try to get Twitter Access token from settings
          */
        protected bool TryLoadTwitterTokenFromProperties()
        {
            // Serves as the ref buffer for all four reads. Its initial int value fails the string
            // check if the first read leaves it unchanged.
            object token = 0;
            var nullValue = new IntPtr();
            try
            {
                if (m_send.Read(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_TOKEN, ref token, nullValue) == 0)
                {
                    OAuthTokenResponse tkn = new OAuthTokenResponse();
                    string stringValue = "";

                    // True when token's runtime type accepts a string instance, which in practice
                    // means the read value is a string.
                    if (token.GetType().IsInstanceOfType(stringValue))
                    {
                        stringValue = (string)token;
                        if (stringValue.Length > 0)
                        {
                            tkn.Token = stringValue;
                            if (m_send.Read(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_SECRET, ref token, nullValue) == 0 &&
                                token.GetType().IsInstanceOfType(stringValue))
                            {
                                stringValue = (string)token;
                                tkn.TokenSecret = stringValue;
                                if (m_send.Read(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_SCREENNAME, ref token, nullValue) == 0 &&
                                    token.GetType().IsInstanceOfType(stringValue))
                                {
                                    tkn.ScreenName = (string)token;
                                    if (m_send.Read(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_USERID, ref token, nullValue) == 0)
                                    {
                                        // The id was saved as a long; it is read back through its
                                        // string form into the decimal UserId.
                                        tkn.UserId = Convert.ToDecimal(token.ToString());
                                        m_twitAccessToken = tkn;
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            { }
            return false;
        }

        /** 
          * Check Twitter Access token with Twitter to be sure is valid
          * internal
          */
        protected bool CheckCurrentTwitterAccessToken()
        {
            try
            {
                OAuthTokens credentials = new OAuthTokens();

                credentials.ConsumerKey = twitConsumerKey;
                credentials.ConsumerSecret = twitConsumerSecret;
                credentials.AccessToken = m_twitAccessToken.Token.ToString();
                credentials.AccessTokenSecret = m_twitAccessToken.TokenSecret.ToString();
                
                return TwitterAccount.VerifyCredentials(credentials).Result == RequestResult.Success;
            } 
            catch (Exception)
            {
                // Failed to verify token
            }
            
            return false;
        }

        /** 
          * Reset Twitter Access Tocken
          * internal
          */
        protected void ResetTwitterToken()
        {
            // Writes empty strings to the three string slots and 0 to the user id, which
            // TryLoadTwitterTokenFromProperties then treats as no stored token.
            object twitTokenToSave = String.Empty;
            m_send.Write(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_TOKEN, ref twitTokenToSave);
            m_send.Write(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_SECRET, ref twitTokenToSave);
            m_send.Write(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_SCREENNAME, ref twitTokenToSave);
            twitTokenToSave = 0;
            m_send.Write(CGalviVo.EDCPR_BOOT_SAVE_TWITTER_USERID, ref twitTokenToSave);

            m_twitAccessToken = null;
        }

        /// <summary>
        /// Three outcomes. A cancelled upload finalizes. An error is reported when it has a
        /// message, then the upload is cancelled and the browser refreshed, with no finalize. A
        /// success asks continueUpload to start the next file, and finalizes only when none is
        /// started.
        /// </summary>
        protected virtual void m_twitWebClient_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                if (e.Error != null)
                {
                    if (!String.IsNullOrEmpty(e.Error.Message))
                    {
                        m_errorHandler.ReportError(this, e.Error);
                    }

                    CancelUpload(false);
                    uploadBrowser.Refresh();
                    return;
                }
                else
                {
                    if (continueUpload())
                    {
                        return;
                    }
                }
            }

            finilizeUpload();
        }

        protected virtual void m_twitWebClient_UploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            float mFileOffset = (float)m_sFiles.Length;
            // Each file gets an equal share of the bar. For example, with 4 files, the second file
            // (m_nFileIndex 1) at 50% gives 50/4 + 100/4 = 37.5, truncated to 37.
            object iPersent = (uint)(e.ProgressPercentage / mFileOffset + (m_nFileIndex * 100) / mFileOffset);
            // Only percentages in 0..100 are forwarded to m_send.
            if(m_send != null && e.ProgressPercentage >= 0 && e.ProgressPercentage <= 100)
            {
                m_send.OnChange(CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_SCALE, ref iPersent);
            }
        }

        protected virtual void finilizeUpload()
        {
            // Passing true means the browser is not stopped before the posted page is shown.
            CancelUpload(true);
            NavigateTo(twitPostedUrl);
        }

        protected virtual void navigateToSignedInURL()
        {
            //do nothing in base class
        }
        
        protected virtual bool continueUpload()
        {
            // m_nFileIndex is the index of the file being sent, from which the progress is counted.
            // It is advanced before the bounds check.
            m_nFileIndex++;
            // Returns true whenever the advanced index is still in range and not cancelled,
            // whether or not UploadImage began a request. Progress is sent only when it did.
            if (!m_bCancel && m_nFileIndex < m_sFiles.Length)
            {
                if (UploadImage((string)m_sFiles.GetValue(m_nFileIndex)))
                {
                    // This is progress at the start of file m_nFileIndex. For example, the third of 4
                    // files (index 2) gives 50.
                    object iPercent = (uint)((m_nFileIndex * 100) / m_sFiles.Length);
                    if (m_send != null)
                    {
                        m_send.OnChange(CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_SCALE, ref iPercent); // Progressing
                        m_send.Refresh();
                    }
                    
                }
                return true;
            }
            return false;
        }
    }           // -- end base class -- snsBaseTwitterUploader  

        /*
    * sns broadcast plugin for Twitter
    */
    public class snsTwitterUploader : snsBaseTwitterUploader
    {
        /// <summary>
        /// Also the URI over which the OAuth signature is computed, so the two must match.
        /// </summary>
        protected const string twitterUpdateMediaUrl = "https://api.twitter.com/1.1/statuses/update_with_media.json";
        protected const int twitterMaxFileLimit = 3145000;

        public override string GetSNSName()
        {
            // Returns an empty name when GetLocale reports "Chinese"; otherwise "Twitter".
            if (GetLocale().Equals("Chinese"))
            {
                return String.Empty;
            }
            return "Twitter";
        }

        public override string GetSNSDescription()
        {
            return "Twitter is a microblogging service that enables its users to send and read text-based messages of up to 140 characters, known as \"tweets\".";
        }

        public override void Init(System.Windows.Forms.WebBrowser browser, CGalviVo send, ErrorHandler errorHandler, Array listOfFiles, string status)
        {
            base.Init(browser, send, errorHandler, listOfFiles, status);
        }

        public override bool IsUploadAvailable()
        {
            // Needs a connection, at least one file and an access token.
            return HttpAPILayer.IsConnectionAvailable(twitterUrl) && m_sFiles.Length > 0 && m_twitAccessToken != null && m_sFiles.Length > 0;
        }

        /// <summary>
        /// Builds one multipart/form-data body with a "status" text field and a "media[]" file
        /// field, and starts an asynchronous POST. It returns true once the request is queued; the
        /// result arrives later through the progress and completion handlers.
        /// </summary>
        protected override bool uploadImageImpl(string s_path, string s_name, byte[] image, string s_content)
        {        
            bool bRet = false;

            m_sFileInUpload = s_name;

            if (m_twitWebClient == null)
            {
                //Init structures
                m_twitWebClient = new System.Net.WebClient();
                m_twitWebClient.UploadProgressChanged += new UploadProgressChangedEventHandler(m_twitWebClient_UploadProgressChanged);
                m_twitWebClient.UploadDataCompleted += new UploadDataCompletedEventHandler(m_twitWebClient_UploadDataCompleted);
            }

            // A process-wide setting: later requests through ServicePointManager no longer send an
            // Expect: 100-continue header.
            ServicePointManager.Expect100Continue = false;

            // A new GUID for each request serves as the multipart boundary.
            var boundary = Guid.NewGuid().ToString();

            const string oAuthHtpHeaderFormat =
                    @"OAuth oauth_consumer_key=""{0}"", oauth_nonce=""{1}"", oauth_signature=""{2}"", oauth_signature_method=""HMAC-SHA1"", oauth_timestamp=""{3}"", oauth_token=""{4}"", oauth_version=""1.0""";

            const string mediaHttpEncoding = "iso-8859-1";
            var twitEncoding = System.Text.Encoding.GetEncoding(mediaHttpEncoding);
            
            var oAuth = new OAuth.OAuthBase();

            string sNormailzedReqUrl;
            string sNormailzedReqParams;

            var timestamp = oAuth.GenerateTimeStamp();
            var nonce = oAuth.GenerateNonce();

            // The signature covers the URL, method, tokens, timestamp and nonce. The multipart
            // body is not part of the signature base under OAuth 1.0, so it can be built after
            // this.
            var signature = oAuth.GenerateSignature(
                    new Uri(twitterUpdateMediaUrl)
                , twitConsumerKey
                , twitConsumerSecret
                , m_twitAccessToken.Token.ToString()
                , m_twitAccessToken.TokenSecret.ToString()
                , "POST"
                , timestamp
                , nonce
                , out sNormailzedReqUrl
                , out sNormailzedReqParams);

            // The signature is URL-encoded before being placed inside the quoted header value.
            signature = System.Web.HttpUtility.UrlEncode(signature);

            var sHttpAuthHeader = String.Format(CultureInfo.InvariantCulture, oAuthHtpHeaderFormat, twitConsumerKey, nonce, signature, timestamp, m_twitAccessToken.Token.ToString());
            m_twitWebClient.Headers.Set("Authorization", sHttpAuthHeader);

            //Init headers
            string sPercentHttpSuffix = (m_sFiles.Length == 1 || m_nFileIndex == 0) ? "" : String.Format(" ({0})", m_nFileIndex + 1);
            m_twitWebClient.Encoding = System.Text.Encoding.UTF8;
            m_twitWebClient.Headers.Set("Content-Type", String.Format("multipart/form-data; boundary={0}", boundary));
            var basicHeader = String.Format("--{0}", boundary);
            var endHeader = String.Format("--{0}--", boundary);
            var message = (m_status.Length > 0) ? m_status + sPercentHttpSuffix : twitMessage + sPercentHttpSuffix;
            var headerSb = new StringBuilder();
            headerSb.AppendLine(basicHeader);
            headerSb.AppendLine(String.Format("Content-Disposition: form-data; name=\"{0}\"", "status"));
            headerSb.AppendLine();
            headerSb.AppendLine(message); 
            headerSb.AppendLine(basicHeader);
            var sBinaryContentType = s_content;
            var sFileContentDisp = String.Format("Content-Disposition: file; name=\"{0}\"; filename=\"{1}\"", "media[]", s_name);

            // ISO-8859-1 maps each byte 0–255 to one character and back, so the GetBytes call
            // below restores the image bytes unchanged.
            var encodedImage = twitEncoding.GetString(image);           

            headerSb.AppendLine(sFileContentDisp);
            headerSb.AppendLine(String.Format("Content-Type: {0}", sBinaryContentType));
            headerSb.AppendLine(String.Format("Content-Transfer-Encoding: binary"));
            headerSb.AppendLine();

            // The text part is UTF-8, so a non-ASCII status or file name is encoded correctly. The
            // image part must use the byte-preserving encoding instead.
            var contentLeft = System.Text.Encoding.UTF8.GetBytes(headerSb.ToString());

            headerSb = new StringBuilder();
            headerSb.AppendLine(encodedImage);
            headerSb.AppendLine(endHeader);

            // Appends a line break after the image data, then the closing boundary.
            var contentRight = System.Text.Encoding.GetEncoding(mediaHttpEncoding).GetBytes(headerSb.ToString());

            // The two parts are joined with the UTF-8 headers first and the image bytes after.
            var requestBody = new Byte[contentLeft.Length + contentRight.Length];
            
            System.Buffer.BlockCopy(contentLeft, 0, requestBody, 0, contentLeft.Length);
            System.Buffer.BlockCopy(contentRight, 0, requestBody, contentLeft.Length, contentRight.Length);

            try
            {
                // Exceptions thrown while starting the request are reported, and false is
                // returned; later failures arrive in UploadDataCompleted instead.
                m_twitWebClient.UploadDataAsync(new Uri(twitterUpdateMediaUrl), requestBody);
                bRet = true;
            }
            catch (Exception ex)
            {
                m_errorHandler.ReportError(this, ex);
            }

            return bRet;
        }

        protected override Bitmap getIconAssembly()
        {
            return snsTwitterPlugin.Properties.Resources.sns_logo_twitter_small;
        }

        public override bool UploadImage(string s_path)
        {
            // Clears the cancel flag, so a cancel from earlier does not stop the skip loop in this
            // call.
            m_bCancel = false;

            var sFileName = Path.GetFileName(s_path);
            // Reads the whole file into memory; exceptions from reading are not caught here.
            var image = File.ReadAllBytes(s_path);
            var sContentType = this.GetContentFromPath(s_path);

            // Files strictly above 3145000 bytes are skipped one after another, with 413 reported
            // for each. m_nFileIndex advances past each skipped file. If none remain, the upload ends
            // as finished and false is returned.
            while (image.Length > twitterMaxFileLimit)
            {
                m_errorHandler.ReportError(this, GalviVoResources.IDS_HTTP_ERROR_413);
            
                m_nFileIndex++;
                if (!m_bCancel && m_nFileIndex < m_sFiles.Length)
                {
                    s_path = (string)m_sFiles.GetValue(m_nFileIndex);
                    sFileName = Path.GetFileName(s_path);
                    image = File.ReadAllBytes(s_path);   
                    sContentType = this.GetContentFromPath(s_path);
                }
                else
                {  
                    CancelUpload(true);
                    return false;
                }
            }
            m_sFileInUpload = sFileName;
            return uploadImageImpl(s_path, sFileName, image, sContentType);
        }

        protected override void navigateToSignedInURL()
        {
            // Navigates the upload browser directly to the signed-in user's media page, using the
            // screen name from the access token.
            var uiStr = String.Format(twitSignedInUrlPattern, m_twitAccessToken.ScreenName.ToString());
            uploadBrowser.Navigate(uiStr);
        }
    }
}
