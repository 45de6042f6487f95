/*
 * snsPluginInterface.cs
 * NOTES: This is the initialization for the Objects that get imported.
 * 		This file defines the methods that other assemblies must have in order to be used by the GalviVo 
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

// Namespace has to be the same as the namespace of the main assembly
namespace GalviVo
{
	/// <summary>
	/// The interface for the applications allowed to upload files to internet sites.
	/// IMPORTANT: Don't forget to add the installerts for a new plugin (ie: for new SNS-sites) to GalviVo.iss
	/// </summary>
	public interface snsPluginInterface
	{
		#region methods

		string GetSNSName();
		string GetSNSDescription();
		/// <summary>
		/// The method argument is normally taken from MethodBase.GetCurrentMethod, and the plug-in
		/// builds a name from it.
		/// </summary>
		string GetCompleteFunctionName(MethodBase method);
		Bitmap GetIcon();

		#endregion methods
        #region GalviVo
        string GetCurrentUploadedFile();
		/// <summary>
		/// Init receives the shared browser, the sender and the error handler before any upload
		/// method is called. listOfFiles holds the files to upload.
		/// </summary>
		void Init(System.Windows.Forms.WebBrowser browser, CGalviVo send, ErrorHandler errorHandler,Array listOfFiles,string status);
		bool IsUploadAvailable();
		/// <summary>
		/// The return value reports success for a single file path.
		/// </summary>
		bool UploadImage(string s_path);
		/// <summary>
		/// isWellFinished separates a finished run from a cancellation made by the user.
		/// </summary>
		void CancelUpload(bool isWellFinished);
		void ProcessAutorizedURL(string sUrl); /* Authorization required only for first time, not session*/

		/// <summary>
		/// This reports whether the upload was cancelled.
		/// </summary>
		bool WasCanceled();
		void SetStatusMessage(string status);
		#endregion GalviVo
	}
}
