/*
 * Tests the Flickr plug-in through a Session. SignIn authorizes the plug-in's request token and
 * returns the user's folder at the service, and the file count of that folder is the number of
 * photos that arrived. The tests cover a full two-image upload, a stop in the middle of a batch,
 * files the plug-in must reject or skip, and logging out both during and between uploads.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GalviVo.Tests
{
    public class FlickrTests
    {
        /// <summary>
        /// The user authorises the plug-in's request token; returns the user's folder at the service.
        /// </summary>
        static string SignIn(Session session)
        {
            return session.AuthorizeRequestToken("flickr", "https://www.flickr.com/services/oauth/authorize?oauth_token=");
        }

        [Fact]
        public void SignInThenUploadTwoImages()
        {
            using (Session session = new Session("Flickr", Session.Images(2)))
            {
                string user = SignIn(session);
                Assert.True(session.CanUpload());
                session.Upload();
                Assert.Equal(2, Directory.GetFiles(user).Length);
                // Only the uint progress values are compared: 50 after the first of two files, 100
                // after the second.
                Assert.Equal(new object[] { 50u, 100u }, session.Scales.Where(s => s is uint).ToArray());
            }
        }

        [Fact]
        public void StopDuringBatchDeletesThePhotoThatArrived()
        {
            using (Session session = new Session("Flickr", Session.Images(2)))
            {
                string user = SignIn(session);
                session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                session.Exec(CGalviVo.EDCID_BASE_FUNC1);
                // Waits until the batch reaches 100 before checking that the photo sent before the
                // stop is gone.
                Assert.True(Session.Pump(() => session.Scales.Contains(100u)));
                Assert.Empty(Directory.GetFiles(user));
                Assert.Equal("The content upload was cancelled by the user.", session.Toast);
            }
            // Second round: an empty first file followed by a real image; after the stop no photo
            // may remain.
            string empty = Session.Images(1)[0];
            File.WriteAllText(empty, "");
            using (Session session = new Session("Flickr", empty, Session.Images(1)[0]))
            {
                string user = SignIn(session);
                session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                session.Exec(CGalviVo.EDCID_BASE_FUNC1);
                Assert.True(Session.Pump(() => session.Scales.Contains(100u)));
                Assert.Empty(Directory.GetFiles(user));
            }
        }

        [Fact]
        public void RejectedFilesAndLogout()
        {
            // A text file given a .jpg extension, and an empty file whose name ends in .png.
            string text = Path.ChangeExtension(Session.Images(1)[0], ".jpg"), empty = text + ".png";
            File.WriteAllText(text, "not an image");
            File.WriteAllText(empty, "");
            using (Session session = new Session("Flickr", text))
            {
                SignIn(session);
                string printed = Session.Printed(() =>
                {
                    session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                    // The condition never holds, so Pump is used only to wait while the failing
                    // upload reports.
                    Session.Pump(() => false, 1500);
                });
                // The whole printed output must be the single invalid-format dialog, nothing more.
                Assert.Equal("EDC dialog [Flickr:] Invalid image format.", printed.Trim());

                session.Navigate("https://www.flickr.com/logout.gne");
                Assert.False(session.CanUpload());
            }
            using (Session session = new Session("Flickr", empty, Session.Images(1)[0]))
            {
                string user = SignIn(session);
                // The empty file is passed over without a dialog, and only the real image arrives.
                Assert.DoesNotContain("EDC dialog", Session.Printed(session.Upload));
                Assert.Single(Directory.GetFiles(user));
            }
            using (Session session = new Session("Flickr", Session.Images(2)))
            {
                string user = SignIn(session);
                session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                // Logging out in the middle of a batch lets at most one photo through.
                session.Navigate("https://www.flickr.com/logout.gne");
                Session.Pump(() => false, 1500);
                Assert.True(Directory.GetFiles(user).Length <= 1);
                session.Exec(CGalviVo.EDCID_BASE_FUNC1);

                string requests = Path.Combine(Session.Service("flickr"), "requests");
                session.Navigate("https://www.flickr.com/");
                // Loading the home page must produce a new request token, seen as a file in the
                // requests folder, before signing in again can make upload available.
                Assert.True(Session.Pump(() => Directory.GetFiles(requests).Length > 0));
                SignIn(session);
                Assert.True(session.CanUpload());
            }
        }
    }
}
