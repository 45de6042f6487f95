/*
 * Drives the Evernote plug-in end to end through a Session against the services' folder. SignIn
 * authorises the temporary token and opens the default notebook's page. The tests then upload
 * notes, check that a callback without a verifier signs nobody in, and check that an oversized
 * image is reported with nothing stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace GalviVo.Tests
{
    public class EvernoteTests
    {
        const string Callback = "http://www.edc-callback.example/edc";

        /// <summary>
        /// The user authorises the temporary token at the service, the browser reaches the callback
        /// and then the notebook page the plug-in opens. Returns the default notebook's folder.
        /// </summary>
        static string SignIn(Session session)
        {
            // The returned path is the user's folder, whose file default holds the name of the
            // default notebook's subfolder.
            string user = session.AuthorizeRequestToken("evernote", "https://www.evernote.com/OAuth.action?oauth_token=", "shard/s1/notestore");
            string notebook = File.ReadAllText(Path.Combine(user, "default"));
            session.Navigate("https://www.evernote.com/Home.action#b=" + notebook + "&st=p");
            return Path.Combine(user, notebook);
        }

        [Fact]
        public void SignInThenUploadTwoNotes()
        {
            string[] images = Session.Images(2);
            using (Session session = new Session("Evernote", images))
            {
                string notebook = SignIn(session);
                Assert.True(session.CanUpload());
                session.Upload();
                // Only the uint entries of Scales are progress values; with two images each upload
                // adds 50, giving 50 then 100.
                Assert.Equal(new object[] { 50u, 100u }, session.Scales.Where(s => s is uint).ToArray());

                string[] notes = Directory.GetFiles(notebook, "*.enml");
                Assert.Equal(2, notes.Length);
                foreach (string note in notes)
                {
                    // Each note's resource sits beside it with the extension .1, and every note is
                    // expected to carry the bytes of images[0].
                    byte[] body = File.ReadAllBytes(Path.ChangeExtension(note, ".1"));
                    Assert.Equal(File.ReadAllBytes(images[0]), body);
                    // The note must name its resource by the lowercase hexadecimal MD5 of its
                    // bytes, as in the hash attribute of ENML's en-media element.
                    string hash = BitConverter.ToString(MD5.Create().ComputeHash(body)).Replace("-", "").ToLower();
                    Assert.Contains("hash=\"" + hash + "\"", File.ReadAllText(note));
                }
            }
        }

        [Fact]
        public void CallbackWithoutVerifierLeavesUserSignedOut()
        {
            using (Session session = new Session("Evernote", Session.Images(1)))
            {
                // Waiting for the wait cursor to clear before taking the newest file under
                // requests makes that file the token this session asked for.
                Assert.True(Session.Pump(() => !session.UploadWindow.UseWaitCursor));
                string token = Path.GetFileName(Session.Newest(Path.Combine(Session.Service("evernote"), "requests")));
                // The callback carries the token but no oauth_verifier, so the user stays signed
                // out.
                session.Navigate(Callback + "?oauth_token=" + token);
                Assert.False(session.CanUpload());
            }
        }

        [Fact]
        public void TooLargeImageIsReported()
        {
            string[] images = Session.Images(1);
            // 25 × 1024 × 1024 + 1 = 26,214,401 bytes, one byte over 25 MiB.
            File.WriteAllBytes(images[0], new byte[25 * 1024 * 1024 + 1]);
            using (Session session = new Session("Evernote", images))
            {
                string notebook = SignIn(session);
                // Printed returns what the block writes to the console, where the dialog text
                // appears. Waiting for the toast keeps the assertions from running before the
                // plug-in has answered.
                string printed = Session.Printed(() =>
                {
                    session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                    Assert.True(Session.Pump(() => session.Toast != null));
                });
                Assert.StartsWith("EDC dialog [Evernote:] The image is too large for the service.", printed);
                // The rejected image leaves the notebook folder empty.
                Assert.Empty(Directory.GetFiles(notebook));
            }
        }
    }
}
