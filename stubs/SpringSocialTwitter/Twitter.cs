/*
 * Stand-in for Spring.Social.Twitter (with the parts of Spring.Social.Core and Spring.Core it
 * uses), with the members the Twitter plug-in calls. It does the service's work itself, in the
 * services' stand-in folder ($EDC_SERVICES_DIR/twitter): request tokens it issued
 * (requests/TOKEN, with the callback and, once the user authorised it at the stand-in server, the
 * verifier), and each access token's posts (users/TOKEN/ID.txt with the text, ID with the photo).
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Spring.IO;
using Spring.Social.OAuth1;
using Spring.Social.Twitter.Api;

namespace Spring.IO
{
    public class FileResource
    {
        public FileResource(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }
}

namespace Spring.Social.OAuth1
{
    public class OAuthToken
    {
        public OAuthToken(string value, string secret)
        {
            Value = value;
            Secret = secret;
        }

        public string Value { get; private set; }
        public string Secret { get; private set; }
    }

    public class AuthorizedRequestToken
    {
        public AuthorizedRequestToken(OAuthToken requestToken, string verifier)
        {
            Value = requestToken.Value;
            Verifier = verifier;
        }

        public string Value { get; private set; }
        public string Verifier { get; private set; }
    }
}

namespace Spring.Social.Twitter.Api
{
    public class TwitterApiException : Exception
    {
        public TwitterApiException(string message) : base(message) { }
    }

    public class Tweet
    {
        public long ID { get; set; }
        public string Text { get; set; }
    }

    public interface ITimelineOperations
    {
        Task<Tweet> UpdateStatusAsync(string status, FileResource photo);
        Task DeleteStatusAsync(long tweetId);
    }

    public interface ITwitter
    {
        ITimelineOperations TimelineOperations { get; }
    }
}

namespace Spring.Social.Twitter.Connect
{
    public class TwitterServiceProvider
    {
        internal static readonly string Folder = Path.Combine(Environment.GetEnvironmentVariable("EDC_SERVICES_DIR") ?? ".", "twitter");

        /// <summary>
        /// Both keys are ignored in this stub, while the Spring.Social.Twitter provider signs its
        /// OAuth requests with them.
        /// </summary>
        public TwitterServiceProvider(string consumerKey, string consumerSecret)
        {
            OAuthOperations = new OAuthOperations();
        }

        public OAuthOperations OAuthOperations { get; private set; }

        /// <summary>
        /// The secret is ignored and the token only names a folder under twitter/users, while the
        /// library's GetApi returns a client that signs its calls to Twitter with both.
        /// </summary>
        public ITwitter GetApi(string accessToken, string accessTokenSecret)
        {
            return new Timeline(Path.Combine(Folder, "users", accessToken));
        }
    }

    public class OAuthOperations
    {
        private static string Requests
        {
            get { return Path.Combine(TwitterServiceProvider.Folder, "requests"); }
        }

        /// <summary>
        /// No request reaches Twitter here: additionalParameters is ignored, the token and secret
        /// are random GUIDs, and the callback is kept as the first line of the request file.
        /// </summary>
        public Task<OAuthToken> FetchRequestTokenAsync(string callbackUrl, NameValueCollection additionalParameters)
        {
            return Task.Run(() =>
            {
                OAuthToken token = new OAuthToken(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Requests);
                File.WriteAllLines(Path.Combine(Requests, token.Value), new[] { callbackUrl });
                return token;
            });
        }

        public string BuildAuthorizeUrl(string requestToken, NameValueCollection parameters)
        {
            return "https://api.twitter.com/oauth/authorize?oauth_token=" + requestToken;
        }

        /// <summary>
        /// additionalParameters is ignored, and the verifier is checked against the request file's
        /// second line instead of by Twitter.
        /// </summary>
        public Task<OAuthToken> ExchangeForAccessTokenAsync(AuthorizedRequestToken requestToken, NameValueCollection additionalParameters)
        {
            return Task.Run(() =>
            {
                string request = Path.Combine(Requests, Path.GetFileName(requestToken.Value));
                if (!File.Exists(request) || File.ReadAllLines(request).ElementAtOrDefault(1) != requestToken.Verifier)
                    throw new TwitterApiException("Invalid request token or verifier.");
                File.Delete(request);
                OAuthToken access = new OAuthToken(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(TwitterServiceProvider.Folder, "users", access.Value));
                return access;
            });
        }
    }

    internal class Timeline : ITwitter, ITimelineOperations
    {
        private const int MaxLength = 140;
        /// <summary>
        /// The time the service takes to receive a photo.
        /// </summary>
        private const int TransferMilliseconds = 300;
        private static long s_lastId = DateTime.UtcNow.Ticks;
        private readonly string m_folder;

        public Timeline(string folder)
        {
            m_folder = folder;
        }

        public ITimelineOperations TimelineOperations
        {
            get { return this; }
        }

        public Task<Tweet> UpdateStatusAsync(string status, FileResource photo)
        {
            byte[] image = File.ReadAllBytes(photo.Path);
            return Task.Run(() =>
            {
                if (!Directory.Exists(m_folder))
                    throw new TwitterApiException("Invalid or expired token.");
                if (status.Length > MaxLength)
                    throw new TwitterApiException("Status is over " + MaxLength + " characters.");
                Thread.Sleep(TransferMilliseconds);
                Tweet tweet = new Tweet { ID = Interlocked.Increment(ref s_lastId), Text = status };
                File.WriteAllBytes(Path.Combine(m_folder, tweet.ID.ToString()), image);
                File.WriteAllText(Path.Combine(m_folder, tweet.ID + ".txt"), status);
                return tweet;
            });
        }

        public Task DeleteStatusAsync(long tweetId)
        {
            return Task.Run(() =>
            {
                string post = Path.Combine(m_folder, tweetId.ToString());
                if (!File.Exists(post + ".txt"))
                    throw new TwitterApiException("No status found with that ID.");
                File.Delete(post);
                File.Delete(post + ".txt");
            });
        }
    }
}
