/*
 * Stand-in for the Google Documents part of Google's GData client library (Google.GData.Documents)
 * and for the project's variant of its resumable uploader (EDC.Google.GData.Client.ResumableUpload).
 * The uploader sends the file with PUT, in parts, to the upload session that the entry's
 * create-media link names; the services' stand-in server keeps it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Google.GData.Client;

namespace Google.GData.Documents
{
    public class DocumentsService : Service
    {
        public DocumentsService(string applicationName) : base(applicationName)
        {
        }
    }

    public class DocumentEntry : AtomEntry
    {
    }
}

namespace EDC.Google.GData.Client.ResumableUpload
{
    public class ResumableUploader : AsyncOperations
    {
        public const string CreateMediaRelation = "http://schemas.google.com/g/2005#resumable-create-media";
        /// <summary>
        /// The size of one part of the upload.
        /// </summary>
        private const int ChunkSize = 256 * 1024;

        public void InsertAsync(Authenticator authentication, AtomEntry payload, object userData)
        {
            OAuth2Authenticator auth = (OAuth2Authenticator)authentication;
            Uri session = new Uri(payload.Links.First(link => link.Rel == CreateMediaRelation).HRef);
            byte[] data = payload.MediaSource.GetData();
            int sent = 0;
            Run(this, userData, () =>
            {
                int length = Math.Min(ChunkSize, data.Length - sent);
                HttpWebRequest request = (HttpWebRequest)auth.CreateHttpWebRequest("PUT", session);
                request.Headers.Add("Authorization", "Bearer " + auth.Parameters.AccessToken);
                request.ContentType = payload.MediaSource.ContentType;
                request.Headers.Add("Content-Range", String.Format("bytes {0}-{1}/{2}", sent, sent + length - 1, data.Length));
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, sent, length);
                request.GetResponse().Close();
                sent += length;
                return data.Length == 0 ? 100 : sent * 100 / data.Length;
            });
        }
    }
}
