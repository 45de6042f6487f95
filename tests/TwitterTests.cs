/*
 * Tests the Twitter plug-in through a Session. The user authorizes the request token, each
 * uploaded image becomes a post stored as a .txt file in the user's folder, and Posts reads those
 * texts in file-name order. The tests cover a two-image batch, a file over the size limit, a
 * failed post and a stop in the middle of a batch.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GalviVo.Tests
{
    public class TwitterTests
    {
        /// <summary>
        /// Fixed post text; a later image in a batch gets a counter suffix, so the second post
        /// reads Message followed by " (2)".
        /// </summary>
        const string Message = "The image is uploaded by Easy Document Creator application";

        static string[] Posts(string user)
        {
            // Sorting by file name puts the posts in the order the tests compare against.
            return Directory.GetFiles(user, "*.txt").OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void SignInThenPostTwoImages()
        {
            using (Session session = new Session("Twitter", Session.Images(2)))
            {
                string user = session.AuthorizeRequestToken("twitter", "https://api.twitter.com/oauth/authorize?oauth_token=");
                Assert.True(session.CanUpload());
                session.Upload();
                Assert.Equal(new[] { Message, Message + " (2)" }, Posts(user));
                // Only the uint progress values are compared: 50 after the first of two images,
                // 100 after the second.
                Assert.Equal(new object[] { 50u, 100u }, session.Scales.Where(s => s is uint).ToArray());
            }
        }

        [Fact]
        public void ImageOverTheLimitIsSkipped()
        {
            string[] files = Session.Images(2);
            // The first file is 3145001 zero bytes, which must be reported as too large; the batch
            // goes on, and the surviving post still carries the (2) suffix from its place in the
            // batch.
            File.WriteAllBytes(files[0], new byte[3145001]);
            using (Session session = new Session("Twitter", files))
            {
                string user = session.AuthorizeRequestToken("twitter", "https://api.twitter.com/oauth/authorize?oauth_token=");
                string printed = Session.Printed(() =>
                {
                    session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                    Assert.True(Session.Pump(() => session.Toast != null));
                });
                Assert.StartsWith("EDC dialog [Twitter:] The image is too large for the service.", printed);
                Assert.Equal(new[] { Message + " (2)" }, Posts(user));
            }
        }

        [Fact]
        public void FailedPostIsReportedInTheHostDialog()
        {
            using (Session session = new Session("Twitter", Session.Images(2)))
            {
                string user = session.AuthorizeRequestToken("twitter", "https://api.twitter.com/oauth/authorize?oauth_token=");
                // Deleting the user folder invalidates the token; the failed post shows the token
                // error and ends the batch with the cancellation toast.
                Directory.Delete(user, true);
                string printed = Session.Printed(() =>
                {
                    session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                    Assert.True(Session.Pump(() => session.Toast != null));
                });
                Assert.StartsWith("EDC dialog [Twitter:] Invalid or expired token.", printed);
                Assert.Equal("The content upload was cancelled by the user.", session.Toast);
            }
        }

        [Fact]
        public void StopDuringBatchDeletesThePostThatArrived()
        {
            using (Session session = new Session("Twitter", Session.Images(2)))
            {
                string user = session.AuthorizeRequestToken("twitter", "https://api.twitter.com/oauth/authorize?oauth_token=");
                session.Exec(CGalviVo.EDCID_BASE_FUNC3);
                session.Exec(CGalviVo.EDCID_BASE_FUNC1);
                // Pump with a condition that never holds only waits, giving the stopped batch time
                // to remove any post that arrived.
                Session.Pump(() => false, 1500);
                Assert.Empty(Directory.GetFiles(user));
                Assert.Equal("The content upload was cancelled by the user.", session.Toast);
            }
        }
    }
}
