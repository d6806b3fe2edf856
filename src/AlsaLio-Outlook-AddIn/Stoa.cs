/*
 * Turns Outlook commands into API requests and handles their replies. A selection command builds
 * one request per selected mail item, registers them all with reporting, issues them and then
 * triggers the start report. An option request does the same for one request with no mail. When a
 * reply is fully read, RequestManager calls _HandleResponse, which marks the request done and sets
 * a FailReason on auth errors or failures. It then moves mail learned as spam to the Junk folder
 * when that setting is on, and triggers the done report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using Exception = System.Exception;
using System.Xml.Linq;

namespace TalneNix
{
    class Stoa
    {
        private System.Resources.ResourceManager _RMan;
        private IReporting _Reporting;
        private Api _Api;
        private ApiActionFactory _AFactory;
        private RequestManager _Manager;

        public Stoa(IReporting reporting, Api api, ApiActionFactory actionFactory, RequestManager manager)
        {
            _RMan = ThisAddIn.ResourceManager;
            _Reporting = reporting;
            _Api = api;
            _AFactory = actionFactory;
            _Manager = manager;
            // Replaces whatever handler the manager was built with, so replies to all requests
            // issued through that manager arrive here.
            _Manager.ResponseHandle = _HandleResponse;
        }

        public void CheckJunk(MailItem mail)
        {
            if (Config.Instance.SendSpamToJunk)
            {
                NameSpace mapi = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                Folder junkFolder = mapi.GetDefaultFolder(OlDefaultFolders.olFolderJunk) as Folder;

                mapi.Logon(null, null, false, false);

                // The mail counts as already junk if some junk item has the same plain body, or
                // the same HTML body together with the same subject; only then is the move skipped
                // and an error shown.
                if (!junkFolder.Items.OfType<MailItem>().Where(x => x.Body != null && mail.Body != null && x.Body.Equals(mail.Body)
                    || (x.HTMLBody != null && mail.HTMLBody != null && x.HTMLBody.Equals(mail.HTMLBody) && (x.Subject != null && mail.Subject != null && x.Subject.Equals(mail.Subject)))).Any())
                {
                    mail.Move(junkFolder);
                }
                else
                {
                    Reporting.Error(_RMan.GetString("text_msg_alreadyJunk"));
                }
            }
        }

        public void Flag(bool spam, Selection selection)
        {
            IApiAction action = spam ? _AFactory.LearnSpam : _AFactory.LearnHam;
            _IssueRequests(action, selection);
        }

        public void Check(Selection selection)
        {
            _IssueRequests(_AFactory.CheckListed, selection);
        }

        public void AddWhitelist(Selection selection)
        {
            _IssueRequests(_AFactory.WhitelistAdd, selection);
        }

        public void AddBlacklist(Selection selection)
        {
            _IssueRequests(_AFactory.BlacklistAdd, selection);
        }

        public void RemoveWhitelist(Selection selection)
        {
            _IssueRequests(_AFactory.WhitelistRemove, selection);
        }

        public void RemoveBlacklist(Selection selection)
        {
            _IssueRequests(_AFactory.BlacklistRemove, selection);
        }

        public void RequestQreport()
        {
            _OptionRequest(_Api, _AFactory.Report);
        }

        public void CheckAuth(Api api)
        {
            _OptionRequest(api, _AFactory.CheckUser);
        }

        public void NewPassword(Api api)
        {
            _OptionRequest(api, _AFactory.NewPassword);
        }

        private void _OptionRequest(Api api, IApiAction action)
        {
            // Option requests have no mail, so InitRequest gets null for it.
            IRequestState request = api.InitRequest(action, null);
            _Reporting.AppendRequest(request);
            _Manager.issue(request);
        }

        private void _IssueRequests(IApiAction action, Selection selection)
        {
            List<IRequestState> requests = new List<IRequestState>();
            // Items in the selection that are not MailItem are skipped.
            foreach (MailItem mail in selection.OfType<MailItem>())
            {
                requests.Add(_Api.InitRequest(action, mail));
            }
            // All requests are registered before any is issued, so a quick reply already finds its
            // entry in reporting.
            _Reporting.AppendRequest(requests);

            foreach (IRequestState req in requests)
            {
                _Manager.issue(req);
            }

            // The start report runs after every request is issued; replies may already be coming
            // in on pool threads by then.
            _Reporting.DoStartReport();
        }

        private void _HandleResponse(object sender, EventArgs e)
        {
            IRequestState state = ((ResponseEventArgs)e).requestState;
            _Reporting.DoneRequest(state);

            // Auth error codes are checked before Success, so for any action they are reported as
            // fatal errors.
            switch (state.ResponseCode)
            {
                case "AUTH_INVALID_USER":
                case "AUTH_INVALID_PWD":
                    _Reporting.FatalError(state, "Failed to connect to AlsaLio:\nInvalid username or password");
                    state.FailReason = "Invalid username or password";
                    break;
                case "API_AUTH_ERROR":
                    _Reporting.FatalError(state, "Failed to connect to AlsaLio:\nAuth Error");
                    state.FailReason = "Auth Error";
                    break;
                default:
                    // A successful reply gets no FailReason.
                    if (state.Success)
                    {
                        break;
                    }

                    // A failed CheckUser reply is always reported as bad credentials, whatever the
                    // body says.
                    if (state.Action.Id == ApiAction.ActionId.CheckUser)
                    {
                        state.FailReason = "Invalid username or password";
                        break;
                    }

                    state.FailReason = ParseResponseDataForFailReason(state);
                    break;
            }

            // Only a successful LearnSpam reply moves its mail, and CheckJunk does nothing unless
            // SendSpamToJunk is on.
            if (state.Action.Id == ApiAction.ActionId.LearnSpam && state.Success)
            {
                CheckJunk(state.Mail);
            }

            _Reporting.DoDoneReport();
        }

        /// <summary>
        /// Returns the text of the root's error child, or null when the body is empty, is not XML
        /// or has no such element.
        /// </summary>
        private string ParseResponseDataForFailReason(IRequestState requestState)
        {
            if (string.IsNullOrEmpty(requestState.ResponseData.ToString()))
                return null;

            string description;

            try
            {
                var error = XDocument.Parse(requestState.ResponseData.ToString())?.Root?.Element(XName.Get("error"));
                description = error?.Value;
            }
            catch (Exception)
            {
                description = null;
            }

            return description;
        }
    }
}
