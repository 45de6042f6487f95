/*
 * Exercises CGalviVo through a Session with the service None: the size of its upload window inside
 * the host window, what QueryStatus gives for the host's buttons, Exec refusing a command, and how
 * Read and Write answer or pass on to the host's property bag. The last test builds a bare
 * CGalviVo outside a Session. It checks that OnChange reaches the sinks given to Advice for scale
 * and range changes under GUID_EDCPBase, but not for title changes or changes under GUID_EDCPScan,
 * until Detach removes them.
 */
using System;
using System.Collections.Generic;
using COMClasse;
using EDCHost;
using Xunit;

namespace GalviVo.Tests
{
    public class CGalviVoTests
    {
        [Fact]
        public void UploadWindowFillsHostClientAreaAboveTheBar()
        {
            using (Session session = new Session("None"))
            {
                SNSUploadForm upload = session.UploadWindow;
                Assert.True(upload.Visible);
                // HostForm's client area is 800 by 600 and its bar takes 50 pixels at the bottom,
                // so the window above the bar is 800 by 550.
                Assert.Equal(800, upload.Width);
                Assert.Equal(550, upload.Height);
            }
        }

        [Fact]
        public void QueryStatusGivesFlagsAndTexts()
        {
            using (Session session = new Session("None"))
            {
                uint flags;
                string text;
                // Upload is supported but not enabled, so HostForm.UpdateBar shows that button
                // disabled.
                Program.QueryStatus(session.Sender, CGalviVo.EDCID_BASE_FUNC3, OLECMDTEXTF.OLECMDTEXTF_NAME, 128, out flags, out text);
                Assert.Equal("Upload", text);
                Assert.Equal(OLECMDF.OLECMDF_SUPPORTED, flags);

                // A length of 3 leaves room for two characters and the terminating null, so Stop
                // comes back cut to St; with the service None, Stop is also hidden.
                Program.QueryStatus(session.Sender, CGalviVo.EDCID_BASE_FUNC1, OLECMDTEXTF.OLECMDTEXTF_NAME, 3, out flags, out text);
                Assert.Equal("St", text);
                Assert.Equal(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE, flags);

                // The status text of FUNC2 is the single character whose code is EDCID_BASE_BACK.
                Program.QueryStatus(session.Sender, CGalviVo.EDCID_BASE_FUNC2, OLECMDTEXTF.OLECMDTEXTF_STATUS, 8, out flags, out text);
                Assert.Equal(((char)CGalviVo.EDCID_BASE_BACK).ToString(), text);
                Assert.Equal(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED, flags);

                // 7 is neither OLECMDTEXTF_NAME nor OLECMDTEXTF_STATUS, so the call fails with
                // E_UNEXPECTED.
                Assert.Equal(CGalviVo.E_UNEXPECTED, Program.QueryStatus(session.Sender, CGalviVo.EDCID_BASE_FUNC2, 7, 8, out flags, out text));
            }
        }

        [Fact]
        public void ExecRefusesUnhandledCommand()
        {
            using (Session session = new Session("None"))
            {
                Guid group = Guid.Empty;
                Assert.Equal(CGalviVo.OLECMDERR_E_NOTSUPPORTED, session.Sender.Exec(ref group, CGalviVo.EDCID_BASE_FUNC2, 0, IntPtr.Zero, IntPtr.Zero));
            }
        }

        [Fact]
        public void ReadAnswersTitleAndForwardsToBag()
        {
            using (Session session = new Session("None"))
            {
                object value = null;
                Assert.Equal(CGalviVo.NOERROR, session.Sender.Read(CGalviVo.EDCPR_BASE_TITLE, ref value, IntPtr.Zero));
                Assert.Equal("Upload", value);

                // A property CGalviVo does not answer itself is written through to the session's
                // bag and read back from it. A name the bag lacks gets HostBag.Read's
                // E_INVALIDARG.
                value = "x";
                session.Sender.Write(CGalviVo.EDCPR_BASE_STYLE, ref value);
                value = null;
                Assert.Equal(CGalviVo.NOERROR, session.Sender.Read(CGalviVo.EDCPR_BASE_STYLE, ref value, IntPtr.Zero));
                Assert.Equal("x", value);
                Assert.Equal(CGalviVo.E_INVALIDARG, session.Sender.Read("base.unknown", ref value, IntPtr.Zero));
                // CGalviVo registered itself as the bag's sink through HostBag.Advice.
                Assert.Same(session.Sender, session.Bag.Sink);
            }
        }

        [Fact]
        public void OnChangeReachesSinksUntilDetached()
        {
            Session.Installed();
            CGalviVo sender = new CGalviVo();
            List<string> seen = new List<string>();
            // HostSite(null) works here because only GetWindow reads the window.
            HostSite first = new HostSite(null), second = new HostSite(null);
            first.Changed += (property, value) => seen.Add("1:" + property + "=" + value);
            second.Changed += (property, value) => seen.Add("2:" + property + "=" + value);
            uint cookie = 0, secondCookie = 0;
            // A null sink is refused with E_INVALIDARG.
            Assert.Equal(CGalviVo.E_INVALIDARG, sender.Advice(null, ref cookie));
            sender.Advice(first, ref cookie);
            sender.Advice(second, ref secondCookie);

            object scale = 40;
            sender.OnChange(CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_SCALE, ref scale);
            // Neither this change under GUID_EDCPScan nor the following title change reaches a
            // sink, so the list holds only the first scale change, once per sink.
            sender.OnChange(CGalviVo.GUID_EDCPScan, CGalviVo.EDCPR_BASE_SCALE, ref scale);
            sender.OnChange(CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_TITLE, ref scale);
            Assert.Equal(new[] { "1:base.scale=40", "2:base.scale=40" }, seen);

            sender.Detach(secondCookie);
            sender.OnChange(CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_RANGE, ref scale);
            // After Detach(0) the next range change reaches no sink, so this call ends the first
            // sink's registration too.
            sender.Detach(0);
            sender.OnChange(CGalviVo.GUID_EDCPBase, CGalviVo.EDCPR_BASE_RANGE, ref scale);
            Assert.Equal(new[] { "1:base.scale=40", "2:base.scale=40", "1:base.range=40" }, seen);
        }
    }
}
