// Plays Outlook's part for the AlsaLio add-in: puts the mails named on the command line into
// the stand-in Outlook's Inbox, starts the add-in, selects the mails and presses a job's button.
// Usage: OutlookHost.exe JOB mail.txt [mail.txt ...]
using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using TalneNix;

namespace OutlookHost
{
    class Program
    {
        static void Main(string[] args)
        {
            // The add-in's message boxes must not leave a Windows Forms synchronization context on
            // threads that pump no messages: Mono's HttpWebRequest would post its work there and hang.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            Application application = new Application();
            NameSpace mapi = application.GetNamespace("MAPI");
            Folder inbox = mapi.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            Selection selection = new Selection();
            foreach (string file in args.Skip(1))
            {
                MailItem mail = ReadMail(file);
                inbox.Items.Add(mail);
                selection.Add(mail);
            }

            ThisAddIn addIn = new ThisAddIn(application);
            addIn.Startup();
            string job = args[0];
            while (job != "")
            {
                Press(addIn.Stoa, job, selection);
                Console.WriteLine("Type a job to press its button again on the same mails, or Enter to close Outlook");
                job = Console.ReadLine() ?? "";
            }

            foreach (MailItem mail in mapi.GetDefaultFolder(OlDefaultFolders.olFolderJunk).Items)
            {
                Console.WriteLine("In Junk: " + mail.Subject);
            }
        }

        static void Press(Stoa stoa, string job, Selection selection)
        {
            switch (job)
            {
                case "spam": stoa.Flag(true, selection); break;
                case "ham": stoa.Flag(false, selection); break;
                case "check": stoa.Check(selection); break;
                case "allow-add": stoa.AddWhitelist(selection); break;
                case "allow-remove": stoa.RemoveWhitelist(selection); break;
                case "block-add": stoa.AddBlacklist(selection); break;
                case "block-remove": stoa.RemoveBlacklist(selection); break;
                case "report": stoa.RequestQreport(); break;
                case "check-auth": stoa.CheckAuth(new Api(new RequestStateFactory())); break;
                case "new-password": stoa.NewPassword(new Api(new RequestStateFactory())); break;
                default: Console.WriteLine("Unknown job: " + job); break;
            }
        }

        /// <summary>
        /// Reads a mail from a text file: From: and Subject: lines, a blank line, the body.
        /// </summary>
        static MailItem ReadMail(string file)
        {
            string[] parts = File.ReadAllText(file).Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
            MailItem mail = new MailItem { Body = parts.Length > 1 ? parts[1] : "" };
            foreach (string line in parts[0].Split('\n'))
            {
                if (line.StartsWith("From:"))
                {
                    mail.SenderEmailAddress = line.Substring(5).Trim();
                }
                if (line.StartsWith("Subject:"))
                {
                    mail.Subject = line.Substring(8).Trim();
                }
            }
            return mail;
        }
    }
}
