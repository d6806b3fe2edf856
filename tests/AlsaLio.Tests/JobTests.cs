/*
 * Runs each job once, as Outlook's buttons would, against AlsaLioServer, and checks its effect
 * where it lands: the server's learned mails, its allow and block lists, its queued reports and
 * passwords, or the Outlook folders. Jobs finish on other threads, so each test waits with WaitFor
 * before asserting. Only Check and CheckAuth use a Recorder, because what they return is shown to
 * the user rather than stored on the server.
 */
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using TalneNix;
using Xunit;

namespace AlsaLio.Tests
{
    /// <summary>
    /// One test a job, pressed as Outlook's buttons would, against the server stand-in.
    /// </summary>
    public class JobTests : AddInTest
    {
        private bool _Learned(string type, string body)
        {
            // Same lock as Listed, since the server appends to Learned while it answers.
            lock (Server)
            {
                return Server.Learned[type].Contains(body);
            }
        }

        [Fact]
        public void SpamIsLearnedAndMovedToJunk()
        {
            StartAddIn().Flag(true, Selection);

            // Both mails go to Junk because the constructor saved SendSpamToJunk as true.
            WaitFor(() => Junk.Items.Count == 2);
            Assert.True(_Learned("Spam", "Prize & cruise from deals@offers.example"));
            // The Inbox is emptied because moving a mail takes it out of the folder it was in.
            Assert.Empty(Inbox.Items);
        }

        [Fact]
        public void HamIsLearnedAndStaysInTheInbox()
        {
            StartAddIn().Flag(false, Selection);

            // Waits on the second mail so that learning is known to have gone through for both
            // before the folders are checked.
            WaitFor(() => _Learned("Ham", "Prize & cruise from news@club.example"));
            Assert.Equal(2, Inbox.Items.Count);
            Assert.Empty(Junk.Items);
        }

        [Fact]
        public void CheckGroupsTheSendersByList()
        {
            // Put straight into the server's list, so Check should find one sender listed and one
            // not.
            Server.List("whitelist", User).Add("deals@offers.example");
            Recorder recorder = new Recorder();
            StartAddIn(recorder).Check(Selection);

            // Two done reports, one for each selected mail.
            WaitFor(() => recorder.DoneReports == 2);
            // Requests can finish in any order; sorting by subject puts "From deals..." before
            // "From news..." so the report text comes out the same every time.
            string report = new ReportList(recorder.Done.Select(x => new ReportState(x)).OrderBy(x => x.Request.Mail.Subject))
                .GenerateReportString(Reporting.Type.Success, 10);
            Assert.Equal("The following 1 addresses are in the allow list:\n1.) deals@offers.example\n\n\n"
                + "The following 1 addresses are not in block list or allow list:\n1.) news@club.example", report);
        }

        [Fact]
        public void AllowAddPutsTheSendersOnTheAllowList()
        {
            // With the extra object the selection holds three items, yet both senders must still
            // be listed.
            Selection.Add(new object()); // an item that is no mail, such as a meeting request, is passed over
            StartAddIn().AddWhitelist(Selection);

            WaitFor(() => Listed("whitelist", "deals@offers.example") && Listed("whitelist", "news@club.example"));
        }

        [Fact]
        public void BlockAddPutsTheSendersOnTheBlockList()
        {
            StartAddIn().AddBlacklist(Selection);

            WaitFor(() => Listed("blacklist", "deals@offers.example") && Listed("blacklist", "news@club.example"));
        }

        [Fact]
        public void AllowRemoveTakesTheSendersOffTheAllowList()
        {
            // Put straight into the server's list, so removing it has something to take away.
            Server.List("whitelist", User).Add("news@club.example");
            StartAddIn().RemoveWhitelist(Selection);

            WaitFor(() => !Listed("whitelist", "news@club.example"));
        }

        [Fact]
        public void BlockRemoveTakesTheSendersOffTheBlockList()
        {
            Server.List("blacklist", User).Add("news@club.example");
            StartAddIn().RemoveBlacklist(Selection);

            WaitFor(() => !Listed("blacklist", "news@club.example"));
        }

        [Fact]
        public void ReportIsQueuedForTheUser()
        {
            StartAddIn().RequestQreport();

            // The server stores the name it was sent, and the test expects the user's own address
            // there.
            WaitFor(() => { lock (Server) { return Server.Reports.Contains(User); } });
        }

        [Fact]
        public void CheckAuthAcceptsTheUser()
        {
            Recorder recorder = new Recorder();
            StartAddIn(recorder).CheckAuth(new Api(new RequestStateFactory()));

            WaitFor(() => recorder.DoneReports == 1);
            // Success with no FailReason means the server accepted the address as matching the
            // user.
            Assert.True(recorder.Done[0].Success);
            Assert.Null(recorder.Done[0].FailReason);
        }

        [Fact]
        public void NewPasswordReplacesTheUsersPassword()
        {
            StartAddIn().NewPassword(new Api(new RequestStateFactory()));

            // The new password is random, so the test only checks that "secret" was replaced.
            WaitFor(() => { lock (Server) { return Server.Passwords[User] != "secret"; } });
        }
    }
}
