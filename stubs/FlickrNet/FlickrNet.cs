/*
 * Stand-in for the FlickrNet client library, with the members the Flickr plug-in calls. It does the
 * service's work itself, in the services' stand-in folder ($EDC_SERVICES_DIR/flickr): request
 * tokens it issued (requests/TOKEN, with the callback and, once the user authorised it at the
 * stand-in server, the verifier), and each access token's photos (users/TOKEN/PHOTO-ID).
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using FlickrNet.Exceptions;

namespace FlickrNet
{
    public enum AuthLevel { None, Read, Write, Delete }
    public enum ContentType { None, Photo, Screenshot, Other }
    public enum SafetyLevel { None, Safe, Moderate, Restricted }
    public enum HiddenFromSearch { None, Visible, Hidden }

    public class FlickrException : Exception
    {
        public FlickrException(string message) : base(message) { }
    }

    public class OAuthRequestToken
    {
        public string Token { get; set; }
        public string TokenSecret { get; set; }
    }

    public class OAuthAccessToken
    {
        public string Token { get; set; }
        public string TokenSecret { get; set; }
    }

    public class PhotoPerson
    {
        public string UserId { get; set; }

        public string PhotostreamUrl
        {
            get { return "https://www.flickr.com/photos" + (UserId == null ? "" : "/" + UserId); }
        }
    }

    public class FlickrResult<T>
    {
        public T Result { get; set; }
        public bool HasError { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class Flickr
    {
        /// <summary>
        /// The time the service takes to receive a photo.
        /// </summary>
        private const int TransferMilliseconds = 300;
        private readonly string m_folder = Path.Combine(Environment.GetEnvironmentVariable("EDC_SERVICES_DIR") ?? ".", "flickr");
        private OAuthAccessToken m_accessToken;

        /// <summary>
        /// Both arguments are ignored, whereas the real client keeps them to sign requests.
        /// </summary>
        public Flickr(string apiKey, string sharedSecret)
        {
        }

        /// <summary>
        /// Has no effect here. In FlickrNet it turns off the instance's response cache.
        /// </summary>
        public bool InstanceCacheDisabled { get; set; }

        public OAuthRequestToken OAuthGetRequestToken(string callbackUrl)
        {
            OAuthRequestToken token = new OAuthRequestToken { Token = NewId(), TokenSecret = NewId() };
            Directory.CreateDirectory(Path.Combine(m_folder, "requests"));
            File.WriteAllLines(Path.Combine(m_folder, "requests", token.Token), new[] { callbackUrl });
            return token;
        }

        public string OAuthCalculateAuthorizationUrl(string token, AuthLevel level)
        {
            return "https://www.flickr.com/services/oauth/authorize?oauth_token=" + token + "&perms=" + level.ToString().ToLower();
        }

        /// <summary>
        /// Exchanges an authorised request token and its verifier for an access token.
        /// </summary>
        public OAuthAccessToken OAuthGetAccessToken(OAuthRequestToken requestToken, string verifier)
        {
            string request = Path.Combine(m_folder, "requests", requestToken.Token);
            if (!File.Exists(request) || File.ReadAllLines(request).ElementAtOrDefault(1) != verifier)
                throw new LoginFailedInvalidTokenException();
            File.Delete(request);
            m_accessToken = new OAuthAccessToken { Token = NewId(), TokenSecret = NewId() };
            Directory.CreateDirectory(Path.Combine(m_folder, "users", m_accessToken.Token));
            return m_accessToken;
        }

        /// <summary>
        /// Stores the photo and calls back off the calling thread with its id, or with the
        /// service's upload error: 4 for an empty file, 5 for a file that is not an image.
        /// </summary>
        public void UploadPictureAsync(Stream stream, string fileName, string title, string description, string tags,
            bool isPublic, bool isFamily, bool isFriend, ContentType contentType, SafetyLevel safetyLevel,
            HiddenFromSearch hiddenFromSearch, Action<FlickrResult<string>> callback)
        {
            // Only the stream's bytes are used, read from its current position on the calling
            // thread. Title, description, tags, the privacy flags, content type, safety level and
            // search visibility are all ignored, whereas the real client sends them with the
            // photo.
            MemoryStream data = new MemoryStream();
            stream.CopyTo(data);
            ThreadPool.QueueUserWorkItem(state =>
            {
                FlickrResult<string> result = new FlickrResult<string>();
                // A fixed sleep stands in for the network transfer.
                Thread.Sleep(TransferMilliseconds);
                if (m_accessToken == null)
                    Fail(result, 98, "Invalid auth token");
                else if (data.Length == 0)
                    Fail(result, 4, "Filesize was zero");
                else if (!IsImage(data))
                    Fail(result, 5, "Filetype was not recognised");
                else
                {
                    result.Result = NewId();
                    File.WriteAllBytes(Path.Combine(m_folder, "users", m_accessToken.Token, result.Result), data.ToArray());
                }
                callback(result);
            });
        }

        public void PhotosDelete(string photoId)
        {
            string photo = Path.Combine(m_folder, "users", m_accessToken == null ? "" : m_accessToken.Token, photoId ?? "");
            if (m_accessToken == null || String.IsNullOrEmpty(photoId) || !File.Exists(photo))
                throw new FlickrApiException(1, "Photo not found");
            File.Delete(photo);
        }

        private static void Fail(FlickrResult<string> result, int code, string message)
        {
            result.HasError = true;
            result.ErrorCode = code;
            result.ErrorMessage = message;
        }

        private static bool IsImage(MemoryStream data)
        {
            try
            {
                data.Position = 0;
                using (System.Drawing.Image.FromStream(data)) { }
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}

namespace FlickrNet.Exceptions
{
    public class FlickrApiException : FlickrException
    {
        public FlickrApiException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }

    public class LoginFailedInvalidTokenException : FlickrApiException
    {
        public LoginFailedInvalidTokenException() : base(98, "Invalid auth token") { }
    }

    public class UserNotLoggedInInsufficientPermissionsException : FlickrApiException
    {
        public UserNotLoggedInInsufficientPermissionsException() : base(99, "User not logged in / Insufficient permissions") { }
    }

    public class UserNotFoundException : FlickrApiException
    {
        public UserNotFoundException() : base(1, "User not found") { }
    }

    public class MissingSignatureException : FlickrApiException
    {
        public MissingSignatureException() : base(97, "Missing signature") { }
    }

    public class MethodNotFoundException : FlickrApiException
    {
        public MethodNotFoundException() : base(112, "Method not found") { }
    }

    public class InvalidApiKeyException : FlickrApiException
    {
        public InvalidApiKeyException() : base(100, "Invalid API Key") { }
    }

    public class BadUrlFoundException : FlickrApiException
    {
        public BadUrlFoundException() : base(116, "Bad URL found") { }
    }

    public class ServiceUnavailableException : FlickrApiException
    {
        public ServiceUnavailableException() : base(105, "Service currently unavailable") { }
    }
}
