/*
 * Sets up each test: an AlsaLioServer on a free loopback port, a settings file of its own that the
 * shared Config.Instance is saved to, and an Outlook Application whose Inbox holds two mails, both
 * selected. Tests then start the add-in either whole through ThisAddIn or as a Stoa that reports
 * to a Recorder. The add-in's requests finish on other threads, so tests wait with WaitFor and
 * read shared lists under a lock. Config.Instance and ConfigWorkflow.settingsFile are static and
 * shared, which is why the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Stubs;
using TalneNix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlsaLio.Tests
{
    /// <summary>
    /// Each test gets the server stand-in on a free loopback port, settings that point there
    /// (in a file of its own) and the stand-in Outlook with two mails in the Inbox, selected.
    /// </summary>
    public class AddInTest : IDisposable
    {
        protected const string User = "alice@example.com";
        /// <summary>
        /// The password in the saved settings is encrypted with this key; RuleTests expects
        /// RequestStateFactory.Pwd to read it back as "secret".
        /// </summary>
        protected const string Key = "ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// The process id in the name keeps two test runs in separate processes from sharing
        /// settings or registry files.
        /// </summary>
        protected static readonly string Folder = Path.Combine(Path.GetTempPath(), "alsalio-tests-" + Process.GetCurrentProcess().Id);

        /// <summary>
        /// Port 0 lets the system pick a free port; Server.Port only shows it once Start has run.
        /// </summary>
        protected AlsaLioServer Server = new AlsaLioServer(0, new Dictionary<string, string> { { User, "secret" } });
        protected Application Outlook = new Application();
        protected Selection Selection = new Selection();
        protected Folder Inbox;
        protected Folder Junk;

        /// <summary>
        /// A static constructor runs before any instance is made, so the variable is set before any
        /// test touches the registry.
        /// </summary>
        static AddInTest()
        {
            // Mono keeps Registry.LocalMachine in this folder, not in the machine's.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
        }

        public AddInTest()
        {
            // Must come before Server.Port is read below: before Start, a TcpListener on port 0
            // still reports port 0.
            Server.Start();
            // A new file name per test, so a Save in one test never feeds a Load in the next.
            ConfigWorkflow.settingsFile = Path.Combine(Folder, Guid.NewGuid() + ".json");
            // The password "secret" matches the one the server was given above, so requests pass
            // its user and password check.
            Config.Instance.DeepCopy(new Config
            {
                Hostname = "127.0.0.1",
                Port = Server.Port,
                HTTPTimeout = 5,
                UserEmail = User,
                UserPassword = Encrypt.EncryptString("secret", Key),
                SendSpamToJunk = true,
                AddinVersion = "3.0"
            });
            ConfigWorkflow.Save();

            // The add-in gets this same Application, so these are the folders it reads and moves
            // mails between.
            Inbox = Outlook.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            Junk = Outlook.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderJunk);
            foreach (string sender in new[] { "deals@offers.example", "news@club.example" })
            {
                // Each body contains "&", so tests that compare learned bodies with the full text
                // also check that the ampersand reaches the server intact.
                MailItem mail = new MailItem { SenderEmailAddress = sender, Subject = "From " + sender, Body = "Prize & cruise from " + sender };
                Inbox.Items.Add(mail);
                Selection.Add(mail);
            }
        }

        public void Dispose()
        {
            // Closes the port; the server's accept loop then fails and its thread ends.
            Server.Stop();
        }

        /// <summary>
        /// The add-in as Outlook starts it.
        /// </summary>
        internal Stoa StartAddIn()
        {
            ThisAddIn addIn = new ThisAddIn(Outlook);
            addIn.Startup();
            return addIn.Stoa;
        }

        /// <summary>
        /// The add-in's own parts as its start joins them, reporting to the recorder.
        /// </summary>
        internal Stoa StartAddIn(Recorder recorder)
        {
            // Both the Stoa and the RequestManager are given the recorder.
            return new Stoa(recorder, new Api(new RequestStateFactory()), new ApiActionFactory(), new RequestManager(null, recorder));
        }

        /// <summary>
        /// Polls up to 200 times at 50 ms, about 10 seconds, then asserts once more, so a condition
        /// that never holds fails the test instead of hanging it.
        /// </summary>
        protected void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        protected bool Listed(string list, string sender)
        {
            // The server changes its lists under lock on itself while it answers, so reading them
            // under the same lock avoids racing the serving thread.
            lock (Server)
            {
                return Server.List(list, User).Contains(sender);
            }
        }
    }

    /// <summary>
    /// Records what the add-in reports, where the real Reporting would show message boxes.
    /// </summary>
    public class Recorder : IReporting
    {
        /// <summary>
        /// Written from the add-in's threads, so each method that changes state locks the recorder.
        /// </summary>
        public List<IRequestState> Done = new List<IRequestState>();
        public List<string> Fatal = new List<string>();
        /// <summary>
        /// Counted rather than listed: tests wait until it reaches the number of requests they
        /// issued.
        /// </summary>
        public int DoneReports;

        /// <summary>
        /// Queued requests are not recorded; tests look only at finished ones.
        /// </summary>
        public void AppendRequest(IRequestState requestState)
        {
        }

        public void AppendRequest(IEnumerable<IRequestState> selection)
        {
        }

        public void DoneRequest(IRequestState requestState)
        {
            lock (this)
            {
                Done.Add(requestState);
            }
        }

        public void DoDoneReport()
        {
            lock (this)
            {
                DoneReports++;
            }
        }

        public void DoStartReport()
        {
        }

        public void FatalError(IRequestState request, string message)
        {
            lock (this)
            {
                Fatal.Add(message);
            }
        }
    }
}
