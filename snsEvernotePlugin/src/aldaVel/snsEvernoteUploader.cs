using System;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Web;
using System.Security.Cryptography;
using System.Collections.Generic;

using EasyDocumentCreator.SNS.Logger;
using GalviVo;
using Thrift.Transport;
using Thrift.Protocol;
using Evernote.EDAM.NoteStore;
using Evernote.EDAM.Type;

namespace aldaVel
{
	public class snsEvernoteUploader : snsBaseUploader
	{
		protected const string consumerKey = "YOUR_CONSUMER_KEY";
		protected const string consumerSecret = "YOUR_CONSUMER_SECRET";
		protected const string evernoteHost = "https://www.evernote.com";
		protected const string oauthToken = "oauth_token=";
		protected const string evernoteAlbumDefaultName = "Easy Document Creator Images.";
		protected const string evernoteDefaultNote = "The image is uploaded by Easy Document Creator application";
		protected const string evernoteUrl = "www.evernote.com";
		protected bool m_bLoggedIn;
		protected string m_accessToken = string.Empty;
		protected string m_noteStoreURL = string.Empty;
		protected string m_currentNotebook = string.Empty;
		public snsEvernoteUploader() : base()
		{
			m_bLoggedIn = false;
		}
		public override string GetSNSName()
		{
			return "Evernote";
		}

		public override string GetSNSDescription()
		{
			return "Upload image to Evernote service.";
		}

		public override void Init(WebBrowser browser, GalviVo.CGalviVo send, ErrorHandler errorHandler , Array listOfFiles, string status)
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));

			base.Init(browser, send, errorHandler, listOfFiles, status);

			// InitPlugin runs asynchronously through the delegate, so the connection checks and
			// token request do not block Init's caller.
			InitDelegate init = new InitDelegate(InitPlugin);
			init.BeginInvoke(send, null, null);

			LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
		}

		protected delegate void InitDelegate(GalviVo.CGalviVo send);

		/// <summary>
		/// Get temporary request token and refresh browser to login
		/// </summary>
		public override void RenewAccessToken()
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));

			OAuth.OAuthBase oAuthBase = new OAuth.OAuthBase();
			string OAuthTimestamp = oAuthBase.GenerateTimeStamp();
			string nonce = oAuthBase.GenerateNonce();
			string url = "https://www.evernote.com/oauth";
			string binData = "oauth_consumer_key={0}&oauth_signature={1}&oauth_signature_method=PLAINTEXT&oauth_timestamp={2}&oauth_nonce={3}&oauth_callback={4}"; // <-- using plaintext method

			// The callback URL here must match call_back_url in ProcessAutorizedURL, since that is
			// how the return from login is recognised.
			binData = string.Format(binData, consumerKey, consumerSecret, OAuthTimestamp, nonce, HttpUtility.UrlEncode("http://www.edc-callback.example/edc"));
			string response = HttpAPILayer.CallFunctionGetSync( url, binData);

			int start_index = response.IndexOf(oauthToken);
			if( start_index >= 0)
			{
				// The token is read up to the next '&'. If oauth_token is the last parameter, no
				// '&' follows, so no login page is opened.
				int end_index = response.IndexOf('&', start_index + oauthToken.Length);
				if( end_index > 0)
				{
					// For example, in "oauth_token=abc&x=1", start_index 0 plus 12 gives offset
					// 12, and length 15-0-12 = 3, so the token is "abc".
					string token = response.Substring( start_index + oauthToken.Length, end_index - start_index - oauthToken.Length);
					string url_param = "oauth_token={0}";
					url_param = string.Format( url_param, token);
					string nav_string = string.Format( "{0}/OAuth.action?{1}", evernoteHost, url_param);
					NavigateTo( nav_string);
					LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));

					return;
				}
			}
			LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));

		}

		public void InitPlugin( GalviVo.CGalviVo send)
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));

			// When the host is unreachable, the offline page is shown and the session state is
			// cleared before the sender refreshes.
			if( HttpAPILayer.IsConnectionAvailable( evernoteUrl) == false)
			{
			    NavigateToOfflineInformation();
			    m_bLoggedIn = false;
			    m_currentNotebook = string.Empty;

			    m_send.Refresh();
			    return;
			}

			if( HttpAPILayer.IsConnectionAccessible( evernoteUrl) == false)
			{
			    NavigateTo( evernoteUrl);
			    m_bLoggedIn = false;
			    m_currentNotebook = string.Empty;

			    m_send.Refresh();
			    return;
			}

			// The token and notebook are cleared before a new request token is fetched, so stale
			// values never pair with a new login.
			ResetToken();
			RenewAccessToken ();
			LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
		}

		/// <summary>
		/// Cancels the upload.
		/// </summary>
		/// <param name='isWellFinished'>
		/// If set to <c>true</c> is well finished.
		/// </param>
		public override void CancelUpload (bool isWellFinished)
		{
			base.CancelUpload(isWellFinished);
		}
		/// <summary>
		/// Determines whether this instance is upload available.
		/// </summary>
		/// <returns>
		/// <c>true</c> if this instance is upload available; otherwise, <c>false</c>.
		/// </returns>
		public override bool IsUploadAvailable ()
		{
			// Upload needs all of these: a reachable host, a logged-in state, a non-empty token, a
			// known notebook, and at least one file. ResetToken alone is enough to make this
			// false.
			return (HttpAPILayer.IsConnectionAvailable( evernoteUrl) && m_bLoggedIn && !m_accessToken.Equals(string.Empty) && !m_currentNotebook.Equals(string.Empty) && m_sFiles.Length > 0);
		}
		/// <summary>
		/// Processes the authorized URL.
		/// </summary>
		/// <param name='sUrl'>
		/// The URL the browser navigated to.
		/// </param>
		public override void ProcessAutorizedURL(string sUrl)
		{
			const string call_back_url = "http://www.edc-callback.example/edc";
			// process response from the authorizationserver
			// look for our callback url
			int index = sUrl.IndexOf( call_back_url);
			LOG.MethodEntry(GetCompleteFunctionName (MethodInfo.GetCurrentMethod ()), "sUrl:{0} index:{1}", sUrl, index);

			if( index >= 0) {
				// if we got our callback, login is good, so extract oauth_token and verifierString
				string authToken = ExtractParameterFromURL(sUrl, "oauth_token", index);
				string verifierString = ExtractParameterFromURL( sUrl, "oauth_verifier", index);
				string response = string.Empty;
				if( authToken.Equals(string.Empty) || verifierString.Equals( string.Empty)) {
					NavigateToBlank ();
					return;
				}

				// step 3 - request the access token
				OAuth.OAuthBase oAuthBase = new OAuth.OAuthBase();
				string OAuthTimestamp = oAuthBase.GenerateTimeStamp();
				string nonce = oAuthBase.GenerateNonce();
				string url = "https://www.evernote.com/oauth";
				string binData = "oauth_consumer_key={0}&oauth_signature={1}&oauth_signature_method=PLAINTEXT&oauth_timestamp={2}&oauth_nonce={3}&oauth_token={4}&oauth_verifier={5}"; // <-- using plaintext method

				binData = string.Format(binData, consumerKey, consumerSecret,
					                          OAuthTimestamp, nonce, HttpUtility.UrlEncode(authToken),
					                          HttpUtility.UrlEncode(verifierString));

				response = HttpAPILayer.CallFunctionGetSync( url, binData);

				// 4 - Done, now we parse the response (which will be oauth_token=[oauth_token]&oauth_token_secret=[oauth_token_secret]&edam_noteStoreUrl=[edam_noteStoreUrl])
				m_accessToken = HttpUtility.UrlDecode( ExtractParameterFromURL(response, "oauth_token", 0));
				m_noteStoreURL = HttpUtility.UrlDecode( ExtractParameterFromURL(response, "edam_noteStoreUrl", 0));

				if( m_accessToken.Equals( string.Empty)) {
					NavigateToBlank ();
					return;
				} else if( m_noteStoreURL.Equals( string.Empty)) {
					// index is 0 only when the URL starts with the callback address.
					if( index == 0) {
						NavigateTo( evernoteUrl);
					}
					return;
				} else {
					// Only when both a token and a note store URL are present does the browser
					// move to the notebook view.
					ToEvernoteNotebook();
				}
			} else if( sUrl.IndexOf( "Home.action#b=") >= 0) {
				m_bLoggedIn = true;
				// The notebook GUID runs to the next '&', which matches the "#b={guid}&st=p" form
				// built in ToEvernoteNotebook.
				m_currentNotebook = ExtractParameterFromURL( sUrl, "Home.action#b=", 0);
			} 
				

			// A logout clears the token and notebook first, then starts a fresh login.
			if( IsLoggedOut( sUrl)) {
				// Let's renew access token
				m_bLoggedIn = false;
				ResetToken ();
				RenewAccessToken ();
			}

			// This LoggedOut.action check runs even if the login flag was already false, so the
			// login page is requested again.
			if( m_bLoggedIn == false && sUrl.IndexOf( "LoggedOut.action") >= 0) {
				RenewAccessToken ();
			}
			LOG.MethodExit(GetCompleteFunctionName (MethodInfo.GetCurrentMethod ()));
		}

		/// <summary>
		/// Uploads the image implementation.
		/// </summary>
		/// <returns>
		/// <c>true</c>, if image implementation was uploaded, <c>false</c> otherwise.
		/// </returns>
		/// <param name='s_path'>
		/// S_path.
		/// </param>
		/// <param name='s_name'>
		/// S_name.
		/// </param>
		/// <param name='image'>
		/// Image.
		/// </param>
		/// <param name='s_content'>
		/// S_content.
		/// </param>
		protected override bool uploadImageImpl (string s_path, string s_name, byte[] image, string s_content)
		{
			// The token is logged only as present or absent, never as its value.
			LOG.MethodEntry(GetCompleteFunctionName (MethodInfo.GetCurrentMethod ()), "s_name:{0} m_accessToken:{1} m_currentNotebook:{2}", s_name, m_accessToken.Equals(string.Empty) ? "(none)" : "****", m_currentNotebook);

			bool result = false;

			// The file name is recorded before the token check, so it is set even when nothing is
			// uploaded.
			m_sFileInUpload = s_name;

			if( !m_accessToken.Equals( string.Empty)) {
				try {
					//create a notestore instance by using the given access token and notestore url
					Uri noteStoreUrl = new Uri (m_noteStoreURL);
					TTransport noteStoreTransport = new THttpClient (noteStoreUrl);
					TProtocol noteStoreProtocol = new TBinaryProtocol (noteStoreTransport);
					NoteStore.Client noteStore = new NoteStore.Client (noteStoreProtocol);

					// gets the default notebook for the specified access token
					if( m_currentNotebook.Equals( string.Empty)) {
						// The default notebook is looked up only when none is known, and the
						// result is kept for later uploads.
						Notebook notebook = noteStore.getDefaultNotebook (m_accessToken);
						m_currentNotebook = notebook.Guid;
					}

					//create a note and set its properties
					Note note = new Note ();
					note.NotebookGuid = m_currentNotebook;
					note.Title = s_name;
					note.TagNames = new List<string>();
					note.TagNames.Add (evernoteDefaultNote);

					//create a new Resource

					//get MD5 checksum of the file
					MD5CryptoServiceProvider crypto = new MD5CryptoServiceProvider ();
					byte[] ourImageHash = crypto.ComputeHash (image);

					//create a new Data object and set the body of the file as its value
					Data resourceData = new Data ();
					resourceData.Size = image.Length;
					resourceData.BodyHash = ourImageHash;
					resourceData.Body = image;

					//create a new Resource object and specify the file type
					Resource resource = new Resource ();
					resource.Mime = s_content;
					resource.Data = resourceData;

					//add the resource to the note
					note.Resources = new List<Resource>();
					note.Resources.Add (resource);

					//now, create a note that references the data resource
					string imageHashValue = BitConverter.ToString (ourImageHash).Replace ("-", "").ToLower ();
					note.Content = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
							"<!DOCTYPE en-note SYSTEM \"http://xml.evernote.com/pub/enml2.dtd\">" +
							"<en-note>" + evernoteDefaultNote + "<br/>" + "<en-media type=\"" +
							s_content + "\" hash=\"" +
							imageHashValue + "\"/>" +
							"</en-note>";

					uploadContext context = new uploadContext();
					context.note = note;
					context.noteStore = noteStore;
					OnEvernoteDoneEvent evernoteUploadAsync = new OnEvernoteDoneEvent(OnEvernoteUploadAsyncInvoke);
					// createNote is queued through the browser control's BeginInvoke rather than
					// called here. Returning true therefore means the note was queued, not stored.
					uploadBrowser.BeginInvoke( evernoteUploadAsync, new object[]{ context});
					result = true;
				} catch ( Evernote.EDAM.Error.EDAMNotFoundException notFoundExc ) {
					m_errorHandler.ReportError( this, notFoundExc.Message);
					CancelUpload(false);
					LOG.Debug( "{0} Exception:{1}", GetCompleteFunctionName (MethodInfo.GetCurrentMethod ()), notFoundExc.Message);

				} catch ( Evernote.EDAM.Error.EDAMUserException userExc ) {
					LOG.Debug( "{0} Exception:{1}", GetCompleteFunctionName (MethodInfo.GetCurrentMethod ()), userExc.Message);
					// A user exception whose message is exactly "Resource.data.size" is reported
					// as code 413. Every other message is passed through as text.
					if( userExc.Message.Equals( "Resource.data.size")) {
						m_errorHandler.ReportError( this, GalviVoResources.IDS_HTTP_ERROR_413);
					} else {
						m_errorHandler.ReportError( this, userExc.Message);
					}
				}
			} 

			LOG.MethodExit(GetCompleteFunctionName (MethodInfo.GetCurrentMethod ()), "bRet:{0}", result);
			return result;
		}

		/// <summary>
		/// Gets the icon assembly.
		/// </summary>
		/// <returns>
		/// The icon assembly.
		/// </returns>
		protected override Bitmap getIconAssembly ()
		{
			return snsEvernotePlugin.Properties.Resources.sns_logo_evernote_small;
		}

		#region Inner class
		/// <summary>
		/// Check current evernote access token.
		/// </summary>
		protected bool CheckCurrentEvernoteAccessToken()
		{
			try
			{
				//create a handle to the userStore and check the API version
				Uri userStoreUrl = new Uri ("https://www.evernote.com/edam/user");
				TTransport userStoreTransport = new THttpClient (userStoreUrl);
				TProtocol userStoreProtocol = new TBinaryProtocol (userStoreTransport);
				Evernote.EDAM.UserStore.UserStore.Client userStore = new Evernote.EDAM.UserStore.UserStore.Client (userStoreProtocol);

				//check the API version
				bool versionOK = userStore.checkVersion ("Easy Document Creator",
					Evernote.EDAM.UserStore.Constants.EDAM_VERSION_MAJOR,
					Evernote.EDAM.UserStore.Constants.EDAM_VERSION_MINOR);
				if (!versionOK) {
					// Code 109 is reported when the service rejects this client's API version.
					m_errorHandler.ReportError( this, GalviVoResources.IDS_EDC_OBSOLETE_VERSION);
					return false;
				}

				//create a handle to the noteStore
				m_noteStoreURL = userStore.getNoteStoreUrl (m_accessToken);

			}
			catch( Exception )
			{
				// ignore
				return false;
			}

			return true;
		}

		public override void ResetToken ()
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));

			// Clearing both values means IsUploadAvailable stays false until a new login sets them
			// again.
			m_accessToken = "";
			m_currentNotebook = "";

			LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
		}

		/// <summary>
		/// Navigate to evernote default notebook.
		/// </summary>
		protected void ToEvernoteNotebook()
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), "m_noteStoreURL:{0} m_currentNotebook:{1}", m_noteStoreURL, m_currentNotebook);

			if( !m_noteStoreURL.Equals( string.Empty)) {
				// The default notebook is fetched only when none is cached, then shown in the
				// browser.
				if( m_currentNotebook.Equals(string.Empty)) {
					Uri noteStoreUrl = new Uri( m_noteStoreURL);
					TTransport noteStoreTransport = new THttpClient(noteStoreUrl);
					TProtocol noteStoreProtocol = new TBinaryProtocol( noteStoreTransport);
					NoteStore.Client noteStore = new NoteStore.Client( noteStoreProtocol);

					Notebook defaultNotebook = noteStore.getDefaultNotebook( m_accessToken);
					m_currentNotebook = defaultNotebook.Guid;
				}

				string navUrl = string.Format( "{0}/Home.action#b={1}&st=p", evernoteHost, m_currentNotebook);
				LOG.Debug( "{0} navUrl:{1}", GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), navUrl);
				NavigateTo(navUrl);
			}
			else
			{
				// Without a note store URL there is no notebook to show, so the browser goes
				// blank.
				NavigateToBlank();
			}
			LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
		}

		/// <summary>
		/// This bundles the client and the prepared note so both travel as one object through
		/// BeginInvoke.
		/// </summary>
		protected struct uploadContext {
			public NoteStore.Client noteStore;
			public Note note;
		}

		protected delegate void OnEvernoteDoneEvent(object value);

		private void OnEvernoteUploadAsyncInvoke( object value ) {
			LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), "m_accessToken:{0}", m_accessToken.Equals(string.Empty) ? "(none)" : "****");

			// Only a boxed uploadContext gets through. Anything else, or null, leaves the method
			// without uploading or reporting progress.
			uploadContext? context = value as uploadContext?;
			if( !context.HasValue) {
				return;
			}

			// With no access token, nothing is uploaded and no completion is posted.
			if( !m_accessToken.Equals(string.Empty)) {
				try {
					context.Value.noteStore.createNote( m_accessToken, context.Value.note);
				} catch ( Evernote.EDAM.Error.EDAMNotFoundException notFoundExc ) {
					LOG.Debug( "{0} Exception:{1}", GetCompleteFunctionName (MethodInfo.GetCurrentMethod ()), notFoundExc.Message);
					m_errorHandler.ReportError( this, notFoundExc.Message);
				} catch ( Evernote.EDAM.Error.EDAMUserException userExc ) {
					LOG.Debug( "{0} Exception:{1}", GetCompleteFunctionName (MethodInfo.GetCurrentMethod ()), userExc.Message);
					if( userExc.Message.Equals( "Resource.data.size")) {
						m_errorHandler.ReportError( this, GalviVoResources.IDS_HTTP_ERROR_413);
					} else {
						m_errorHandler.ReportError( this, userExc.Message);
					}
				}
				OnEvernoteDoneEvent evernoteUploadAsyncDone = new OnEvernoteDoneEvent(OnEvernoteUploadAsyncDone);
				// While more files remain, continueUpload starts the next one and reports its own
				// progress. Only the last file falls through to the 100 report below.
				if( continueUpload()) {
					return;
				}

				uint percent = 100;
				uploadBrowser.BeginInvoke( evernoteUploadAsyncDone, new object[]{percent});
			}
			LOG.MethodExit(GetCompleteFunctionName (MethodInfo.GetCurrentMethod ()));
		}

		private void OnEvernoteUploadAsyncDone( object value )
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));

			try {
				if (m_send != null) {
					m_send.OnChange( GalviVo.CGalviVo.GUID_EDCPBase, GalviVo.CGalviVo.EDCPR_BASE_SCALE, ref value);
					// Progress goes to the host as 0 to 99 while files remain. The value 100 is
					// sent only after the last file, so 100 means the whole batch is done.
					uint percent = (uint)value; // 0~99 : 100
					// Both completion and cancellation end the batch through CancelUpload(true).
					// Any other value refreshes the sender and keeps the session marked as logged
					// in.
					if (percent == 100 || m_bCancel) { // Since percent isn't able to be 100, the reaching of value 100 presents that the percent process has been done
						CancelUpload(true);
						uploadBrowser.Refresh();

					} else {
						m_send.Refresh();
						m_bLoggedIn = true;
					}
				}
			}
			catch( Exception e)
			{
				LOG.Debug( "{0} Exception:{1}", GetCompleteFunctionName (MethodInfo.GetCurrentMethod ()), e.Message);
				m_bLoggedIn = false;
				m_errorHandler.ReportError( this, e);
			}

			LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));
		}

		/// <summary>
		/// Continues the upload.
		/// </summary>
		/// <returns>
		/// The upload.
		/// </returns>
		protected virtual bool continueUpload()
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()), "m_nFileIndex:{0}", m_nFileIndex);

			OnEvernoteDoneEvent evernoteUploadAsyncDone = new OnEvernoteDoneEvent(OnEvernoteUploadAsyncDone);
			m_nFileIndex++;

			// m_nFileIndex is used as the index of the next file and is incremented before this
			// check. Index 0 is never picked here, and the batch stops once the index reaches the
			// file count or m_bCancel is set.
			if( m_bCancel == false && m_nFileIndex < m_sFiles.Length ) {
				if( UploadImage( (string)m_sFiles.GetValue( m_nFileIndex))) {
					// This is the share of files already handed to UploadImage. For example, with
					// 4 files, m_nFileIndex 1 gives 1*100/4 = 25. Because m_nFileIndex is below the file
					// count here, the result stays under 100.
					uint percent = (uint)((float)(m_nFileIndex*100) / m_sFiles.Length);
					if (m_send != null) {
						uploadBrowser.BeginInvoke( evernoteUploadAsyncDone, new object[]{ percent});
					}
					// True means another file was started. The caller then skips the final 100
					// report.
					return true;
				}
				// A file that could not be started was reported by UploadImage; the next one is
				// tried.
				return continueUpload();
			}
			LOG.MethodExit(GetCompleteFunctionName(MethodInfo.GetCurrentMethod()));

			return false;
		}

		private void ProcessException( Exception ex) {
			// Code 108 is reported no matter which exception is passed in.
			m_errorHandler.ReportError( this, GalviVoResources.IDS_UPLOAD_ERROR);
		}

		private string ExtractParameterFromURL( string url, string param, int start_index) {
			if( param.Equals(string.Empty)) {
				return string.Empty;
			}

			// A trailing '=' is added so "oauth_token" does not match inside a longer name such as
			// "oauth_token_secret".
			if( !param.EndsWith("=")) {
				param += '=';
			}

			start_index = url.IndexOf( param, start_index);
			if( start_index >= 0)
			{
				// The value runs to the next '&', or to the end of the string. For example,
				// "a=1&b=2" with "b" gives "2".
				int end_index = url.IndexOf( '&', start_index + param.Length);
				if( end_index < 0) {
					end_index = url.Length;
				}

				return url.Substring( start_index + param.Length, end_index - start_index - param.Length);
			}

			// A missing parameter returns an empty string, and callers treat that as absent.
			return string.Empty;
		}
		#endregion
	}
}
