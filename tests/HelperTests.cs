/*
 * Tests the shared helpers the plug-ins rely on: error reporting, localized strings read from the
 * registry, the multipart request builder, URL parameter extraction, host reachability checks, the
 * INI reader and the log file. Each test builds its helper directly, calling Session.Installed
 * first where installed resource strings are needed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using aldaVel;
using EasyDocumentCreator.SNS.Logger;
using Microsoft.Win32;
using Tracer;
using Xunit;

namespace GalviVo.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ErrorCodesAreReportedWithTheirString()
        {
            Session.Installed();
            ErrorHandler handler = new ErrorHandler();
            // A known code prints its string under the caption used for a null caller; an unknown
            // code such as 404 falls back to the generic failure text.
            Assert.Equal("EDC dialog [Unimplemented caller error: ] The image is too large for the service.",
                Session.Printed(() => handler.ReportError(null, GalviVoResources.IDS_HTTP_ERROR_413)).Trim());
            Assert.Equal("EDC dialog [] Uploading the content failed.",
                Session.Printed(() => handler.ReportError(null, 404)).Trim());
        }

        [Fact]
        public void LanguageAndMultiStringComeFromRegistry()
        {
            Session.Installed();
            // Writes string 900 as a multi-string value under the English resource key, so
            // GetString has something to read.
            string key = LocalConfigurationManager.edcResourceKey + "\\English\\EDCRes-GalviVo.xml";
            using (RegistryKey strings = Registry.LocalMachine.CreateSubKey(key))
                strings.SetValue("String#900", new[] { "first", "second" }, RegistryValueKind.MultiString);

            LocalConfigurationManager lcm = new LocalConfigurationManager();
            string lang = "", code = "";
            lcm.GetCurrentLanguage(ref lang, Registry.LocalMachine.OpenSubKey(LocalConfigurationManager.edcResourceKey));
            lcm.GetCurrentLangCode(ref code);
            Assert.Equal("English", lang);
            Assert.Equal("en", code);
            // Multi-string parts are joined with a newline; a missing id returns the default that
            // was passed in.
            Assert.Equal("first\nsecond", LocalString.GetString(900, "none"));
            Assert.Equal("none", LocalString.GetString(901, "none"));
        }

        [Fact]
        public void StringsAreFoundWhileAnotherThreadReadsThem()
        {
            Session.Installed();
            // This thread and another each read the same string 300 times; any wrong text or
            // NullReferenceException counts as a miss, and none may occur.
            int missing = 0;
            ThreadStart read = () =>
            {
                for (int i = 0; i < 300; i++)
                    try { if (LocalString.GetString(GalviVoResources.IDS_UPLOAD, "") != "Upload") Interlocked.Increment(ref missing); }
                    catch (NullReferenceException) { Interlocked.Increment(ref missing); }
            };
            Thread other = new Thread(read);
            other.Start();
            read();
            other.Join();
            Assert.Equal(0, missing);
        }

        [Fact]
        public void MultipartBodyHoldsSectionsBlobAndFooter()
        {
            HttpAPILayer.SOLRAZOWebRequest request = new HttpAPILayer.SOLRAZOWebRequest();
            request.AddContentTypeHeader(HttpAPILayer.QueryContentType.MultipartFormData);
            request.AddFormDataSectionWithText("message", "a b");
            request.AddFormSectionFromParam("name", "title");
            request.AddFormDataSection("source");
            request.AddContentLine();
            request.AddBlob(new byte[] { 0, 0xff, 0x41 });
            byte[] body = request.ConstructRawQuery();

            // ISO-8859-1 maps each byte to one character, so the blob bytes 0, 0xFF and 0x41 come
            // out as \0, ÿ and A and can be compared as text.
            string text = Encoding.GetEncoding("iso-8859-1").GetString(body);
            string[] lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.StartsWith("--", lines[0]);
            // The boundary is generated, so it is read from the first line and reused in the
            // expected list.
            string boundary = lines[0].Substring(2);
            // The param section has only its disposition line, the blob follows one blank line,
            // and the closing boundary ends with a newline, which gives the final empty element.
            Assert.Equal(new[] { "--" + boundary, "Content-Disposition: form-data; name=\"message\"", "", "a b",
                "--" + boundary, "Content-Disposition: form-data; name=\"title\"",
                "--" + boundary, "Content-Disposition: form-data; name=\"source\"", "", "\0\u00ffA", "--" + boundary + "--", "" }, lines);
        }

        [Fact]
        public void ExtractParameterFromUrlTakesValueUpToNextParameter()
        {
            string url = "http://host/cb?oauth_token=abc&oauth_verifier=xyz";
            // The key may be given with or without '='; the value stops at the next '&'.
            Assert.Equal("abc", HttpAPILayer.ExtractParameterFromURL(url, "oauth_token", 0));
            Assert.Equal("xyz", HttpAPILayer.ExtractParameterFromURL(url, "oauth_verifier=", 0));
            // token matches the separate token parameter, not the tail of oauth_token, so def is
            // returned rather than abc.
            Assert.Equal("def", HttpAPILayer.ExtractParameterFromURL(url + "&token=def", "token", 0));
            // An absent key or an empty key gives an empty string.
            Assert.Equal("", HttpAPILayer.ExtractParameterFromURL(url, "code", 0));
            Assert.Equal("", HttpAPILayer.ExtractParameterFromURL(url, "", 0));
        }

        [Fact]
        public void ServiceHostsAnswerOnThisMachine()
        {
            // Requires the service hosts to resolve and answer from this machine; a .invalid host
            // must not, and a GET to an unknown path returns null.
            Assert.True(HttpAPILayer.IsConnectionAvailable("www.facebook.com"));
            Assert.True(HttpAPILayer.IsConnectionAccessible("www.facebook.com"));
            Assert.True(HttpAPILayer.IsConnectionAccessible("https://drive.google.com/"));
            Assert.False(HttpAPILayer.IsConnectionAvailable("www.unknown.invalid"));
            Assert.Null(HttpAPILayer.CallFunctionGetSync("https://www.evernote.com/unknown", "a=1"));
        }

        [Fact]
        public void IniValuesAreReadFromTheWindowsFolder()
        {
            // The file goes into the Windows folder for CTrace to read; spaces around '=' are
            // allowed.
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), "GalviVoLogger.ini"),
                "[Log]\nLevel = 3\nName=text\n");
            CTrace trace = new CTrace();
            Assert.Equal(3, trace.IniReadValue("Log", "Level"));
            // A non-numeric value and a missing section both read as 0.
            Assert.Equal(0, trace.IniReadValue("Log", "Name"));
            Assert.Equal(0, trace.IniReadValue("Other", "Level"));
        }

        [Fact]
        public void LogWritesItsFile()
        {
            string marker = "marker " + Guid.NewGuid();
            LOG.Info(marker);
            // The log file is expected in the application base folder, named after the process.
            string file = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".log");
            // FileShare.ReadWrite lets the file be read while the logger may still hold it open
            // for writing.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains(marker, reader.ReadToEnd());
        }
    }
}
