/*
 * Drives Twitter sign-in through an embedded browser and handles what happens after each image
 * post. Init starts InitPlugin on a pool thread, which checks that Twitter can be reached, fetches
 * an OAuth request token and opens the authorize page. ProcessAutorizedURL watches the URLs the
 * browser visits for the callback, trades the verifier for an access token and builds the API
 * client. When a post finishes, m_twitWebClient_UploadDataCompleted does one of three things: it
 * deletes the post after a cancel, starts the next file through continueUpload, or sends a 100
 * percent progress value to the browser thread, where OnTwitterPostDone reports it and ends the
 * upload.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using GalviVo;
using EasyDocumentCreator.SNS.Logger;
using Spring.Social.Twitter.Api;
using Spring.Social.OAuth1;
using Spring.Social.Twitter.Connect;
using Spring.IO;

namespace aldaVel
{
    public abstract class snsBaseTwitterUploader : snsBaseUploader
    {
        protected const string twitConsumerKey = "YOUR_TWITTER_CONSUMER_KEY";
        protected const string twitConsumerSecret = "YOUR_TWITTER_CONSUMER_SECRET";
		protected const string twitPostedUrl = "https://www.twitter.com";
		protected const string edcCallbackUrlDenied = "www.quavilor.com/edc?denied";
		protected const string twitterUrl = "www.twitter.com";

		protected const string twitMessage = "The image is uploaded by Easy Document Creator application";

		/// <summary>
		/// Set only when a cancel arrives while a post is in flight, so the completion handler can
		/// delete that post; the handler clears it again.
		/// </summary>
		private bool m_bUploadCanceled;

		/// <summary>
		/// Set by the derived class when a post starts and cleared when it finishes or fails;
		/// CancelUpload reads it to decide whether a finished post must be deleted.
		/// </summary>
		protected bool m_bUploadInProgress;

		protected TwitterServiceProvider twitterServiceProvider;
		/// <summary>
		/// Request token kept from InitPlugin until ProcessAutorizedURL pairs it with the verifier.
		/// </summary>
		protected OAuthToken twitOauthToken;
		/// <summary>
		/// Stays null until the access-token exchange succeeds, so posting depends on a completed
		/// sign-in.
		/// </summary>
		protected ITwitter twitter;

		// Initialising browser
		public override void Init(WebBrowser browser, CGalviVo send, ErrorHandler errorHandler, Array listOfFiles, string status)
		{
			base.Init(browser, send, errorHandler, listOfFiles, status);

			//Call INIT in worker thread
			InitDelegate d = new InitDelegate(InitPlugin);
			// Runs on the thread pool, so Init returns before any network check or token request
			// is made.
			d.BeginInvoke(send, null, null);
		}

		protected delegate void InitDelegate(CGalviVo send);

		public void InitPlugin(CGalviVo send)
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));

			// No connection shows the offline page, while a connection that cannot reach Twitter
			// shows Twitter itself; neither case requests a token.
			if (!HttpAPILayer.IsConnectionAvailable(twitterUrl))
			{
				NavigateToOfflineInformation();
				m_send.Refresh();
				return;
			}

			if (!HttpAPILayer.IsConnectionAccessible(twitterUrl))
			{
				NavigateTo(twitterUrl);
				m_send.Refresh();
				return;
			}

            try
            {
                // Login is cleared before a new request token is fetched, so a restarted sign-in
                // never leaves a stale logged-in state.
                m_bLoggedIn = false;
                twitterServiceProvider = new TwitterServiceProvider(twitConsumerKey, twitConsumerSecret);

                twitOauthToken = twitterServiceProvider.OAuthOperations.FetchRequestTokenAsync(edcCallbackUrl, null).Result;

                string link = twitterServiceProvider.OAuthOperations.BuildAuthorizeUrl(twitOauthToken.Value, null);
                
                NavigateTo(link);
            }
            catch
            {
                // Any failure in the token request or URL build leaves a blank page rather than an
                // error report.
                LOG.Debug("{0} OAuthentication failed", GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
                //OAuthentication failed 
                NavigateToBlank();
            }
			LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
		}
		

		public override void CancelUpload(bool isWellFinished)
		{
			// A finished batch does not set the cancel flag; only an early stop does.
			if (!isWellFinished)
			{
				m_bCancel = true;
			}
			if( m_bUploadInProgress)
			{
				m_bUploadCanceled = true;
			}


			base.CancelUpload(isWellFinished);
		}

		public override void ProcessAutorizedURL(string sUrl)
		{
			int startIndex = sUrl.IndexOf(edcCallbackUrl);

			LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()), "sUrl:{0} index:{1}",
				sUrl, startIndex);

			if (startIndex >= 0)
			{
				// The verifier marker is searched only after the callback position, so a marker
				// elsewhere in the URL is ignored.
				startIndex = sUrl.IndexOf(oauthVerifier, startIndex+1);
				if( startIndex >= 0 )
				{
					int nextIndexSeparator = sUrl.IndexOf("&", startIndex + 1);
					// The verifier runs from the end of the marker to the next "&" or to the end
					// of the URL; with the marker at 40, marker length 15 and "&" at 60, it is the
					// 5 characters 55 to 59.
					string sOauthVerifier = sUrl.Substring(startIndex + oauthVerifier.Length, (nextIndexSeparator < 0 ? sUrl.Length : nextIndexSeparator) - startIndex - oauthVerifier.Length);

					AuthorizedRequestToken requestToken = new AuthorizedRequestToken(twitOauthToken, sOauthVerifier);


					OAuthToken oauthAccessToken = twitterServiceProvider.OAuthOperations.ExchangeForAccessTokenAsync(requestToken, null).Result;

					LOG.Debug("{0} oauthAccessToken received", GetCompleteFunctionName(MethodBase.GetCurrentMethod()));

					twitter = twitterServiceProvider.GetApi(oauthAccessToken.Value, oauthAccessToken.Secret);

					

					navigateToSignedInURL();
					// Marked logged in only after the API client exists and the signed-in page has
					// been requested.
					m_bLoggedIn = true;
				}
				else
				{
					NavigateToBlank();
				}
			}
			if (sUrl.IndexOf("sessions") >= 0)
			{
				//After clicking on signup button, we are navigating in the UI to login screen. We are supposed to init the plugin now.
				//If we don't, it will stay in blank UI and user will click on signup again , and so on.
				//Call INIT in worker thread
				InitDelegate d = new InitDelegate(InitPlugin);
				d.BeginInvoke(m_send, null, null);
			}
			if (IsLoggedOut(sUrl))
			{
				//clear session data
				m_bLoggedIn = false;
			}
			LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
		}
        public void m_twitWebClient_UploadDataCompleted(Tweet tweetResponse)
        {
            LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));

			// A cancel during the post removes the just-created tweet, then refreshes the browser
			// once the delete completes and reloads the Twitter home page.
			if (m_bUploadCanceled)
			{
				// This runs on a pool thread, so the browser is driven on its own thread.
				var response = twitter.TimelineOperations.DeleteStatusAsync(tweetResponse.ID)
					.ContinueWith(deleteTask => uploadBrowser.BeginInvoke(new MethodInvoker(uploadBrowser.Refresh)));
				m_bUploadCanceled = false;
				m_bUploadInProgress = false;
				uploadBrowser.BeginInvoke(new Action<string>(uploadBrowser.Navigate), twitPostedUrl);
				return;
			}

			// True means the next file has been handed on, and its own completion calls back here,
			// so nothing is reported yet.
			if (continueUpload())
			{
				return;
			}

			m_bUploadInProgress = false;
			OnTwitterDoneEvent d = new OnTwitterDoneEvent(OnTwitterPostDone);

			// Boxed as uint because OnTwitterPostDone treats any other type as a failure.
			object value = (uint)100;
			uploadBrowser.BeginInvoke(d, value);

			LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
        }
		protected virtual void navigateToSignedInURL()
		{
		}

		private void OnTwitterPostDone(object value)
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
			try
			{
				if (null != m_send)
				{
					if (value.GetType() == typeof(uint))
					{
						m_send.OnChange(CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_SCALE, ref value);
						uint percentDone = (uint)value;
						// At 100 percent, or after a cancel, the upload ends as finished; any
						// lower value only refreshes the progress display.
						if ((100 == percentDone) || (m_bCancel == true))
						{
							CancelUpload(true);
							uploadBrowser.Refresh();
						}
						else
						{
							m_send.Refresh();
						}
					}
					else
					{
						CancelUpload(false);
						uploadBrowser.Refresh();
					}
				}
			}
			catch (Exception ex)
			{
				LOG.Debug("{0} Exception Message:{1}", GetCompleteFunctionName(MethodBase.GetCurrentMethod()), ex.Message);
				m_errorHandler.ReportError(this, ex);
			}
			LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
		}
		protected delegate void OnTwitterDoneEvent(object value);

		protected virtual bool continueUpload()
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()), "m_nFileIndex:{0} m_sFiles.Length:{1}",
				m_nFileIndex, m_sFiles.Length);
			// The index moves past the file just posted before the bounds check, so the last file
			// ends the batch.
			m_nFileIndex = m_nFileIndex + 1;

			OnTwitterDoneEvent d = new OnTwitterDoneEvent(OnTwitterPostDone);

			if (false == m_bCancel && m_nFileIndex < m_sFiles.Length)
			{
				if (UploadImage((string)m_sFiles.GetValue(m_nFileIndex)))
				{
					// Progress counts files already posted: index 1 of 4 files gives 25.
					object value = (uint)(((float)(m_nFileIndex * 100)) / (m_sFiles.Length));
					if (null != m_send)
					{
						uploadBrowser.BeginInvoke(d, value);
					}
				}
				return true;
			}
			else
			{
				LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
				return false;
			}
		}

	}
}
