/*
 * Uploads files to Google Drive for the plugin host. Init first checks that the Drive site can be
 * reached and only then creates the documents service and hands over to the base class. Each
 * upload opens a resumable session with a POST of JSON metadata, reads the session address from
 * the Location header, and passes it to a ResumableUploader that sends the file asynchronously.
 * Progress and completion are reported through onGoogleProgress and onGoogleDone. The uploader and
 * its progress token are kept in fields, so CancelUpload can stop the same operation later.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Windows.Forms;

using GalviVo;

using Google.GData.Client;
using Google.GData.Documents;
using EDC.Google.GData.Client.ResumableUpload;

using System.Drawing;

using EasyDocumentCreator.SNS.Logger;

namespace aldaVel
{
    public class snsGoogleUploader : snsBaseGoogleUploader
    {
        /// <summary>
        /// Used both as the address probed for connectivity in Init and as the page shown in the
        /// browser when offline or after sign-in.
        /// </summary>
        protected const string googleDocs = "https://drive.google.com/";

        /// <summary>
        /// Created in Init, cleared after a failed upload, and recreated in uploadImageImpl when
        /// that finds it null.
        /// </summary>
        protected DocumentsService m_GoogleDocsService;
        protected GOAuth2RequestFactory m_reqGoogleDocsFactory;
        protected OAuth2Parameters m_googleoauthparams;
        /// <summary>
        /// Holds the uploader of the most recent upload; CancelUpload cancels through it.
        /// </summary>
        protected ResumableUploader m_uploader;
        /// <summary>
        /// Token of the most recent upload; cancellation must pass this same object that
        /// InsertAsync was given.
        /// </summary>
        protected UploadProgress m_uploadProgress;

        public override string GetSNSName()
        {
            return "Google Drive";
        }

        public override string GetSNSDescription()
        {
            return "Upload image to Google Drive (Google Docs) service.";
        }

        public override void Init(WebBrowser browser, CGalviVo send, ErrorHandler errorHandler, Array listOfFiles, String status)
        {
            LOG.MethodEntry(GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()));

            // When the site is unreachable, base.Init is skipped, so the browser and sender are
            // stored here directly. The method then returns early, without the exit log entry.
            if (false == HttpAPILayer.IsConnectionAccessible(googleDocs))
            {
                uploadBrowser = browser; m_send = send;
                NavigateTo(googleDocs);
                this.m_loggingState = LoginStatus.DICONNECTED;
                m_send.Refresh();
                LOG.Debug("{0} Connection is not available", GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()));
                return;
            }
            else
            {
                m_GoogleDocsService = new DocumentsService("anonymous");

                base.Init(browser, send, errorHandler, listOfFiles, status);
            }

            LOG.MethodExit(GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()));
        }

        public override bool IsUploadAvailable()
        {
            // All three must hold: an authenticated user who is logged in but has zero files still
            // gets false.
            return ((m_googleAuthData != null) && (m_sFiles.Length != 0) && (m_loggingState == LoginStatus.LOGGED_ID));
        }

        public override void CancelUpload(bool isWellFinished)
        {
            LOG.MethodEntry(GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()), "isWellFinished:{0}", isWellFinished);

            // Cancels the running upload on its uploader, by the token it was started with,
            // before the base class handles the cancellation.
            if (m_uploader != null)
            {
                m_uploader.CancelAsync(m_uploadProgress);
            }

            base.CancelUpload(isWellFinished);

            LOG.MethodExit(GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()));
        }


        /// <summary>
        /// Returns true once the asynchronous upload has been started, not when it finishes. The
        /// outcome arrives later through the completion handler.
        /// </summary>
        protected override bool uploadImageImpl(string s_path, string s_name, byte[] image, string s_content)
        {
            {
                LOG.MethodEntry(GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()), "s_name:{0}", s_name);

                bool bRet = false;
                m_sFileInUpload = s_name;

                // Without an access token the error is reported and false is returned. The login
                // state is left unchanged in that case.
                if ((m_googleAuthData != null) && (!string.IsNullOrEmpty(this.m_googleAuthData.access_token)))
                {
                    try
                    {
                        if (m_googleoauthparams == null)
                        {
                            m_googleoauthparams = new OAuth2Parameters();
                        }

                        // The OAuth values always come from the base class's access parameters.
                        m_googleoauthparams = this.m_GoogleOAuthAccessParameters;

                        if (m_GoogleDocsService == null)
                        {
                            m_GoogleDocsService = new DocumentsService("anonymous");
                        }

                        m_reqGoogleDocsFactory = new GOAuth2RequestFactory("docs", googleConsumerName, m_googleoauthparams);
                        m_reqGoogleDocsFactory.UseSSL = true;

                        OAuth2Authenticator auth = new OAuth2Authenticator(googleConsumerName, m_GoogleOAuthAccessParameters);

                        DocumentEntry de = new DocumentEntry();
                        de.Title.Text = s_name;
                        de.MediaSource = new MediaFileSource(s_path, s_content);
                        
                        Uri createUploadUrl;

                        // An empty album name sends the file to the Drive root. Otherwise the
                        // folder id is placed in the path of the folder contents endpoint.
                        if (true == String.IsNullOrEmpty(m_sCurrAlbum))
                        {
                            createUploadUrl = new Uri("https://www.googleapis.com/upload/drive/v2/files?uploadType=resumable");
                        }
                        else
                        {
                            createUploadUrl = new Uri( String.Format("https://www.googleapis.com/upload/drive/v2/files/folder%3A" + m_sCurrAlbum 
                                         + "/contents"));
                        }

                        LOG.Debug("{0} createUploadUrl:{1}", GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()), createUploadUrl.ToString());

                        // The bytes are read here only to announce their count. For example, a
                        // 2048-byte file sends "2048" as X-Upload-Content-Length.
                        byte[] data = System.IO.File.ReadAllBytes(s_path);

                        // This request only opens the session: its body is JSON metadata, and the
                        // X-Upload headers describe the media that is sent later.
                        HttpWebRequest request = (HttpWebRequest)auth.CreateHttpWebRequest("POST", createUploadUrl);

                        request.Headers.Set("Slug", Utilities.EncodeSlugHeader(de.MediaSource.Name));
                        request.ContentType = "application/json; charset=UTF-8";
                        request.Headers.Add("Authorization", string.Format("Bearer {0}", m_GoogleOAuthAccessParameters.AccessToken));
                        request.Headers.Add("X-Upload-Content-Type", s_content);
                        request.Headers.Add("X-Upload-Content-Length", data.Length.ToString());

                        LOG.Debug("{0} Getting Request Stream", GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()));

                        using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                        {
                            // The title is the uploaded file's display name.
                            string sEntry = "{\"title\":\"" + s_name + "\"}";
                            writer.Write(sEntry);
                            writer.Flush();
                            writer.Close();
                        }

                        LOG.Debug("{0} Getting Request Response", GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()));

                        WebResponse webResponse = request.GetResponse();
                        // The Location header carries the session address. If it is missing,
                        // building the Uri throws and the catch block below handles it.
                        string a_sLocation = webResponse.Headers["Location"];
                        webResponse.Close();
                        Uri resumableUploadUrl = new Uri(a_sLocation);

                        LOG.Debug("{0} ResuambleUri:{1}", GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()), resumableUploadUrl.ToString());

                        // Marking the link with the create-media relation tells ResumableUploader
                        // to send the bytes into this existing session.
                        AtomLink alink = new AtomLink(resumableUploadUrl.AbsoluteUri);
                        alink.Rel = ResumableUploader.CreateMediaRelation;

                        de.Links.Add(alink);
                        de.Service = m_GoogleDocsService;

                        // Stored in the field before starting, so a cancel request that arrives
                        // during the upload can reach it.
                        ResumableUploader ru = m_uploader = new ResumableUploader();
                        ru.AsyncOperationCompleted += new AsyncOperationCompletedEventHandler(onGoogleDone);
                        ru.AsyncOperationProgress += new AsyncOperationProgressEventHandler(onGoogleProgress);

                        // Identifies this operation in the progress and completion callbacks;
                        // percent starts at 0.
                        UploadProgress progress = m_uploadProgress = new UploadProgress();
                        progress.file = s_name;
                        progress.path = s_path;
                        progress.percent = 0;

                        LOG.Debug("{0} Start Uploading", GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()));

                        // Returns immediately; the transfer continues in the background.
                        ru.InsertAsync(auth, de, progress);

                        bRet = true;
                    }
                    catch (Exception e)
                    {
                        // Any failure while setting up the session drops the auth data, the OAuth
                        // parameters and the service, and marks the user as disconnected.
                        // IsUploadAvailable is then false until the user signs in again.
                        processException(e);

                        m_googleAuthData = null;
                        m_googleoauthparams = null;
                        m_GoogleDocsService = null;

                        m_loggingState = LoginStatus.DICONNECTED;
                        NavigateToBlank();
                        m_send.Refresh();

                        LOG.Debug("{0} Exception Message:{1} m_loggingState:{2} ", GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()), e.Message, m_loggingState);

                    }
                }
                else
                {
                    processException(new Exception("Unknown error during authentication. Try to go to main menu and make upload again."));
                }

                LOG.MethodExit(GetCompleteFunctionName(System.Reflection.MethodInfo.GetCurrentMethod()), "bRet:{0}", bRet);
                return bRet;
            }
        }

        protected override System.Drawing.Bitmap getIconAssembly()
        {
            // Returns the small Google logo stored in the plugin's resources.
            return global::snsGooglePlugin.Properties.Resources.sns_logo_google_small2;
        }

        protected override void navigateToSignedInURL()
        {
            base.navigateToSignedInURL();
            // After the base handling, the browser shows the Drive page.
            uploadBrowser.Navigate(googleDocs);
        }
    }
}
