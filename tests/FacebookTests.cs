/*
 * Tests the Facebook plug-in end to end through a Session. Each session test calls SignIn first,
 * then starts, stops or runs an upload and checks the result as files in the per-token account
 * folder that Account locates. In that folder each album is a subfolder holding a name file beside
 * its photos. The token SignIn returns is the key to that folder, and the album it opens is where
 * an upload lands unless another album page is visited. Progress is checked through the uint
 * entries of Scales, and errors through the host dialog text captured by Session.Printed.
 */
using System;
using System.IO;
using System.Linq;
using COMClasse;
using EDCHost;
using Xunit;

namespace GalviVo.Tests
{
    public class FacebookTests
    {
        /// <summary>
        /// Sign-in request handed to Session.Redirect. It asks for a token response, so the
        /// redirect carries access_token among its parameters, which SignIn and the logout test
        /// rely on.
        /// </summary>
        const string Dialog = "https://www.facebook.com/dialog/oauth?client_id=YOUR_FACEBOOK_APP_ID&redirect_uri=https://www.edc-redirect.example/edc&scope=user_photos,publish_stream,user_website,publish_actions&response_type=token";

        /// <summary>
        /// Signs in through the service's dialog; the browser then reaches the album the plug-in
        /// opens. Returns the user's token.
        /// </summary>
        static string SignIn(Session session)
        {
            // Waits until the upload window drops its wait cursor before navigating; the assert
            // fails if Pump gives up.
            Assert.True(Session.Pump(() => !session.UploadWindow.UseWaitCursor));
            string redirect = Session.Redirect(Dialog);
            session.Navigate(redirect);
            // "access_token=" is 13 characters, so the substring starts right after the key, and
            // Split('&') cuts at the next parameter: a redirect ending in
            // access_token=abc&expires_in=60 yields abc.
            string token = redirect.Substring(redirect.IndexOf("access_token=") + 13).Split('&')[0];
            // Opens the first album's page so the plug-in has a target album; with no albums,
            // indexing [0] throws and the test fails.
            session.Navigate(Albums(token)[0].Dictionary["link"].String);
            return token;
        }

        static Facebook.JSONObject[] Albums(string token)
        {
            // Reads the data array of /me/albums with the given token; the order of that array
            // decides which album SignIn opens.
            return new Facebook.FacebookAPI(token).Get("/me/albums").Dictionary["data"].Array;
        }

        static string Account(string token)
        {
            // One folder per token; the failure test deletes it to make later posts with that
            // token fail.
            return Path.Combine(Environment.GetEnvironmentVariable("EDC_SERVICES_DIR"), "facebook", token);
        }

        static string[] Photos(string album)
        {
            // Skips the album's name file, so only uploaded photos are counted.
            return Directory.GetFiles(album).Where(f => Path.GetFileName(f) != "name").ToArray();
        }

        [Fact]
        public void PluginListNamesBuiltPluginsWithIcons()
        {
            // Sets up the installed state before ListPlugins reads plug-in info; Single fails if
            // Facebook is listed twice or not at all.
            Session.Installed();
            SNSPLUGININFO[] plugins = Program.ListPlugins(new CGalviVo());
            SNSPLUGININFO facebook = plugins.Single(p => p.snsName == "Facebook");
            Assert.Equal("Upload image to Facebook social network.", facebook.snsDesciption);
            Assert.NotEqual(IntPtr.Zero, facebook.snsIcon);
        }

        [Fact]
        public void SignInThenUploadBothFilesIntoDefaultAlbum()
        {
            using (Session session = new Session("Facebook", Session.Images(2)))
            {
                string token = SignIn(session);
                // Exactly one album must exist after sign-in: the default one that SignIn opened.
                string album = Directory.GetDirectories(Account(token)).Single();
                Assert.Equal("Easy Document Creator Photos.", File.ReadAllText(Path.Combine(album, "name")));
                Assert.True(session.CanUpload());

                session.Upload();
                Assert.Equal(2, Photos(album).Length);
                // Scales also holds entries of other types, so only the uint values are compared;
                // with two files they must be exactly 50 then 100, one step per file.
                Assert.Equal(new object[] { 50u, 100u }, session.Scales.Where(s => s is uint).ToArray());
            }
        }

        [Fact]
        public void AlbumBrowsedIntoIsTheTargetAndLogoutEndsUpload()
        {
            using (Session session = new Session("Facebook", Session.Images(1)))
            {
                string token = SignIn(session);
                // Creates a second album through the API and opens its page, so the upload must go
                // there instead of the default album.
                string trip = new Facebook.FacebookAPI(token).Post("/me/albums", new System.Collections.Generic.Dictionary<string, string> { { "name", "Trip" } }).Dictionary["id"].String;
                session.Navigate("https://www.facebook.com/media/set/?set=a." + trip);

                // Exec with EDCID_BASE_FUNC3 returns before the upload is done, so the test pumps
                // until a toast is set.
                session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                Assert.True(Session.Pump(() => session.Toast != null));
                Assert.Single(Photos(Path.Combine(Account(token), trip)));

                session.Navigate("https://www.facebook.com/logout.php");
                Assert.False(session.CanUpload());

                // Replaying the sign-in redirect cut at its first '&' is expected to make upload
                // available again.
                session.Navigate(Session.Redirect(Dialog).Split('&')[0]);
                Assert.True(session.CanUpload());
            }
        }

        [Fact]
        public void StopDuringBatchDeletesThePhotoThatArrived()
        {
            using (Session session = new Session("Facebook", Session.Images(2)))
            {
                string token = SignIn(session);
                session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                // EDCID_BASE_FUNC1 is issued right after the start, so the cancellation toast must
                // already be set when it returns.
                session.Exec(CGalviVo.EDCID_BASE_FUNC1);
                Assert.Equal("The content upload was cancelled by the user.", session.Toast);

                // Waits for progress 100, then checks that no photo remains in any album and that
                // the toast was not replaced.
                Assert.True(Session.Pump(() => session.Scales.Contains(100u)));
                Assert.Empty(Directory.GetDirectories(Account(token)).SelectMany(Photos));
                Assert.Equal("The content upload was cancelled by the user.", session.Toast);
            }
        }

        [Fact]
        public void FailedPostIsReportedInTheHostDialog()
        {
            using (Session session = new Session("Facebook", Session.Images(1)))
            {
                string token = SignIn(session);
                // Removing the account folder invalidates the token, so the post fails and the
                // host dialog must name the OAuth error.
                Directory.Delete(Account(token), true);
                string printed = Session.Printed(() =>
                {
                    session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                    Assert.True(Session.Pump(() => session.Scales.Contains(100u)));
                });
                Assert.Contains("EDC dialog [Facebook:] Invalid OAuth access token.", printed);
            }
        }
    }
}
