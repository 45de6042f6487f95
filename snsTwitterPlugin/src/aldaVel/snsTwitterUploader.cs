/*
 * Posts images to Twitter for the base uploader, one file at a time, with a status line and a
 * numbered suffix when there are several files. UploadImage skips files over the size limit and
 * reports each one, then hands the rest to uploadImageImpl. That method starts the post
 * asynchronously and sends the result to the base completion handler, or reports the failure and
 * ends the batch.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Net;
using GalviVo;
using EasyDocumentCreator.SNS.Logger;
using snsTwitterPlugin.Properties;
using Spring.IO;
using Spring.Social.Twitter.Api;
using Spring.Social.OAuth1;
using Spring.Social.Twitter.Connect;

namespace aldaVel
{
	public class snsTwitterUploader : snsBaseTwitterUploader
	{
		protected const string twitterUpdateMediaUrl =  "https://api.twitter.com/1.1/statuses/update_with_media.json";

		/// <summary>
		/// Size limit in bytes; larger files are skipped, not resized.
		/// </summary>
		protected const int twitterMaxFileLimit = 3145000; //https://dev.twitter.com/rest/reference/post/statuses/update_with_media

		/// <summary>
		/// Under the Chinese locale the name is empty.
		/// </summary>
		public override string GetSNSName() { return GetLocale().Equals("Chinese")? string.Empty : "Twitter"; }

		public override string GetSNSDescription() { return "Twitter is a microblogging service that enables its users to send and read text-based messages of up to 140 characters, known as \"tweets\"."; }

		// Initialising browser
		public override void Init(WebBrowser browser, CGalviVo send, ErrorHandler errorHandler, Array listOfFiles, string status)
		{
			base.Init(browser, send, errorHandler, listOfFiles, status);
		}

		public override bool IsUploadAvailable()
		{
			return m_bLoggedIn && (m_sFiles.Length > 0);
		}

		protected override bool uploadImageImpl(string s_path, string s_name, byte[] image, string s_content)
		{
			LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()), "s_name:{0}", s_name);
			bool ret = false;

			m_sFileInUpload = s_name;
			// Only the second and later files of a batch carry a suffix: index 1 of 3 gives "
			// (2)".
			string numberedSuffix = m_sFiles.Length == 1 || m_nFileIndex == 0 ? "" : $" ({m_nFileIndex + 1})";
			string msg = m_status.Length > 0 ? m_status + numberedSuffix : twitMessage + numberedSuffix;
			try
			{
				m_bUploadInProgress = true;
				var uploadAsyncTask = twitter.TimelineOperations.UpdateStatusAsync(msg, new FileResource(s_path));

				uploadAsyncTask.ContinueWith(tweet =>
					{
						// A post that fails ends the batch as a post that cannot start does.
						if (tweet.IsFaulted)
						{
							// The task wraps the failure in an AggregateException, so the inner
							// exception is the one reported.
							m_errorHandler.ReportError(this, tweet.Exception.InnerException);
							m_bUploadInProgress = false;
							CancelUpload(false);
						}
						else
						{
							m_twitWebClient_UploadDataCompleted(tweet.Result);
						}
					});
				// True means the post was started, not that it succeeded; the result arrives in
				// the continuation on a pool thread.
				ret = true;

			}
			catch (Exception ex)
			{
				LOG.Debug("{0} Exception:{1}", GetCompleteFunctionName(MethodBase.GetCurrentMethod()), ex.Message);
				m_errorHandler.ReportError(this, ex);

				CancelUpload(false);
				ret = false;
			}
			LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()), "bRet:{0}", ret);
			return ret;

		}

		protected override Bitmap getIconAssembly() { return Resources.sns_logo_twitter_small; }

		public override bool UploadImage(string s_path)
		{
			// Each new post clears an earlier cancel, so a fresh batch can run.
			m_bCancel = false;
			string shortFileName = Path.GetFileName(s_path);
			var image = File.ReadAllBytes(s_path);
			LOG.MethodEntry(GetCompleteFunctionName(MethodBase.GetCurrentMethod()), "s_path:{0} image.Length:{1} m_nFileIndex:{2}",
				s_path, image.Length, m_nFileIndex);
			string sImageContent = GetContentFromPath(s_path);
			// Oversized files are skipped in turn until one fits; with files of 4 MB, 2 MB and
			// index 0, the first is reported and the second is posted.
			while (image.Length > twitterMaxFileLimit)
			{
				m_errorHandler.ReportError(this, (int)HttpStatusCode.RequestEntityTooLarge);
				m_nFileIndex = m_nFileIndex + 1;
				if (false == m_bCancel && m_nFileIndex < m_sFiles.Length)
				{
					s_path = (string)m_sFiles.GetValue(m_nFileIndex);
					shortFileName = Path.GetFileName(s_path);
					image = File.ReadAllBytes(s_path);
				}
				else
				{
					// When every remaining file is too large, the batch ends as finished and
					// nothing is posted.
					CancelUpload(true);
					return false;
				}
			}
			m_sFileInUpload = shortFileName;
			LOG.MethodExit(GetCompleteFunctionName(MethodBase.GetCurrentMethod()));
			return uploadImageImpl(s_path, shortFileName, image, sImageContent);
		}

		protected override void navigateToSignedInURL()
		{
			NavigateTo(twitPostedUrl);
		}

		public snsTwitterUploader() { }
	}
}
