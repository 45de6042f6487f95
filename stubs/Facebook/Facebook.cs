/*
 * Stand-in for the Facebook client libraries (the Facebook C# SDK and the older Facebook Graph API
 * client), with the members the Facebook plug-in calls. It does the service's work itself, in the
 * services' stand-in folder ($EDC_SERVICES_DIR/facebook): each access token the stand-in server
 * issued at sign-in is a folder of its user, holding albums (a folder each, with a name file) and
 * their photos (a file each, named by the photo's id).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace Facebook
{
    public class FacebookApiException : Exception
    {
        public FacebookApiException(string message) : base(message) { }
    }

    public class FacebookOAuthException : FacebookApiException
    {
        public FacebookOAuthException(string message) : base(message) { }
    }

    public class FacebookApiLimitException : FacebookApiException
    {
        public FacebookApiLimitException(string message) : base(message) { }
    }

    public class FacebookAPIException : Exception
    {
        public string Type { get; private set; }

        public FacebookAPIException(string type, string message) : base(message)
        {
            Type = type;
        }
    }

    /// <summary>
    /// The user's data as the service keeps it.
    /// </summary>
    internal class Account
    {
        private const string WallAlbum = "wall";
        private readonly string m_folder;

        public Account(string token)
        {
            string root = Path.Combine(Environment.GetEnvironmentVariable("EDC_SERVICES_DIR") ?? ".", "facebook");
            m_folder = Path.Combine(root, token ?? "");
            if (String.IsNullOrEmpty(token) || token.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Directory.Exists(m_folder))
                throw new FacebookOAuthException("Invalid OAuth access token.");
        }

        public List<Dictionary<string, object>> Albums()
        {
            return Directory.GetDirectories(m_folder)
                .Where(album => File.Exists(Path.Combine(album, "name")))
                .Select(album => new Dictionary<string, object> {
                    { "id", Path.GetFileName(album) },
                    { "name", File.ReadAllText(Path.Combine(album, "name")) },
                    { "link", "https://www.facebook.com/media/set/?set=a." + Path.GetFileName(album) + "." + Path.GetFileName(m_folder) + "&type=3" } })
                .ToList();
        }

        public string CreateAlbum(string name)
        {
            string id = NewId();
            Directory.CreateDirectory(Path.Combine(m_folder, id));
            File.WriteAllText(Path.Combine(m_folder, id, "name"), name);
            return id;
        }

        public string AddPhoto(string album, byte[] image)
        {
            string folder = Path.Combine(m_folder, album == "me" ? WallAlbum : album);
            if (album != "me" && !Directory.Exists(folder))
                throw new FacebookApiException("Unsupported post request: album " + album);
            Directory.CreateDirectory(folder);
            string id = NewId();
            File.WriteAllBytes(Path.Combine(folder, id), image);
            return id;
        }

        public bool DeletePhoto(string id)
        {
            string photo = Directory.GetFiles(m_folder, id, SearchOption.AllDirectories).FirstOrDefault();
            if (photo == null)
                return false;
            File.Delete(photo);
            return true;
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }

    public class FacebookMediaObject
    {
        private byte[] m_value;

        public string FileName { get; set; }
        public string ContentType { get; set; }

        public FacebookMediaObject SetValue(byte[] value)
        {
            m_value = value;
            return this;
        }

        public byte[] GetValue()
        {
            return m_value;
        }
    }

    public class JsonObject : Dictionary<string, object>
    {
    }

    public class FacebookApiEventArgs : EventArgs
    {
        private readonly object m_result;

        public FacebookApiEventArgs(Exception error, bool cancelled, object result)
        {
            Error = error;
            Cancelled = cancelled;
            m_result = result;
        }

        public Exception Error { get; private set; }
        public bool Cancelled { get; private set; }

        public object GetResultData()
        {
            return m_result;
        }
    }

    public class FacebookClient
    {
        /// <summary>
        /// The time the service takes to receive a photo.
        /// </summary>
        private const int TransferMilliseconds = 300;
        private readonly string m_token;

        public event EventHandler<FacebookApiEventArgs> PostCompleted;

        public FacebookClient()
        {
        }

        public FacebookClient(string accessToken)
        {
            m_token = accessToken;
        }

        /// <summary>
        /// Posts a photo (parameter "image") to /ALBUM/photos or /me/photos and raises PostCompleted
        /// off the calling thread with the new photo's id.
        /// </summary>
        public void PostAsync(string path, object parameters)
        {
            IDictionary<string, object> args = (IDictionary<string, object>)parameters;
            ThreadPool.QueueUserWorkItem(state =>
            {
                JsonObject result = null;
                Exception error = null;
                try
                {
                    object token;
                    Account account = new Account(args.TryGetValue("access_token", out token) ? (string)token : m_token);
                    string[] parts = path.Trim('/').Split('/');
                    // Only paths of the form X/photos with a FacebookMediaObject image are
                    // accepted, whereas the real SDK forwards any path to the Graph API.
                    if (parts.Length != 2 || parts[1] != "photos" || !(args["image"] is FacebookMediaObject))
                        throw new FacebookApiException("Unsupported post request: " + path);
                    // A fixed sleep stands in for the HTTP request the real SDK makes. The event's
                    // Cancelled flag is always false here.
                    Thread.Sleep(TransferMilliseconds);
                    result = new JsonObject { { "id", account.AddPhoto(parts[0], ((FacebookMediaObject)args["image"]).GetValue()) } };
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                PostCompleted?.Invoke(this, new FacebookApiEventArgs(error, false, result));
            });
        }

        public object Delete(string path)
        {
            // Only deletes a photo file by id, searching every album, and returns false when none
            // matches. The real SDK sends a DELETE for any object path and returns the service's
            // reply.
            return new Account(m_token).DeletePhoto(path.Trim('/'));
        }
    }

    public class JSONObject
    {
        public Dictionary<string, JSONObject> Dictionary { get; private set; }
        public JSONObject[] Array { get; private set; }
        public string String { get; private set; }

        public static JSONObject CreateFromString(string text)
        {
            return From(new JavaScriptSerializer().DeserializeObject(text));
        }

        internal static JSONObject From(object value)
        {
            JSONObject json = new JSONObject();
            if (value is IDictionary<string, object>)
                json.Dictionary = ((IDictionary<string, object>)value).ToDictionary(pair => pair.Key, pair => From(pair.Value));
            else if (value is System.Collections.IEnumerable && !(value is string))
                json.Array = ((System.Collections.IEnumerable)value).Cast<object>().Select(From).ToArray();
            else
                json.String = Convert.ToString(value);
            return json;
        }
    }

    public class FacebookAPI
    {
        private readonly string m_token;

        public FacebookAPI(string token)
        {
            m_token = token;
        }

        public JSONObject Get(string path)
        {
            Account account = Open();
            // Only /me/albums is served, whereas the real client sends any path to the Graph API.
            if (path != "/me/albums")
                throw new FacebookAPIException("GraphMethodException", "Unsupported get request: " + path);
            return JSONObject.From(new Dictionary<string, object> { { "data", account.Albums() } });
        }

        public JSONObject Post(string path, Dictionary<string, string> args)
        {
            Account account = Open();
            // Only creating an album under /me/albums is served. Any other path throws, unlike the
            // real client.
            if (path != "/me/albums")
                throw new FacebookAPIException("GraphMethodException", "Unsupported post request: " + path);
            return JSONObject.From(new Dictionary<string, object> { { "id", account.CreateAlbum(args["name"]) } });
        }

        private Account Open()
        {
            try
            {
                return new Account(m_token);
            }
            catch (FacebookOAuthException ex)
            {
                throw new FacebookAPIException("OAuthException", ex.Message);
            }
        }
    }
}
