using System;
using System.IO;
using System.Text;
using System.Net;
using System.Web;
using System.Security.Cryptography.X509Certificates;


namespace aldaVel
{
    /// <summary>
    /// HttpAPILayer -
    ///     a utility object for calling Http servers
    /// </summary>
    public class HttpAPILayer
    {
        #region Class SOLRAZOWebRequest
        
        /// <summary>
        /// SOLRAZOWebRequest - WebClient wrapper object.
        /// </summary>
        public class SOLRAZOWebRequest
        {
            /// <summary>
            /// One WebClient per request object, so headers and event handlers added here stay on
            /// it for every later call.
            /// </summary>
            protected WebClient client = new System.Net.WebClient();
            protected string m_uri = string.Empty;
            protected string boundary, header, footer;
            protected string contentEncoding = "iso-8859-1";
            private StringBuilder contents = new StringBuilder();
            protected byte[] blob;
            protected QueryContentType m_type;
            protected string uriparams = string.Empty;

            public SOLRAZOWebRequest()
            {
                // A fresh GUID per instance keeps the multipart boundary unlikely to appear inside
                // the body; the Content-Type header and the header/footer lines must all use this
                // same value.
                boundary = System.Guid.NewGuid().ToString();
                header = string.Format("--{0}", boundary);
                footer = string.Format("--{0}--", boundary);
            }

            /// <summary>
            /// Builds the body bytes. Form text is encoded as UTF-8, while the blob is
            /// round-tripped through contentEncoding (iso-8859-1), which maps every byte to one
            /// character and back, so binary data passes through unchanged apart from the appended
            /// line break.
            /// </summary>
            public byte[] ConstructRawQuery()
            {
                if (blob != null)
                {
                    // With both form text and a blob, the blob follows the form text and the
                    // closing boundary is added after it.
                    if (contents.Length > 0)
                    {
                        Byte[] data1 = System.Text.Encoding.UTF8.GetBytes(contents.ToString());
                        StringBuilder tmp = new StringBuilder();
                        tmp.AppendLine(Encoding.GetEncoding(contentEncoding).GetString(blob));
                        tmp.AppendLine(footer);
                        Byte[] data2 = System.Text.Encoding.GetEncoding(contentEncoding).GetBytes(tmp.ToString());

                        Byte[] alldata = new byte[data1.Length + data2.Length];
                        Buffer.BlockCopy(data1, 0, alldata, 0, data1.Length);
                        Buffer.BlockCopy(data2, 0, alldata, data1.Length, data2.Length);
                        return alldata;

                    }
                    else if (contents.Length == 0)
                    {
                        // A blob without form text is sent alone, with no closing boundary.
                        StringBuilder tmp = new StringBuilder();
                        tmp.AppendLine(Encoding.GetEncoding(contentEncoding).GetString(blob));
                        return Encoding.GetEncoding(contentEncoding).GetBytes(tmp.ToString());
                    }
                }
                else
                {
                    // Without a blob, multipart bodies end with the footer, added to a copy of
                    // contents so that calling this twice gives the same body.
                    StringBuilder body = new StringBuilder(contents.ToString());
                    if (m_type == QueryContentType.MultipartFormData)
                        body.AppendLine(footer);
                    return System.Text.Encoding.UTF8.GetBytes(body.ToString());
                }
                // Reached only when blob is set and contents.Length is negative, which cannot
                // happen, so in practice this never returns null.
                return null;
            }

            public void Construct(string uri)
            {
                // Expect100Continue is process-wide on ServicePointManager, so it affects every
                // later request in the application, not just this one.
                System.Net.ServicePointManager.Expect100Continue = false;
                m_uri = uri;
            }

            public string InvokeGetSync()
            {
                return client.DownloadString(m_uri);
            }

            public byte[] InvokePostSync()
            {
                return client.UploadData(new Uri(m_uri), ConstructRawQuery());
            }

            /// <summary>
            /// Handlers are added with +=, so calling this more than once on the same instance
            /// subscribes them again and each event fires several times.
            /// </summary>
            public void InvokePostAsync(UploadProgressChangedEventHandler progresshandler, UploadDataCompletedEventHandler completehandler)
            {
                client.UploadDataCompleted += completehandler;
                client.UploadProgressChanged += progresshandler;
                // uriparams is appended as a query string; text sections added through
                // AddFormDataSectionWithText therefore go both in the body and in the URL.
                Uri uri = new Uri(String.IsNullOrEmpty(uriparams) ? m_uri : m_uri + "?" + uriparams);
                client.UploadDataAsync(uri, ConstructRawQuery());
            }

            public void InvokePostAsync(string parameters, UploadProgressChangedEventHandler progresshandler, UploadDataCompletedEventHandler completehandler)
            {
                // Replaces any parameters collected by AddFormDataSectionWithText instead of
                // adding to them.
                uriparams = parameters;
                InvokePostAsync(progresshandler, completehandler);
            }

            public void AddAuthorizationHeader(string headercontent)
            {
                client.Headers.Add("Authorization", headercontent);
            }

            /// <summary>
            /// Must be called before ConstructRawQuery, because m_type decides whether the
            /// multipart footer is added. Any other value leaves Content-Type unset.
            /// </summary>
            public void AddContentTypeHeader(QueryContentType contenttype)
            {
                m_type = contenttype;
                if (contenttype == QueryContentType.Application)
                    client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                else if (contenttype == QueryContentType.MultipartFormData)
                    client.Headers.Add("Content-Type", string.Format("multipart/form-data; boundary={0}", boundary));
            }

            /// <summary>
            /// Name and value are appended as given; callers must URL-encode them, since '&amp;' or
            /// '=' inside them would split the pair.
            /// </summary>
            public void AddApplicationFormParameter(string param, string value)
            {
                if (contents.Length > 0)
                    contents.Append("&");
                contents.Append(string.Format("{0}={1}", param, value));
            }

            public void AddFormDataSection(string section)
            {
                contents.AppendLine(header);
                contents.AppendLine(string.Format("Content-Disposition: form-data; name=\"{0}\"", section));
                
            }

            /// <summary>
            /// Produces a section header, a blank line, then the text. Example: section "id", text
            /// "a b" also adds "id=a+b" to uriparams.
            /// </summary>
            public void AddFormDataSectionWithText(string section, string text)
            {
                AddFormDataSection(section);
                AddContentLine();
                AddContentLine(text);

                if (uriparams.Length > 0)
                    uriparams += "&";
                uriparams += string.Format("{0}={1}", section, HttpUtility.UrlEncode(text));
            }

            public void AddFormSectionFromParam(string name,string value)
            {
                // The pair is a parameter of the Content-Disposition line: name "name" and value
                // "title" give form-data; name="title".
                contents.AppendLine(header);
                contents.AppendLine(string.Format("Content-Disposition: form-data; {0}=\"{1}\"", name, value));
            }

            public void AddContentLine()
            {
                contents.AppendLine();
            }

            public void AddContentLine(string line)
            {
                contents.AppendLine(line);
            }

            public void AddFooter()
            {
                contents.AppendLine(footer);
            }

            public void AddBlob(byte[] newblob)
            {
                blob = newblob;
            }
        }
        #endregion

        #region Static Helper Methods

        /// <summary>
        /// CallFunctionGetSync - performs a GET request and returns the response body as a string, or null on failure
        /// </summary>
        /// <param name="url"></param>
        /// <param name="queryString"></param>
        /// <returns></returns>
        public static string CallFunctionGetSync(string url, string queryString)
        {
            string output = null;

            if (!String.IsNullOrEmpty(queryString))
                url = url + "?" + queryString;

            //Set up the HttpWebRequest. 
            System.Net.HttpWebRequest webRequest = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;

            //Set up Header info

            webRequest.Method = "GET";
            webRequest.ServicePoint.Expect100Continue = false;
            // 20 seconds for the response, and the connection is not reused, so each call opens a
            // new one.
            webRequest.Timeout = 20000;
            webRequest.ServicePoint.ConnectionLeaseTimeout = 20000;
            webRequest.ServicePoint.MaxIdleTime = 20000;
            webRequest.KeepAlive = false;

            StreamReader sr = null;
            Stream webStream = null;

            //Get Response 
            try
            {
                webStream = webRequest.GetResponse().GetResponseStream();

                //Read the response stream.
                sr = new System.IO.StreamReader(webStream);
                output = sr.ReadToEnd();

            }
            catch
            {
            }

            finally  //watch memory overhead
            {
                if (webStream != null)
                {
                    webStream.Close();
                    webStream = null;
                }
                if (sr != null)
                {
                    sr.Close();
                    sr = null;
                }
                if (webRequest != null)
                {
                    webRequest = null;
                }
            }
            return output;
        }

        /// <summary>
        /// Extracts a single value from a query string without using HttpContext. Query value is not decoded.
        /// </summary>
        /// <param name="url">Url to get the value from</param>
        /// <param name="param">parameter to retrieve.</param>
        /// <param name="start_index">position in the string from where to start looking for the value.</param>
        /// <returns></returns>
        public static string ExtractParameterFromURL(string url, string param, int start_index)
        {
            // url is not checked, so a null url throws.
            if (param.Equals(string.Empty))
                return string.Empty;

             // Example: url "x?a=1&b=2", param "b" searches for "b=" and returns "2". A match
             // counts only at the start or after '?', '&' or '#', so "b" does not match inside "ab=".
             if (!param.EndsWith("="))
                 param += "=";

             start_index = url.IndexOf(param, start_index);
             while (start_index > 0 && "?&#".IndexOf(url[start_index - 1]) < 0)
                 start_index = url.IndexOf(param, start_index + 1);
             if (start_index >= 0)
             {
                 int end_index = url.IndexOf('&', start_index + param.Length);
                 if (end_index < 0)
                     end_index = url.Length;

                 return url.Substring(start_index + param.Length, end_index - start_index - param.Length);
             }
            
            return string.Empty;
        }

        /// <summary>
        /// Checks to see if the URL/connection is valid
        /// </summary>
        /// <returns>True if available, False if not.</returns>
        public static bool IsConnectionAvailable(string url_to_check)
        {         
             try
             {                 
                // Expects a host name, not a full URL. Resolution failure or an empty result ends
                // in the catch and returns false.
                IPAddress[] ips = Dns.GetHostAddresses(url_to_check);
                 
                 //Return status information
                 return (ips[0].ToString().Length > 6);
             }
             catch
             {
                 return false;
             }
        }

        /// <summary>
        /// Checks to see if the URL/connection is accessible, i.e. the uri path exists or the headers don't return an error code!
        /// </summary>
        /// <param name="url_to_check">HTTP URI to test</param>
        /// <returns></returns>
        public static bool IsConnectionAccessible(string url_to_check)
        {
            try
            {
                Uri absoluteUri = new UriBuilder(url_to_check).Uri;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(absoluteUri);
                
                // The response is disposed straight away; only reaching here matters. Non-2xx
                // statuses throw WebException and give false.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                }
                
                //Return status information
                return true;
            }
            catch
            {
                return false;
            }
        }
        

        #endregion

        #region Enums

        /// <summary>
        ///  Http Operating mode
        /// </summary>
        public enum QueryContentType
        {
            /// <summary>Request data in multi-part form format (ie. form values and header in a full http request)</summary>
            MultipartFormData = 0,
            /// <summary>Request data as application/xwwwformurlencoded string (eg. Application Url Encoded Strings)</summary>
            Application = 1
        }    
        
        #endregion
    }

}
