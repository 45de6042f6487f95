/*
 * Stand-in for Google's GData client library (Google.GData.Client), with the members the Google
 * plug-ins (Picasa, Google Drive) call. OAuthUtil talks OAuth 2 with the token endpoint over HTTP
 * (answered by the services' stand-in server); the services keep their data in the services'
 * stand-in folder ($EDC_SERVICES_DIR/google): tokens/ACCESS-TOKEN names the user the token was
 * issued to, and users/USER holds that user's data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace Google.GData.Client
{
    public class LoggedException : Exception
    {
        public LoggedException(string message) : base(message) { }
    }

    public class AuthenticationException : LoggedException
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class ServiceUnavailableException : AuthenticationException
    {
        public ServiceUnavailableException(string message) : base(message) { }
    }

    public class CaptchaRequiredException : AuthenticationException
    {
        public CaptchaRequiredException(string message) : base(message) { }
    }

    public class GDataRequestException : LoggedException
    {
        public GDataRequestException(string message) : base(message) { }
    }

    public class OAuth2Parameters
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scope { get; set; }
        public string RedirectUri { get; set; }
        public string ResponseType { get; set; }
        public string ApprovalPrompt { get; set; }
        public string AccessType { get; set; }
        public string AccessCode { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string TokenType { get; set; }
        public DateTime TokenExpiry { get; set; }
    }

    public static class OAuthUtil
    {
        public const string AuthorizationUri = "https://accounts.google.com/o/oauth2/auth";
        public const string TokenUri = "https://accounts.google.com/o/oauth2/token";

        public static string CreateOAuth2AuthorizationUrl(OAuth2Parameters parameters)
        {
            return AuthorizationUri + "?" + Form(new Dictionary<string, string> {
                { "response_type", parameters.ResponseType ?? "code" }, { "client_id", parameters.ClientId },
                { "redirect_uri", parameters.RedirectUri }, { "scope", parameters.Scope },
                { "access_type", parameters.AccessType }, { "approval_prompt", parameters.ApprovalPrompt } });
        }

        /// <summary>
        /// Exchanges the authorisation code at the token endpoint and keeps the tokens in the parameters.
        /// </summary>
        public static void GetAccessToken(OAuth2Parameters parameters)
        {
            byte[] body = Encoding.UTF8.GetBytes(Form(new Dictionary<string, string> {
                { "code", parameters.AccessCode }, { "client_id", parameters.ClientId }, { "client_secret", parameters.ClientSecret },
                { "redirect_uri", parameters.RedirectUri }, { "grant_type", "authorization_code" } }));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TokenUri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                var answer = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd());
                object value;
                parameters.AccessToken = (string)answer["access_token"];
                parameters.TokenType = (string)answer["token_type"];
                parameters.TokenExpiry = DateTime.Now.AddSeconds(Convert.ToDouble(answer["expires_in"]));
                if (answer.TryGetValue("refresh_token", out value))
                    parameters.RefreshToken = (string)value;
            }
        }

        private static string Form(Dictionary<string, string> values)
        {
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, string> pair in values)
                if (pair.Value != null)
                    pairs.Add(pair.Key + "=" + HttpUtility.UrlEncode(pair.Value));
            return String.Join("&", pairs);
        }
    }

    public static class Utilities
    {
        public static string EncodeSlugHeader(string slug)
        {
            return slug == null ? "" : HttpUtility.UrlEncode(slug).Replace("+", "%20");
        }
    }

    public abstract class Authenticator
    {
        protected Authenticator(string applicationName)
        {
            Application = applicationName;
        }

        public string Application { get; private set; }
    }

    public class OAuth2Authenticator : Authenticator
    {
        public OAuth2Authenticator(string applicationName, OAuth2Parameters parameters) : base(applicationName)
        {
            Parameters = parameters;
        }

        public OAuth2Parameters Parameters { get; private set; }

        /// <summary>
        /// Unlike the GData library's OAuth2Authenticator, which adds the access token as a Bearer
        /// Authorization header to each request it creates, this stub only sets the method. Here
        /// the user is found from the token on disk by Service.UserFolder instead.
        /// </summary>
        public WebRequest CreateHttpWebRequest(string httpMethod, Uri targetUri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUri);
            request.Method = httpMethod;
            return request;
        }
    }

    public class GOAuth2RequestFactory
    {
        /// <summary>
        /// This stub ignores service and applicationName, and only stores AccountType, UseSSL and
        /// Timeout, while the GData library's factory uses them for the requests it makes.
        /// </summary>
        public GOAuth2RequestFactory(string service, string applicationName, OAuth2Parameters parameters)
        {
            Parameters = parameters;
        }

        public OAuth2Parameters Parameters { get; private set; }
        public string AccountType { get; set; }
        public bool UseSSL { get; set; }
        public int Timeout { get; set; }
    }

    public class MediaFileSource
    {
        private readonly Stream m_stream;
        private readonly string m_path;

        public MediaFileSource(Stream data, string fileName, string mimeType)
        {
            m_stream = data;
            Name = fileName;
            ContentType = mimeType;
        }

        public MediaFileSource(string fileName, string mimeType)
        {
            m_path = fileName;
            Name = Path.GetFileName(fileName);
            ContentType = mimeType;
        }

        public string Name { get; private set; }
        public string ContentType { get; private set; }

        public byte[] GetData()
        {
            if (m_path != null)
                return File.ReadAllBytes(m_path);
            MemoryStream data = new MemoryStream();
            m_stream.CopyTo(data);
            return data.ToArray();
        }
    }

    public class AtomTextConstruct
    {
        public string Text { get; set; }
    }

    public class AtomUri
    {
        private readonly string m_uri;

        public AtomUri(string uri)
        {
            m_uri = uri;
        }

        public override string ToString()
        {
            return m_uri;
        }
    }

    public class AtomLink
    {
        public AtomLink(string href)
        {
            HRef = href;
        }

        public string HRef { get; private set; }
        public string Rel { get; set; }
    }

    public class AtomEntry
    {
        public AtomEntry()
        {
            Title = new AtomTextConstruct();
            Summary = new AtomTextConstruct();
            Links = new List<AtomLink>();
        }

        public string Id { get; set; }
        public AtomTextConstruct Title { get; private set; }
        public AtomTextConstruct Summary { get; private set; }
        public AtomUri AlternateUri { get; set; }
        public List<AtomLink> Links { get; private set; }
        public MediaFileSource MediaSource { get; set; }
        public Service Service { get; set; }
    }

    public class AsyncOperationCompletedEventArgs : EventArgs
    {
        public AsyncOperationCompletedEventArgs(Exception error, bool cancelled, object userState)
        {
            Error = error;
            Cancelled = cancelled;
            UserState = userState;
        }

        public Exception Error { get; private set; }
        public bool Cancelled { get; private set; }
        public object UserState { get; private set; }
    }

    public class AsyncOperationProgressEventArgs : EventArgs
    {
        public AsyncOperationProgressEventArgs(int progressPercentage, object userState)
        {
            ProgressPercentage = progressPercentage;
            UserState = userState;
        }

        public int ProgressPercentage { get; private set; }
        public object UserState { get; private set; }
    }

    public delegate void AsyncOperationCompletedEventHandler(object sender, AsyncOperationCompletedEventArgs e);
    public delegate void AsyncOperationProgressEventHandler(object sender, AsyncOperationProgressEventArgs e);

    /// <summary>
    /// Runs the operations of one user state off the calling thread, reporting progress and
    /// completion, until its work ends or CancelAsync cancels it.
    /// </summary>
    public class AsyncOperations
    {
        private readonly List<object> m_cancelled = new List<object>();

        public event AsyncOperationCompletedEventHandler AsyncOperationCompleted;
        public event AsyncOperationProgressEventHandler AsyncOperationProgress;

        /// <summary>
        /// Runs the work in steps (each returns its percentage, 100 at the end).
        /// </summary>
        public void Run(object sender, object userState, Func<int> step)
        {
            lock (m_cancelled)
                m_cancelled.Remove(userState);
            ThreadPool.QueueUserWorkItem(state =>
            {
                Exception error = null;
                bool cancelled = false;
                try
                {
                    for (int percent = 0; percent < 100 && !cancelled;)
                    {
                        percent = step();
                        AsyncOperationProgress?.Invoke(sender, new AsyncOperationProgressEventArgs(percent, userState));
                        lock (m_cancelled)
                            cancelled = m_cancelled.Contains(userState);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                AsyncOperationCompleted?.Invoke(sender, new AsyncOperationCompletedEventArgs(error, cancelled, userState));
            });
        }

        public void CancelAsync(object userState)
        {
            lock (m_cancelled)
                m_cancelled.Add(userState);
        }
    }

    public abstract class Service : AsyncOperations
    {
        /// <summary>
        /// The application name is dropped in this stub, whereas the GData library's Service keeps
        /// it for its requests.
        /// </summary>
        protected Service(string applicationName)
        {
        }

        public GOAuth2RequestFactory RequestFactory { get; set; }

        /// <summary>
        /// The signed-in user's folder, found by the access token.
        /// </summary>
        protected string UserFolder()
        {
            string google = Path.Combine(Environment.GetEnvironmentVariable("EDC_SERVICES_DIR") ?? ".", "google");
            string token = RequestFactory == null ? "" : Path.GetFileName(RequestFactory.Parameters.AccessToken ?? "");
            if (token == "" || !File.Exists(Path.Combine(google, "tokens", token)))
                throw new GDataRequestException("Execution of request failed: 401 Token invalid");
            return Path.Combine(google, "users", File.ReadAllText(Path.Combine(google, "tokens", token)).Trim());
        }
    }
}
