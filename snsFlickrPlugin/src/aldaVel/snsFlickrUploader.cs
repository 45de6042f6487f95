using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms; // WebBrowser
using GalviVo;            // Messages from EDC
using EasyDocumentCreator.SNS;
using Logger = EasyDocumentCreator.SNS.Logger;
using FlickrNet;
using FlickrNet.Exceptions;

namespace aldaVel
{
	/// <summary>
	/// Class for upload images to Flickr
	/// using Flickr.net API implementation.
	/// Refer to http://www.flickr.com/services/api
	/// and http://www.codeplex.com/FlickrNet for details
	/// about API for manipulating user's Flickr account. 
	/// </summary>
	public class snsFlickrUploader : snsBaseUploader
	{
		#region Public interface implementation.

		/// <summary>
		/// Return name of the social network service of this plugin.
		/// </summary>
		/// <returns>String representing name of the social network service.</returns>
        public override string GetSNSName()
        {
            // With the Korean locale an empty name is returned, which keeps the plugin out of the
            // host's list.
            if (GetLocale().Equals("Korean"))
            {
                // SNS 샘플 데모에서는 아래와 같이 한글로 SNS 이름을 리턴하면
                // EDC 정책에 따라 전시가 승인 안 됨.
                // SNS 샘플 데모에서는 목록에서 보이지 않게 플러그인 이름을 빈 값으로 전달...
                return String.Empty;
            }
            else
            {
                return "Flickr";
            }
        }
		/// <summary>
		/// Return string containing some information
		/// for this plugin.
		/// </summary>
		/// <returns>String representing information about this plugin.</returns>
		public override string GetSNSDescription()
        {
			return "Upload image to Flickr image network.";
        }

		/// <summary>
		/// Initializes plugin with browser and EDC communicator instances,
		/// list of files to be uploaded and status.
		/// </summary>
        public override void Init(WebBrowser browser, CGalviVo send, ErrorHandler errorHandler, System.Array listOfFiles, string status)
        {
			base.Init(browser, send, errorHandler, listOfFiles, status);
            InitDelegate flickrInit = new InitDelegate(InitPlugin);
            // InitPlugin runs asynchronously so Init returns to the host without waiting for the
            // connection checks and the token request.
            flickrInit.BeginInvoke(send, null, null);
		}

		public void InitPlugin(CGalviVo send)
		{
			Logger.LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
			if (!HttpAPILayer.IsConnectionAvailable(flickrUrl))
			{
				// Offline shows an information page. A reachable host that refuses access shows
				// the site itself. In both cases the upload target is cleared so IsUploadAvailable
				// stays false.
				NavigateToOfflineInformation();
                m_sFlickrPhotos = String.Empty;
				m_send.Refresh();
				return;
			}
			else if (!HttpAPILayer.IsConnectionAccessible(flickrUrl))
			{
				NavigateTo(flickrUrl);
                m_sFlickrPhotos = String.Empty;
				m_send.Refresh();
				return;
			}
			else
			{
				// Every init drops the previous session and starts a new OAuth sign-in, so the
				// user is always asked to authorise again.
				m_bLoggedIn = false;
				ResetToken();
                RenewAccessToken();
			}
			Logger.LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
        }

        /// <summary>
		/// Be called when the work to upload is cancelled.
        /// If the work to upload is not well finished, call the function again to cancel.
        /// </summary>
		/// <param name="isWellFinished">True if upload process is finished.</param>
        public override void CancelUpload(bool isWellFinished)
        {
			// Flikr.net API does not support cancelling current uploading process
			// unless cancelling by DELETE method for uploaded photo
			if (m_Flickr != null && !isWellFinished)
			{
				// Only a flag is set. The upload thread keeps running, and its callback deletes
				// the photo.
				m_bCancel = true;
			}

			if (!isWellFinished)
            {
				// When the batch did not finish normally, any page load still in progress is also
				// stopped.
				uploadBrowser.Stop();
            }
            base.CancelUpload(isWellFinished);
        }

		/// <summary>
		/// Return true if plugin is ready to begin uploading process.
		/// </summary>
		/// <returns>True if plugin is logged in for uploading images for to Flickr.</returns>
        public override bool IsUploadAvailable()
        {
            // Uploading needs a reachable service, a finished sign-in with a photostream address,
            // at least one file, and no upload thread still running.
            return (HttpAPILayer.IsConnectionAvailable(flickrUrl) &&
                m_bLoggedIn &&
                m_sFlickrPhotos != null &&
                m_sFlickrPhotos.Length > 0 &&
                m_sFiles.Length != 0 &&
                null == m_workingThread);
        }

		/// <summary>
		/// Be called when requesting authorization of logged-in user.
		/// </summary>
		/// <param name="sUrl">Authorised URL of Flickr web account.</param>
		public override void ProcessAutorizedURL(string sUrl)
		{
			// Only a redirect to the registered callback address carries the verifier. Other pages
			// skip the token exchange.
			int nIndex = sUrl.IndexOf(edcCallbackUrlBase);
            Logger.LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), "sUrl:{0} index:{1}", sUrl, nIndex);

			if (nIndex >= 0)
			{
				nIndex = sUrl.IndexOf(m_flickrAccessVerifierKey);
				if (nIndex >= 0)
				{
					// Everything from the end of the verifier key to the end of the URL is taken
					// as the verifier. For example, if the key starts at index 40 in a
					// 70-character URL, the 16-character key is skipped and the last 14 characters
					// are used.
					string verifier = sUrl.Substring(nIndex + m_flickrAccessVerifierKey.Length, sUrl.Length - nIndex - m_flickrAccessVerifierKey.Length);
                    
					// Retrieve the access token after authorising
					m_flickrAccessToken = m_Flickr.OAuthGetAccessToken(m_flickrRequestToken, verifier);
                    
                    var pp = new PhotoPerson();
                    // The "/me" suffix opens the signed-in user's own photostream, which then
                    // counts as the logged-in state.
                    string sPhotoStreamUrl = pp.PhotostreamUrl + "/me";

                    m_sFlickrPhotos = sPhotoStreamUrl;
                    Logger.LOG.Debug("{0} m_sFlickrPhotos:{1}",
                        GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), m_sFlickrPhotos);
                    
                    NavigateTo(new Uri(sPhotoStreamUrl));
                    m_bLoggedIn = true;
				}
				else
				{
					// A callback without a verifier means sign-in did not complete, so the browser
					// is cleared.
					NavigateToBlank();
				}
			}

			// When the browser reaches the service while no service object exists, for example
			// after ResetToken, sign-in is restarted off the host's event thread.
			if (sUrl.IndexOf(flickrUrl) >= 0 && m_Flickr == null)
			{
                // Move event thread area of calling EDC to more quickly response thread area, if it is current thread.
                InitDelegate flickrInit = new InitDelegate(InitPlugin);
                flickrInit.BeginInvoke(m_send, null, null);
			}

			// A logout page clears the session, so IsUploadAvailable becomes false until the user
			// signs in again.
			if (IsLoggedOut(sUrl))
			{
                m_bLoggedIn = false;
				ResetToken();
			}
			Logger.LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
		}

		/// <summary>
		/// Try to upload fiven image on Flickr web page using OAuth web service authorization token.
		/// </summary>
		/// <param name="s_path">Path to DCF image file</param>
		/// <param name="s_name">File name in image file</param>
		/// <param name="image">Image stream</param>
		/// <param name="s_content">not supported parameter in Flickr</param>
        protected override bool uploadImageImpl(string s_path, string s_name, byte[] image, string s_content)
        {
            string sCompleteFunctionName = GetCompleteFunctionName(MethodInfo.GetCurrentMethod());
            Logger.LOG.MethodEntry(sCompleteFunctionName, "s_name:{0}", s_name);

            bool bRet = false;
            m_sFileInUpload = s_name;
            try
            {
                DoUploadWorkerProcArgs args = new DoUploadWorkerProcArgs();
                args.imageName = s_name;
                args.imageData = image;
                // Each upload gets its own thread with its own argument object. m_Flickr_OnDone
                // clears m_workingThread, or the thread itself when it finds no service object.
                m_workingThread = new System.Threading.Thread(
                    new ParameterizedThreadStart(DoUploadThreadProc));
                m_workingThread.Start(args);
                // True here only means the thread started. Upload errors arrive later through
                // m_Flickr_OnDone.
                bRet = true;
            }
            catch (FlickrNet.FlickrException ex)
            {
                Logger.LOG.Debug("{0} Exception Message:{1}", GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), ex.Message);
                ProcessException(ex);
            }
            catch (Exception ex)
            {
                Logger.LOG.Debug("{0} Exception Message:{1}", GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), ex.Message);
                m_errorHandler.ReportError(this, ex);
            }

            Logger.LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), "bRet:{0}", bRet);
            return bRet;
        }

        protected override System.Drawing.Bitmap getIconAssembly()
        {
            return snsFlickrPlugin.Properties.Resources.sns_logo_flickr_small;
        }

		/// <summary>
		/// Process finishing for uploading images.
		/// </summary>
		protected void m_Flickr_OnDone(FlickrResult<string> e)
		{
			Logger.LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), "m_bCancel:{0}", m_bCancel);
			OnFlickrDoneEvent onFlickrDoneEvent = new OnFlickrDoneEvent(OnFlickrPostDone);

			// The finished worker thread is cleared before anything else. continueUpload may start
			// a new one, and IsUploadAvailable stays false while m_workingThread is non-null.
			if (m_workingThread != null)
            {
                if (m_workingThread.IsAlive)
                {
                    m_workingThread.Abort();
                }
                m_workingThread = null;
            }

			// The library cannot stop an upload in flight. On cancel, the photo that has just
			// arrived, if any, is deleted and the batch is reported as complete at 100.
			if (m_bCancel)
			{
				if (m_Flickr != null && !e.HasError)
					m_Flickr.PhotosDelete(e.Result);
				uint uPercent = ExceptionMessage.SUCCESS;

				if (m_send != null)
				{
					// The result is handed to the browser's thread because OnFlickrPostDone drives
					// the host and the browser. This callback runs on a library thread.
					uploadBrowser.BeginInvoke(onFlickrDoneEvent, new object[] { uPercent });
				}
			}
			else if (!e.HasError)
			{
                // When another file has been started, completion is reported by that file's
                // callback instead.
                if (continueUpload())
                {
                    return;
                }

                uint uPercent = ExceptionMessage.SUCCESS;
					
				if (m_send != null)
				{
					uploadBrowser.BeginInvoke(onFlickrDoneEvent, new object[] { uPercent });
				}
			}
			else
			{
				// Error handling
                switch (e.ErrorCode)
                {
                    // Codes 2 and 4 come from directory values the host sends that the service
                    // rejects. They are skipped so the user sees no error, and the batch goes on.
                    case 2:
                    case 4:
                        // Report nothing when specified parameter is invalid
                        // EDC sends invalid information about specifing particular directory
                        // such as Desktop and Books.
                        if (!continueUpload() && m_send != null)
                            uploadBrowser.BeginInvoke(onFlickrDoneEvent, new object[] { ExceptionMessage.SUCCESS });
                        break;
                    case 3:
                        m_errorHandler.ReportError(this, GalviVoResources.IDS_UPLOAD_ERROR);
                        break;
                    case 5:
                        m_errorHandler.ReportError(this, GalviVoResources.IDS_INVALID_IMAGE_FORMAT);
                        break;
                    case 6:
                        m_errorHandler.ReportError(this, GalviVoResources.IDS_EXCEEDED_IMAGE_QUOTA);
                        break;
                    default:
                        // Any other service code is turned into an exception so it goes through
                        // the same mapping as thrown errors.
                        ProcessException(new FlickrApiException(e.ErrorCode, e.ErrorMessage));
                        break;
                }
			}
			Logger.LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
		}

		private void OnFlickrPostDone(object value)
		{
			Logger.LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
			try
			{
				if (m_send != null)
				{
					// The progress value goes to the host by reference before it is read back, so
					// the check below uses whatever the host leaves in value.
					m_send.OnChange(CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_SCALE, ref value);
					uint uPercent = (uint)value;

                    // The batch is closed when value equals ExceptionMessage.SUCCESS or when a
                    // cancel is pending. Otherwise only the host view is refreshed.
                    if (ExceptionMessage.SUCCESS == uPercent || m_bCancel)
					{
						CancelUpload(true /* isWellFinished */);
						uploadBrowser.Refresh();
					}
					else
					{
						m_send.Refresh();
					}
				}
				// The cancel flag is cleared on every path, including the catch below, so the next
				// batch does not start out cancelled.
				m_bCancel = false;
			}
			catch (Exception ex)
			{
				Logger.LOG.Debug("{0} Exception Message:{1}", GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), ex.Message);
				m_bCancel = false;
				m_errorHandler.ReportError(this, ex);
			}
			Logger.LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
		}

		#endregion

		protected virtual void  navigateToSignedInURL()
		{
		}

		protected virtual bool continueUpload()
		{
			Logger.LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()),
				"m_nFileIndex:{0} m_sFiles.Length:{1}", m_nFileIndex, m_sFiles.Length);
			OnFlickrDoneEvent onFlickrDoneEvent = new OnFlickrDoneEvent(OnFlickrPostDone);
			// m_nFileIndex is the index of the file being uploaded. Incrementing it before the loop
			// moves on from the file that just finished.
			m_nFileIndex++;
			while (!m_bCancel && m_nFileIndex < m_sFiles.Length)
			{
				if (UploadImage((string)m_sFiles.GetValue(m_nFileIndex)))
				{
					if (m_send != null)
					{
						// Progress is the share of files already done when the next file starts.
						// With 4 files, starting index 1 reports 25 and starting index 3 reports
						// 75. 100 is sent only by m_Flickr_OnDone after the last file.
						uint uPercent = ((uint)((float)(m_nFileIndex * 100) / m_sFiles.Length));
						uploadBrowser.BeginInvoke(onFlickrDoneEvent, new object[] { uPercent });
					}
					// Returning true tells m_Flickr_OnDone that another upload thread is
					// running, so it must not report completion.
					return true;
				}
				// A file that could not be started is skipped.
				m_nFileIndex++;
			}
			Logger.LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
			return false;
		}

		private void ProcessException(FlickrException ex)
		{
			// Token and permission failures map to 401, request-format failures map to 109,
			// service outages map to 500, and everything else maps to 108.
			if (ex is LoginFailedInvalidTokenException ||
				ex is UserNotLoggedInInsufficientPermissionsException ||
				ex is UserNotFoundException)
			{
				// User blocked my application from accessing account.
				m_errorHandler.ReportError(this, GalviVoResources.IDS_HTTP_ERROR_401);
			}
			else if (ex is MissingSignatureException ||
				ex is MethodNotFoundException ||
				ex is InvalidApiKeyException ||
                ex is BadUrlFoundException)
			{
				m_errorHandler.ReportError(this, GalviVoResources.IDS_EDC_OBSOLETE_VERSION);
			}
			else if (ex is ServiceUnavailableException)
			{
				m_errorHandler.ReportError(this, GalviVoResources.IDS_HTTP_ERROR_500);
			}
			else
			{
				// Cannot specify particular reason for another FlickrException occurrences.
				// Just know there is exception in using Flickr.net API.
				m_errorHandler.ReportError(this, GalviVoResources.IDS_UPLOAD_ERROR);
			}
		}

        /// <summary>
        /// Implements working thread callback to asynchronously upload photo to flickr.com
        /// </summary>
        /// <param name="args">parameter from caller thread, the arguments object of type DoUploadWorkerProcArgs</param>
        private void DoUploadThreadProc(object args)
        {
            // ResetToken may have dropped the service object before this thread runs; then nothing
            // is uploaded and the thread no longer counts as working.
            Flickr flickr = m_Flickr;
            if (args is DoUploadWorkerProcArgs && flickr != null)
            {
                DoUploadWorkerProcArgs parsedargs = args as DoUploadWorkerProcArgs;
                // The image bytes are wrapped in a stream. Title and file name are both the image
                // name, and photos are public and not restricted to family or friends.
                flickr.UploadPictureAsync(new MemoryStream(parsedargs.imageData), parsedargs.imageName,
                    parsedargs.imageName, String.Empty, String.Empty, 
                    true, /* isPublic */
                    false, /* isFamily */
                    false, /* isFriend */
                    ContentType.Photo, SafetyLevel.None, HiddenFromSearch.None, m_Flickr_OnDone);
            }
            else
            {
                m_workingThread = null;
            }
        }

        public override void RenewAccessToken()
        {
            Logger.LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
            // A new request token is fetched only when no service object exists. ResetToken sets
            // it to null so the next call starts a fresh sign-in.
            if (m_Flickr == null)
            {
                try
                {
                    m_Flickr = new Flickr(flickrAppKey, flickrAppSecret);
                    m_Flickr.InstanceCacheDisabled = false;
                    // Clearing the photostream address keeps IsUploadAvailable false until
                    // authorisation completes.
                    m_sFlickrPhotos = "";

                    m_flickrRequestToken = m_Flickr.OAuthGetRequestToken(edcCallbackUrl);
                    // Delete permission is requested because cancelling removes the photo that has
                    // already been uploaded.
                    string sUrl = m_Flickr.OAuthCalculateAuthorizationUrl(m_flickrRequestToken.Token, AuthLevel.Delete);
                    NavigateTo(new Uri(sUrl));

                }
                catch (Exception ex)
                {
                    Logger.LOG.Debug("{0} exceptiopn message:{1}", GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), ex.Message);
                    m_errorHandler.ReportError(this, ex);
                }
            }
            Logger.LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
        }
        public override void ResetToken()
        {
            Logger.LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
            m_Flickr = null;
            m_sFlickrPhotos = "";
            m_sFlickrToken = "";
            Logger.LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
        }

		#region Member variables

		/// <summary>
		/// Key access to separate Flickr access token in redirect URI.
		/// </summary>
		protected const string m_flickrAccessVerifierKey = "&oauth_verifier=";
        
        /// <summary>
		/// Flickr request token of current session.
		/// </summary>
		private OAuthRequestToken m_flickrRequestToken;
		/// <summary>
		/// Flickr access token of current session.
		/// </summary>
		private OAuthAccessToken m_flickrAccessToken;

		/// <summary>
		/// Flickr photo stream access to resister uploaded photos.
		/// </summary>
		protected string m_sFlickrPhotos;

		/// <summary>
		/// Flickr service object.
		///  https://secure.flickr.com/services/upload/
		/// </summary>
		protected Flickr m_Flickr;

		/// <summary>
		/// A Flick secret token
		/// </summary>
		protected string m_sFlickrToken;

		/// <summary>
		/// Flickr application consumer key and consumer secret
		/// </summary>
		protected const string flickrAppKey = "YOUR_FLICKR_API_KEY";
        protected const string flickrAppSecret = "YOUR_FLICKR_API_SECRET";

		/// <summary>
		/// URL of Flickr web site
		/// </summary>
		protected const string flickrUrl = "www.flickr.com";

		protected delegate void OnFlickrDoneEvent(object value);
		protected delegate void InitDelegate(CGalviVo send);

		#endregion

        // LocalCallback member variables common members for thread safe call
        // Define parameter class, so several sendPhoto() calls can operate simultaneously.
        protected class DoUploadWorkerProcArgs
        {
            public string imageName;
            public byte[] imageData;
        }
    }
}
