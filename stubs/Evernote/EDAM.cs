/*
 * Stand-in for Evernote's EDAM client library (its Thrift clients and types), with the members
 * the Evernote plug-in calls. It does the service's work itself, in the services' stand-in folder,
 * under the note store URL the client was made for ($EDC_SERVICES_DIR/evernote/URL-PATH): each
 * access token that the stand-in server issued is a folder there, holding the name of the user's
 * default notebook ("default") and a folder per notebook, with each note's ENML content
 * (GUID.enml) and its resources' bodies (GUID.1, GUID.2, ...).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Evernote.EDAM.Error;
using Evernote.EDAM.Type;
using Thrift.Protocol;
using Thrift.Transport;

namespace Evernote.EDAM.Error
{
    public class EDAMUserException : Exception
    {
        public EDAMUserException(string parameter) : base(parameter) { }
    }

    public class EDAMNotFoundException : Exception
    {
        public EDAMNotFoundException(string identifier) : base(identifier) { }
    }
}

namespace Evernote.EDAM.Type
{
    public class Notebook
    {
        public string Guid { get; set; }
    }

    public class Data
    {
        public byte[] BodyHash { get; set; }
        public int Size { get; set; }
        public byte[] Body { get; set; }
    }

    public class Resource
    {
        public string Mime { get; set; }
        public Data Data { get; set; }
    }

    public class Note
    {
        public string Guid { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string NotebookGuid { get; set; }
        public List<string> TagNames { get; set; }
        public List<Resource> Resources { get; set; }
    }
}

namespace Evernote.EDAM.NoteStore
{
    public class NoteStore
    {
        public class Client
        {
            /// <summary>
            /// The largest resource the service takes.
            /// </summary>
            public const int MaxResourceSize = 25 * 1024 * 1024;
            private readonly string m_folder;

            /// <summary>
            /// The real client sends every call over the protocol's transport. This one only reads
            /// the Uri of a THttpClient transport, so any other transport fails the cast, and it
            /// works on local folders.
            /// </summary>
            public Client(TProtocol protocol)
            {
                m_folder = Path.Combine(Environment.GetEnvironmentVariable("EDC_SERVICES_DIR") ?? ".", "evernote",
                    ((THttpClient)protocol.Transport).Uri.AbsolutePath.Trim('/'));
            }

            private string User(string authenticationToken)
            {
                string user = Path.Combine(m_folder, Path.GetFileName(authenticationToken ?? ""));
                if (String.IsNullOrEmpty(authenticationToken) || !Directory.Exists(user))
                    throw new EDAMUserException("authenticationToken");
                return user;
            }

            public Notebook getDefaultNotebook(string authenticationToken)
            {
                string user = User(authenticationToken);
                string name = Path.Combine(user, "default");
                if (!File.Exists(name))
                {
                    string guid = System.Guid.NewGuid().ToString();
                    Directory.CreateDirectory(Path.Combine(user, guid));
                    File.WriteAllText(name, guid);
                }
                return new Notebook { Guid = File.ReadAllText(name) };
            }

            public Note createNote(string authenticationToken, Note note)
            {
                string notebook = Path.Combine(User(authenticationToken), Path.GetFileName(note.NotebookGuid ?? ""));
                if (String.IsNullOrEmpty(note.NotebookGuid) || !Directory.Exists(notebook))
                    throw new EDAMNotFoundException("Note.notebookGuid");
                List<Resource> resources = note.Resources ?? new List<Resource>();
                using (MD5 md5 = MD5.Create())
                {
                    if (resources.Any(r => r.Data.Body.Length > MaxResourceSize || !md5.ComputeHash(r.Data.Body).SequenceEqual(r.Data.BodyHash)))
                        throw new EDAMUserException("Resource.data.size");
                }
                note.Guid = System.Guid.NewGuid().ToString();
                File.WriteAllText(Path.Combine(notebook, note.Guid + ".enml"), note.Content);
                for (int i = 0; i < resources.Count; i++)
                    File.WriteAllBytes(Path.Combine(notebook, note.Guid + "." + (i + 1)), resources[i].Data.Body);
                // Returns the same Note instance with Guid set, whereas the real client returns a
                // new Note read from the service's reply.
                return note;
            }
        }
    }
}

namespace Evernote.EDAM.UserStore
{
    public class Constants
    {
        public const short EDAM_VERSION_MAJOR = 1;
        public const short EDAM_VERSION_MINOR = 25;
    }

    public class UserStore
    {
        public class Client
        {
            private readonly Uri m_uri;

            public Client(TProtocol protocol)
            {
                m_uri = ((THttpClient)protocol.Transport).Uri;
            }

            public bool checkVersion(string clientName, short edamVersionMajor, short edamVersionMinor)
            {
                // Decided locally from the two constants, whereas the real client asks the
                // service.
                return edamVersionMajor == Constants.EDAM_VERSION_MAJOR && edamVersionMinor <= Constants.EDAM_VERSION_MINOR;
            }

            /// <summary>
            /// The URL of the note store that holds the user of the token.
            /// </summary>
            public string getNoteStoreUrl(string authenticationToken)
            {
                string root = Path.Combine(Environment.GetEnvironmentVariable("EDC_SERVICES_DIR") ?? ".", "evernote");
                string user = Directory.Exists(root) ? Directory.GetDirectories(root, Path.GetFileName(authenticationToken ?? "-"), SearchOption.AllDirectories).FirstOrDefault() : null;
                if (user == null)
                    throw new EDAMUserException("authenticationToken");
                string path = Path.GetDirectoryName(user).Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                return m_uri.GetLeftPart(UriPartial.Authority) + path;
            }
        }
    }
}
