/*
 * Tests the rules under the jobs: where settings come from (the settings file, the application
 * settings, or the installer's registry keys), how a request URL is formed, how an answer becomes
 * success or failure, the text of reports, and how wrong passwords, error answers, broken
 * connections and a missing server are reported. Answers are built either directly with _Answer or
 * by real requests to AlsaLioServer or a raw TcpListener.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using TalneNix;
using Xunit;

namespace AlsaLio.Tests
{
    /// <summary>
    /// The settings, the stored password, and the rules and error paths the jobs rest on.
    /// </summary>
    public class RuleTests : AddInTest
    {
        private const string InstallerKey = @"Software\Microsoft\Office\Outlook\Addins\AlsaLioAddin_install";

        /// <summary>
        /// Builds a finished request without sending it: WebRequest.Create opens no connection, and
        /// the answer XML is appended to ResponseData as if it had arrived, in the shape
        /// AlsaLioServer writes.
        /// </summary>
        private static RequestState _Answer(ApiAction.ActionId id, string code, string text, MailItem mail = null)
        {
            RequestState state = new RequestState(new HttpWebRequestWrap((HttpWebRequest)WebRequest.Create("http://localhost/")),
                new ApiActionFactory().GetAction(id), null, mail);
            state.ResponseData.Append("<Response code=\"" + code + "\" status=\"done\">" + text + "</Response>");
            return state;
        }

        [Fact]
        public void SettingsComeFromTheFileElseFromTheApplicationSettings()
        {
            // Changed only in memory; Load must restore the hostname from the file the constructor
            // saved.
            Config.Instance.Hostname = "changed.example";
            ConfigWorkflow.Load();
            Assert.Equal("127.0.0.1", Config.Instance.Hostname);

            // A file in a folder that does not exist yet, so Load falls back to the application
            // settings and then writes them to that file.
            ConfigWorkflow.settingsFile = Path.Combine(Folder, "first-start", "config.json");
            ConfigWorkflow.Load();
            Assert.Equal("localhost", Config.Instance.Hostname);
            Assert.Equal(8080, Config.Instance.Port);
            Assert.Equal(10, Config.Instance.HTTPTimeout);
            Assert.False(Config.Instance.LoadFromApplicationSettings);
            Assert.Contains("\"hostname\":\"localhost\"", File.ReadAllText(ConfigWorkflow.settingsFile));
        }

        [Fact]
        public void InstallerKeysAreTakenOncePerGuid()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallerKey))
            {
                key.SetValue("def_ip", " https://filter.example ");
                key.SetValue("def_port", 8443);
                key.SetValue("def_use_https", 1);
                key.SetValue("guid", "install-1");
            }
            try
            {
                ConfigWorkflow.Load();
                Assert.Equal("filter.example", Config.Instance.Hostname);
                Assert.Equal(8443, Config.Instance.Port);
                Assert.True(Config.Instance.UseHTTPs);

                // The same guid is still in the registry, so the second Load must keep the saved
                // hostname instead of taking def_ip again.
                Config.Instance.Hostname = "mine.example";
                ConfigWorkflow.Save();
                ConfigWorkflow.Load();
                Assert.Equal("mine.example", Config.Instance.Hostname);
            }
            finally
            {
                // Removed in finally, so a failed assert does not leave keys that later tests'
                // Load would pick up.
                Registry.LocalMachine.DeleteSubKeyTree(InstallerKey);
            }
        }

        [Fact]
        public void UrlCarriesTheServerTheUserAndTheDecryptedPassword()
        {
            RequestStateFactory factory = new RequestStateFactory();
            // The factory decrypts the saved password with the same key it was encrypted with.
            Assert.Equal("secret", factory.Pwd);
            IRequestState request = factory.Create(new ApiActionFactory().Report, new HttpArguments());
            Assert.Equal("http://127.0.0.1:" + Server.Port + "/reporting/getreport", request.Request.RequestUri.GetLeftPart(System.UriPartial.Path));
            var query = HttpUtility.ParseQueryString(request.Request.RequestUri.Query);
            Assert.Equal(User, query["user"]);
            Assert.Equal("secret", query["userpwd"]);
            // The version comes from AddinVersion saved in the constructor.
            Assert.Equal("3.0", query["stoa"]);

            Config.Instance.UseHTTPs = true;
            Assert.StartsWith("https://127.0.0.1:", factory.Create(new ApiActionFactory().Report, new HttpArguments()).Request.RequestUri.ToString());
            // Built only for its effect on the process-wide certificate callback, which is then
            // called with a chain error and must refuse.
            new RequestManager(null, null);
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }

        [Fact]
        public void RequestStateReadsTheAnswer()
        {
            // On an add, code 501 (already listed) counts as success, as does 502 on a remove; 404
            // does not.
            RequestState state = _Answer(ApiAction.ActionId.WhitelistAdd, "501", "<success>already listed</success>");
            Assert.Equal("501", state.ResponseCode);
            Assert.Equal("done", state.ResponseStatus);
            Assert.Equal("already listed", state.ResponseMessage);
            Assert.True(state.Success);
            Assert.True(_Answer(ApiAction.ActionId.WhitelistRemove, "502", "<success>not listed</success>").Success);
            Assert.False(_Answer(ApiAction.ActionId.WhitelistAdd, "404", "<error>Unknown path</error>").Success);

            // A list check succeeds only with code 200 and text saying an entry exists: "Added"
            // fails, and so does 501 even with the right text.
            Assert.True(_Answer(ApiAction.ActionId.CheckListed, "200", "<success>Whitelist entry exists</success>").Success);
            Assert.False(_Answer(ApiAction.ActionId.CheckListed, "200", "<success>Added</success>").Success);
            Assert.False(_Answer(ApiAction.ActionId.CheckListed, "501", "<success>Block List entry exists</success>").Success);
        }

        [Fact]
        public void ReportTextListsSamplesAndTheFailReason()
        {
            // Eleven blocked senders with a sample limit of 2: the report gives the full count,
            // lists s1 and s2, then "...".
            ReportList blocked = new ReportList(Enumerable.Range(1, 11).Select(i => new ReportState(_Answer(ApiAction.ActionId.CheckListed,
                "200", "<success>Block List entry exists</success>", new MailItem { SenderEmailAddress = "s" + i + "@x.example" }))));
            string report = blocked.GenerateReportString(Reporting.Type.Success, 2);
            Assert.Equal("The following 11 addresses are in the block list:\n1.) s1@x.example\n2.) s2@x.example\n...", report);

            RequestState failed = _Answer(ApiAction.ActionId.LearnSpam, "404", "<error>Unknown path</error>", new MailItem { Subject = "Offer" });
            // Set by hand to show that the report includes the fail reason as its own line before
            // the numbered subjects.
            failed.FailReason = "timeout";
            Assert.Equal("Failed to learn 1 mails as spam.\nPlease check your internet connection and AlsaLio configuration.\ntimeout\n\n1.) Offer",
                new ReportList(new[] { new ReportState(failed) }).FailureReports.GenerateReportString(Reporting.Type.Failure, 10));
        }

        [Fact]
        public void StartIsReportedOnlyForActionsOnSeveralMails()
        {
            ReportList reports = new ReportList(new[] { ApiAction.ActionId.Report, ApiAction.ActionId.LearnHam }
                .Select(id => new ReportState(_Answer(id, "200", "<success>ok</success>"))));
            // Of the two actions only LearnHam is reported at its start, as the test's name says
            // start reports are for actions on several mails.
            Assert.Equal(ApiAction.ActionId.LearnHam, Assert.Single(reports.NewReports.AllActions).Id);
        }

        [Fact]
        public void WrongPasswordIsAFatalError()
        {
            // Config still holds "secret", so every request from now on gets AUTH_INVALID_PWD.
            Server.Passwords[User] = "changed";
            Recorder recorder = new Recorder();
            StartAddIn(recorder).AddWhitelist(Selection);

            WaitFor(() => recorder.DoneReports == 2);
            Assert.Equal("Failed to connect to AlsaLio:\nInvalid username or password", recorder.Fatal[0]);
            // Each of the two mails carries the same reason, and the first fatal message wraps it
            // in the connection error text.
            Assert.All(recorder.Done, x => Assert.Equal("Invalid username or password", x.FailReason));
        }

        [Fact]
        public void ErrorTextOfTheAnswerIsTheFailReason()
        {
            Recorder recorder = new Recorder();
            RequestManager manager = new RequestManager(null, recorder);
            Api api = new Api(new RequestStateFactory());
            new Stoa(recorder, api, new ApiActionFactory(), manager);
            // A path the server does not know gets a 404 error whose text, "Unknown path
            // /nowhere", must become the fail reason without a fatal error.
            manager.issue(api.InitRequest(new ApiAction(ApiAction.ActionId.WhitelistAdd, "/nowhere", "", "", "", null), (MailItem)Selection[0]));

            WaitFor(() => recorder.DoneReports == 1);
            Assert.Equal("Unknown path /nowhere", recorder.Done[0].FailReason);
            Assert.Empty(recorder.Fatal);
        }

        [Fact]
        public void RetriesGoOutAgainAfterATimeoutOrALostConnection()
        {
            TcpListener front = new TcpListener(IPAddress.Loopback, 0);
            front.Start();
            // Requests go to this listener instead of the server, with a one-unit timeout so the
            // stalled answer runs out quickly.
            Config.Instance.Port = ((IPEndPoint)front.LocalEndpoint).Port;
            Config.Instance.HTTPTimeout = 1;
            Recorder recorder = new Recorder();
            StartAddIn(recorder).CheckAuth(new Api(new RequestStateFactory()));

            // The first answer stops halfway, the second connection closes unanswered, the third answers.
            new Thread(() =>
            {
                TcpClient stalled = front.AcceptTcpClient();
                // The header promises 73 bytes but only 15 come, so the client waits for the other
                // 58 until it times out.
                _Serve(stalled, "<Response code=");
                front.AcceptTcpClient().Close();
                using (TcpClient client = front.AcceptTcpClient())
                {
                    // Exactly 73 characters, so this answer fills the Content-Length that _Serve
                    // always sends.
                    _Serve(client, "<Response code=\"200\" status=\"ok\"><success>Valid user</success></Response>");
                }
                // Closed only after the third answer, so the first connection stays open without
                // finishing and can only end by timeout.
                stalled.Close();
            }) { IsBackground = true }.Start();

            WaitFor(() => recorder.DoneReports == 1);
            // Three connections were made, but only one done report with one success must come out
            // of them.
            Assert.True(Assert.Single(recorder.Done).Success);
            front.Stop();
        }

        private static void _Serve(TcpClient client, string body)
        {
            // Reads once, up to 4096 bytes, so the request is taken in before the answer without
            // parsing it.
            client.GetStream().Read(new byte[4096], 0, 4096);
            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: 73\r\n\r\n" + body);
            client.GetStream().Write(answer, 0, answer.Length);
        }

        [Fact]
        public void NoServerFailsWithTheReasonOnceRetriesRunOut()
        {
            // Nothing listens on the port now, so every attempt is refused.
            Server.Stop();
            Recorder recorder = new Recorder();
            StartAddIn(recorder).AddWhitelist(new Selection { Selection[0] });

            WaitFor(() => recorder.DoneReports == 1);
            // Once no retries remain, the request is done with DoRetry false and a fail reason
            // set.
            Assert.False(recorder.Done[0].DoRetry);
            Assert.False(string.IsNullOrEmpty(recorder.Done[0].FailReason));
        }
    }
}
