/*
 * Tests the Picasa and Google Drive plug-ins, which share the Google code sign-in, along with how
 * Google data client exceptions map to dialog texts. SignIn completes the code redirect and
 * returns the user folder taken from the service's users directory. Photos then land in picasa or
 * drive subfolders under that user folder. Tests create album or folder directories with Folder so
 * a target exists before they navigate to its page. Probe subclasses the Picasa uploader to call
 * its exception handling directly, without a session.
 */
using System;
using System.IO;
using System.Linq;
using Google.GData.Client;
using Xunit;

namespace GalviVo.Tests
{
    public class GoogleTests
    {
        /// <summary>
        /// The user signs in and agrees at Google; the browser reaches the redirect with the code.
        /// Returns the user's folder at the service.
        /// </summary>
        static string SignIn(Session session)
        {
            Assert.True(Session.Pump(() => !session.UploadWindow.UseWaitCursor));
            session.Navigate(Session.Redirect("https://accounts.google.com/o/oauth2/auth?redirect_uri=http://www.docsender.example/edc&response_type=code"));
            return Session.Newest(Path.Combine(Session.Service("google"), "users"));
        }

        static string Folder(string path)
        {
            // CreateDirectory does nothing when the folder already exists, so Folder can be called
            // on an existing path.
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void PicasaSignInThenUploadTwoImagesIntoDefaultAlbum()
        {
            using (Session session = new Session("Picasa", Session.Images(2)))
            {
                string user = SignIn(session);
                // Visiting the photos page with noredirect is expected to leave the default album
                // as the target.
                session.Navigate("https://picasaweb.google.com/lh/myphotos?noredirect=1");
                Assert.True(session.CanUpload());
                session.Upload();
                Assert.Equal(2, Directory.GetFiles(Path.Combine(user, "picasa", "default")).Length);
                Assert.Contains(50u, session.Scales);
                // Unlike the other services, the check only requires that 50 appears and that the
                // last uint is 100, not an exact sequence.
                Assert.Equal(100u, session.Scales.OfType<uint>().Last());
            }
        }

        [Fact]
        public void PicasaAlbumPageVisitedFirstIsTheTarget()
        {
            using (Session session = new Session("Picasa", Session.Images(1)))
            {
                string user = SignIn(session);
                string trip = Folder(Path.Combine(user, "picasa", "5001"));
                // The album folder gets a name file holding Trip, and the page is addressed by
                // user folder name and album name, so the plug-in must match on the name to reach
                // folder 5001.
                File.WriteAllText(Path.Combine(trip, "name"), "Trip");
                session.Navigate("https://picasaweb.google.com/" + Path.GetFileName(user) + "/Trip");
                session.Upload();
                // Two files: the name file plus the one uploaded image.
                Assert.Equal(2, Directory.GetFiles(trip).Length);
            }
        }

        [Fact]
        public void DriveSignInThenUploadTwoImagesThroughResumableSessions()
        {
            string[] images = Session.Images(2);
            using (Session session = new Session("Google Drive", images))
            {
                string user = SignIn(session);
                Assert.True(session.CanUpload());
                session.Upload();
                string root = Path.Combine(user, "drive", "root");
                // Drive keeps the original file names; sorting makes the comparison independent of
                // listing order.
                Assert.Equal(new[] { "image1.png", "image2.png" }, Directory.GetFiles(root).Select(Path.GetFileName).OrderBy(f => f));
                // A byte-for-byte comparison of the second file checks that the resumable session
                // stored the content in full.
                Assert.Equal(File.ReadAllBytes(images[1]), File.ReadAllBytes(Path.Combine(root, "image2.png")));
            }
        }

        [Fact]
        public void DriveFolderPageIsTheTargetAndFailedSessionEndsUpload()
        {
            using (Session session = new Session("Google Drive", Session.Images(1)))
            {
                string user = SignIn(session);
                string folder = Folder(Path.Combine(user, "drive", "0Bfolder"));
                // The folder id after #folders/ in the page address selects the target directory.
                session.Navigate("https://drive.google.com/drive/?ddrp=1#folders/0Bfolder");
                session.Upload();
                Assert.Single(Directory.GetFiles(folder));

                // This folder id has no directory at the service, so the session fails: the
                // generic failure dialog shows, upload becomes unavailable, and a later stop still
                // sets the cancellation toast.
                session.Navigate("https://drive.google.com/drive/?ddrp=1#folders/0Bgone");
                string printed = Session.Printed(() => session.Exec(CGalviVo.EDCID_BASE_FUNC3));
                Assert.Equal("EDC dialog [] Uploading the content failed.", printed.Trim());
                Assert.False(session.CanUpload());
                session.Exec(CGalviVo.EDCID_BASE_FUNC1);
                Assert.Equal("The content upload was cancelled by the user.", session.Toast);
            }
        }

        [Fact]
        public void DriveStopCancelsTheRunningUpload()
        {
            string[] images = Session.Images(1);
            // 2 << 20 makes the file 2,097,152 zero bytes; after the stop the root folder must not
            // exist, so nothing of it was stored.
            File.WriteAllBytes(images[0], new byte[2 << 20]);
            using (Session session = new Session("Google Drive", images))
            {
                string user = SignIn(session);
                session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                session.Exec(CGalviVo.EDCID_BASE_FUNC1);
                Session.Pump(() => false, 1500);
                Assert.False(Directory.Exists(Path.Combine(user, "drive", "root")));
            }
        }

        [Fact]
        public void SpentSignInCodeIsReportedInTheHostDialog()
        {
            using (Session session = new Session("Picasa", Session.Images(1)))
            {
                Assert.True(Session.Pump(() => !session.UploadWindow.UseWaitCursor));
                // Navigating straight to the redirect with a spent code must surface a 400 from
                // the service in the dialog and leave upload unavailable.
                string printed = Session.Printed(() => session.Navigate("http://www.docsender.example/edc?code=spent"));
                Assert.StartsWith("EDC dialog [HTTP error with code: 400]", printed);
                Assert.False(session.CanUpload());
            }
        }

        class Probe : snsPlugins.snsPicasaUploader
        {
            public Probe()
            {
                // The probe sets m_errorHandler itself because no session does so here.
                m_errorHandler = new ErrorHandler();
            }

            public string Report(Exception ex)
            {
                // Captures and trims whatever processException prints for a single exception.
                return Session.Printed(() => processException(ex)).Trim();
            }
        }

        [Fact]
        public void GoogleErrorsMapToTheirTexts()
        {
            Session.Installed();
            Probe probe = new Probe();
            Assert.Equal("EDC dialog [Picasa:] The service is not available now.", probe.Report(new ServiceUnavailableException("x")));
            Assert.Equal("EDC dialog [Picasa:] Access was refused. Please sign in again.", probe.Report(new AuthenticationException("x")));
            Assert.Equal("EDC dialog [Picasa:] The service refused the request.", probe.Report(new GDataRequestException("x")));
            // A captcha request prints nothing; an unrecognised exception falls back to the
            // generic failure text with an empty caption.
            Assert.Equal("", probe.Report(new CaptchaRequiredException("x")));
            Assert.Equal("EDC dialog [] Uploading the content failed.", probe.Report(new Exception("x")));
        }
    }
}
