/*
 * Turns errors reported by plug-ins into localized message dialogs shown through a COM object. The
 * constructor reads the language and the right-to-left flag from the registry, then maps message
 * IDs and HTTP status codes to resource texts. The ReportError overloads build a caption from the
 * plug-in's name and take the text from that map. When no text is found, they fall back to generic
 * captions and the raw message. All dialogs go through the static MessageBox.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Forms;
//==========================EDC CHANALE=============================///
using COMClasse;
using Microsoft.Win32;

namespace GalviVo
{
	public class ErrorHandler 
	{
        #region Fields

        private string m_sLang = null;
        private int m_nRTL = 0;

        private Dictionary<int,string> httpErrorsTexts = 
            new Dictionary<int, string>();
        #endregion

        #region Standard contructs 

        public ErrorHandler ()
        {
            // m_sLang is always null at this point, so the registry is read on every construction.
            if(m_sLang == null)
            {
                LocalConfigurationManager lcm=new LocalConfigurationManager();
                RegistryKey rootRegKey=Microsoft.Win32.Registry.LocalMachine;

                RegistryKey regResource = rootRegKey.OpenSubKey(LocalConfigurationManager.edcResourceKey);
                lcm.GetCurrentLanguage(ref m_sLang, regResource);

                m_nRTL = lcm.GetRTL(regResource);
            }
            #region fill known http errors
            // These IDs must differ from each other and from the status codes below, because
            // loadHttpErrorFromresource uses Dictionary.Add, which throws on a repeated key.
            loadHttpErrorFromresource(GalviVoResources.IDS_EDC_OBSOLETE_VERSION);
            loadHttpErrorFromresource(GalviVoResources.IDS_INVALID_IMAGE_FORMAT);
            loadHttpErrorFromresource(GalviVoResources.IDS_EXCEEDED_IMAGE_QUOTA);
            loadHttpErrorFromresource(GalviVoResources.IDS_ACCOUNT_NOT_EXIST);
            loadHttpErrorFromresource(GalviVoResources.IDS_CONNECTION_ERROR);
            // Status codes double as lookup IDs, for example 401 for Unauthorized, so a text
            // exists only if LocalString returns non-empty text for that number.
            loadHttpErrorFromresource( (int) HttpStatusCode.Unauthorized );
            loadHttpErrorFromresource( (int) HttpStatusCode.Forbidden );
            loadHttpErrorFromresource( (int) HttpStatusCode.RequestEntityTooLarge );
            loadHttpErrorFromresource( (int) HttpStatusCode.InternalServerError );
            loadHttpErrorFromresource( (int) HttpStatusCode.ServiceUnavailable );
            loadHttpErrorFromresource( (int) HttpStatusCode.GatewayTimeout );
            #endregion
        }
        #endregion

		public void ReportError( snsPluginInterface caller, string message )
		{
			MessageBox(ConstructCaption(caller),  message );
		}

        public void ReportError( snsPluginInterface caller, WebException ex )
        {
            // Only protocol errors carry a server status. A known status shows its localized text
            // under the plug-in caption, and an unknown one uses a caption such as "HTTP error
            // with code: 404" with the exception message. Failures such as timeouts fall to the
            // generic captions below.
            if (WebExceptionStatus.ProtocolError == ex.Status)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if(null != resp)
                {
                    string message = null;
                    if (httpErrorsTexts.TryGetValue((int)resp.StatusCode, out message))
                    {
                        MessageBox(ConstructCaption(caller), message);
                        return;
                    }
                    else
                    {
                        MessageBox(string.Format("HTTP error with code: {0}",
                            (int) resp.StatusCode),
                            ex.Message);
                    }
                }
                else
                {
                    MessageBox("Non HTTP response exception:",
                        ex.Message);
                }
            }
            else
            {
                MessageBox( "Non HTTP protocol web exception:", ex.Message);
            }
        }

		public void ReportError( snsPluginInterface caller, Exception ex )
		{
			if(ex is WebException)
			{
				ReportError(caller, ex as WebException);
			}
			else
			{
                MessageBox(ConstructCaption(caller), ex.Message);
			}
		}
		/// <summary>
		/// An unknown code shows IDS_UPLOAD_ERROR with an empty caption, not the code itself.
		/// </summary>
		public void ReportError( snsPluginInterface caller, int errorCode )
		{
			string message;
            if (httpErrorsTexts.TryGetValue(errorCode, out message))
			{
                MessageBox(ConstructCaption(caller), message);
			}
			else
			{
				MessageBox(""  ,LocalString.GetString(GalviVoResources.IDS_UPLOAD_ERROR ,"") );
			}
		}

		public string ConstructCaption(snsPluginInterface caller)
		{
			// The colon goes before the name for right-to-left text, as in ":Name", and after it
			// otherwise, as in "Name:". A null caller gets a fixed caption.
			if (null != caller)
            {
                //1 is Right to Left
                if(m_nRTL==1)
                    return string.Format(":{0}", caller.GetSNSName());
                else
                    return string.Format("{0}:", caller.GetSNSName());
            }
            else
                return "Unimplemented caller error: " ;
        }

		public static void MessageBox(string caption, string message)
		{
			// The COM object is created outside the try, so a creation failure reaches the caller.
			// Errors from DoMessage are swallowed, and the dialog simply does not appear.
			EDCInfoClass objEDC=new EDCInfoClass();
			IEDCDispatch iEDC=(IEDCDispatch)objEDC;
			try
            {
                iEDC.DoMessage(MainHandle, message, caption, 500, 0x20000, IntPtr.Zero);
            }
            catch (Exception)
            {
            }
		}


		/// <summary>
		/// very simple method to load error message from resourcefile
		/// IT returns error message texts that were placed in Resources.resx
		/// 
		/// </summary>
		private void loadHttpErrorFromresource( int errorID )
		{
			string errorStr = LocalString.GetString( errorID, string.Empty );
			// Empty results are skipped, so a missing resource leaves its key absent and lookups
			// use the generic fallbacks.
			if(!errorStr.Equals(string.Empty))
				httpErrorsTexts.Add( errorID, errorStr );
		}

        /// <summary>
        /// Stays IntPtr.Zero unless assigned, and every dialog passes its current value to
        /// DoMessage.
        /// </summary>
        public static IntPtr MainHandle = IntPtr.Zero;
    }
}
