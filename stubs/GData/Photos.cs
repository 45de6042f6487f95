/*
 * Stand-in for the Picasa Web Albums part of Google's GData client library (Google.GData.Photos,
 * Google.Picasa). Each album of the signed-in user is a folder in its users/USER/picasa folder,
 * with the album's name in "name" and a file per photo; "default" is the user's default album.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.GData.Client;

namespace Google.GData.Photos
{
    public class PicasaEntry : AtomEntry
    {
    }

    public class PhotoEntry : PicasaEntry
    {
    }

    public class PicasaFeed
    {
        public List<PicasaEntry> Entries { get; set; }
    }

    public class PicasaQuery
    {
        public const string FeedBase = "https://picasaweb.google.com/data/feed/api/user/";

        public PicasaQuery(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }

        public static string CreatePicasaUri(string user)
        {
            return FeedBase + user;
        }

        public static string CreatePicasaUri(string user, string albumId)
        {
            return CreatePicasaUri(user) + "/albumid/" + albumId;
        }
    }

    public class AlbumQuery : PicasaQuery
    {
        public AlbumQuery(string uri) : base(uri)
        {
        }
    }

    public class PicasaService : Service
    {
        /// <summary>
        /// The share of a photo the service takes in one step of an upload.
        /// </summary>
        private const int StepPercent = 50;

        public PicasaService(string applicationName) : base(applicationName)
        {
        }

        private string Albums()
        {
            return Path.Combine(UserFolder(), "picasa");
        }

        /// <summary>
        /// The user's albums; each one's AlternateUri is its page on the site.
        /// </summary>
        public PicasaFeed Query(PicasaQuery query)
        {
            string albums = Albums();
            string user = Path.GetFileName(Path.GetDirectoryName(albums));
            return new PicasaFeed
            {
                Entries = (Directory.Exists(albums) ? Directory.GetDirectories(albums) : new string[0])
                    .Where(album => File.Exists(Path.Combine(album, "name")))
                    .Select(album => new PicasaEntry
                    {
                        Id = query.Uri + "/albumid/" + Path.GetFileName(album),
                        AlternateUri = new AtomUri("https://picasaweb.google.com/" + user + "/" + File.ReadAllText(Path.Combine(album, "name")).Replace(" ", "")),
                    }).ToList<PicasaEntry>()
            };
        }

        /// <summary>
        /// Stores the photo in the album of the feed URI, off the calling thread.
        /// </summary>
        public void InsertAsync(Uri feedUri, PhotoEntry entry, object userData)
        {
            string album = Path.Combine(Albums(), feedUri.Segments.Last().Trim('/'));
            if (!Directory.Exists(album) && Path.GetFileName(album) != "default")
                throw new GDataRequestException("Execution of request failed: 404 No album found.");
            byte[] data = entry.MediaSource.GetData();
            string photo = Path.Combine(album, Guid.NewGuid().ToString("N"));
            int sent = 0;
            Run(this, userData, () =>
            {
                System.Threading.Thread.Sleep(100);
                sent = Math.Min(100, sent + StepPercent);
                if (sent == 100)
                {
                    Directory.CreateDirectory(album);
                    File.WriteAllBytes(photo, data);
                }
                return sent;
            });
        }
    }
}

namespace Google.Picasa
{
    using Google.GData.Photos;

    public class Album
    {
        public PicasaEntry AtomEntry { get; set; }

        public string Id
        {
            get { return AtomEntry.Id.Substring(AtomEntry.Id.LastIndexOf('/') + 1); }
        }
    }
}
