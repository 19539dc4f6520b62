using System;
using System.Configuration;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Application.Exit ends every message loop in the process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdeNix.Browser.UI.Tests
{
    public class Form1Tests : IDisposable
    {
        private static Portal.Portal _portal;
        private Thread _ui;
        private NamedPipeClientStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;

        // Runs Form1 as Program.Main does and connects to its pipe. One portal stand-in, at the
        // PortalUrl that Form1 reads too, serves every test.
        private void Start(string pipeName)
        {
            // The trailing slash is needed because HttpListener refuses prefixes that do not end
            // in "/"; the portal is created by the first test and never stopped.
            _portal = _portal ?? new Portal.Portal(ConfigurationManager.AppSettings["PortalUrl"] + "/");
            var args = pipeName == null ? new string[0] : new[] { pipeName };
            _ui = new Thread(() => Application.Run(new Form1(args)));
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            // With no argument Form1 is expected to serve "ObdeNixBrowserUI"; Connect waits up to
            // 30 seconds for the form's thread to create the pipe server.
            _pipe = new NamedPipeClientStream(".", pipeName ?? "ObdeNixBrowserUI", PipeDirection.InOut);
            _pipe.Connect(30000);
            _reader = new StreamReader(_pipe);
            // Without AutoFlush a written line would stay in the writer's buffer, Form1 would
            // never see it, and Ask would time out.
            _writer = new StreamWriter(_pipe) { AutoFlush = true };
        }

        private string Ask(string line)
        {
            _writer.WriteLine(line);
            // 40 seconds is longer than Form1's 20 second timeout, so a "TIMEOUT" reply still
            // arrives within the wait.
            var reply = _reader.ReadLineAsync();
            Assert.True(reply.Wait(40000), "no reply to " + line);
            return reply.Result;
        }

        public void Dispose()
        {
            _pipe?.Dispose();
            // The join is bounded and its result ignored, so a form that hangs cannot stall the
            // remaining tests.
            _ui?.Join(10000);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("NamedByArgument")]
        public void Start_ServesThePipeAndLogsIt(string pipeName)
        {
            var now = DateTime.Now;
            // The month is not zero-padded, so March gives "browser_log_3_" followed by the year;
            // deleting the file first means Contains sees only this run's lines.
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", $"browser_log_{now.Month}_{now.Year}.txt");
            if (File.Exists(log))
                File.Delete(log);
            Start(pipeName);
            Assert.Equal("OK", Ask("OK"));
            Assert.Contains("StartServer: " + (pipeName ?? "ObdeNixBrowserUI"), File.ReadAllText(log));
        }

        [Fact]
        public void AppInfo_PostsToThePortal()
        {
            Start("AppInfo");
            Assert.Equal("OK:{\"path\":\"/api/app/info\",\"received\":{\"app\":\"demo\"}}", Ask("1:{\"app\":\"demo\"}"));
        }

        [Fact]
        public void AppInfo_LateReplyToATimedOutRequest_DoesNotAnswerTheNext()
        {
            // A listener on the API path holds the first request past Form1's 20 second timeout
            // and answers it only while the second is waiting.
            var api = new HttpListener();
            // This prefix is longer than the portal's, so while it is open HttpListener hands
            // requests on this path to it instead of the portal.
            api.Prefixes.Add(ConfigurationManager.AppSettings["PortalUrl"] + "/api/app/info/");
            api.Start();
            try
            {
                Start("LateReply");
                Task.Run(() =>
                {
                    var first = api.GetContext();
                    var second = api.GetContext();
                    // The first request is answered only after the second has arrived, when Form1
                    // has already replied TIMEOUT; the sleep lets "first" reach Form1 before
                    // "second".
                    Reply(first, "first");
                    Thread.Sleep(1000);
                    Reply(second, "second");
                });
                Assert.Equal("OK:TIMEOUT", Ask("1:{}"));
                // Passes only if the late "first" was dropped rather than taken as the answer to
                // the second request.
                Assert.Equal("OK:second", Ask("1:{}"));
            }
            finally
            {
                api.Close();
            }
        }

        private static void Reply(HttpListenerContext context, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        [Theory]
        [InlineData("3:", "/api/license-key/check")]
        [InlineData("4:", "/api/license-key/activation")]
        public void LicenceKey_ReachesItsPathAndIsRefused(string prefix, string path)
        {
            Start("LicenceKey");
            Assert.Equal("OK:{\"path\":\"" + path + "\",\"success\":false,\"message\":\"licence key refused\",\"received\":{\"key\":\"K\"}}",
                Ask(prefix + "{\"key\":\"K\"}"));
        }

        [Fact]
        public void Exit_EndsTheProgram()
        {
            Start("Exit");
            // No reply is expected, so the line is written directly; Join returning true means the
            // message loop ended.
            _writer.WriteLine("EXIT");
            Assert.True(_ui.Join(10000));
        }

        [Fact]
        public void ClosingThePipe_EndsTheProgram()
        {
            Start("Close");
            _pipe.Dispose();
            Assert.True(_ui.Join(10000));
        }

        // Error paths that the jobs rest on.

        [Fact]
        public void PayloadThatIsNotJson_AnswersError()
        {
            Start("NotJson");
            // The error text after the prefix is not fixed, so only the start is compared.
            Assert.StartsWith("OK:ERROR: ", Ask("1:not json"));
        }

        [Fact]
        public void UnknownPrefix_GetsNoReply_AndTheNextLineIsAnswered()
        {
            Start("UnknownPrefix");
            // If "2:x" were answered, Ask would read that reply in place of "OK" and the assertion
            // would fail.
            _writer.WriteLine("2:x");
            Assert.Equal("OK", Ask("OK"));
        }

        [Fact]
        public void QuotesBackslashesAndNonAscii_ReachThePortalUnchanged()
        {
            Start("Escaping");
            // As JSON this is {"key":"a\"b\\c é ñ 中"}; since the portal echoes the body as it
            // came, the ending matches only if escapes and UTF-8 survive both ways.
            const string json = "{\"key\":\"a\\\"b\\\\c é ñ 中\"}";
            Assert.EndsWith("\"received\":" + json + "}", Ask("3:" + json));
        }
    }
}
