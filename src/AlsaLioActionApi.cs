/*
 * Describes each server operation the add-in can request: its endpoint path, its message templates
 * for start, success and failure, and an optional function that picks a per-mail detail from a
 * report. ApiActionFactory builds each ApiAction from static lookup tables keyed by ActionId. It
 * caches the result, so repeated lookups of one id on the same factory return the same object.
 * Reporting later formats the templates with a mail count and extra text, and uses IsSingleAction
 * to decide whether to show a start message.
 */
using System;
using System.Linq;
using System.Collections;
using System.Web;
using Microsoft.Office.Interop.Outlook;

namespace TalneNix
{
    public class ApiAction : IApiAction
    {
        public enum ActionId
        {
            LearnSpam,
            LearnHam,
            BlacklistAdd,
            BlacklistRemove,
            WhitelistAdd,
            WhitelistRemove,
            CheckListed,
            Report,
            CheckUser,
            NewPassword
        }

        /// <summary>
        /// All three report types are always stored. Templates missing from the factory tables
        /// arrive as empty strings, not null.
        /// </summary>
        public ApiAction(ActionId id, string path, string startMessage, string successMessage,
            string failureMessage, Func<ReportState, string> msgfunc)
        {
            _Id = id;
            _Path = path;
            _ReportMessages.Add(Reporting.Type.Start, startMessage);
            _ReportMessages.Add(Reporting.Type.Success, successMessage);
            _ReportMessages.Add(Reporting.Type.Failure, failureMessage);
            _MsgFunc = msgfunc;
        }

        public ActionId Id { get { return _Id; } }

        public string Path { get { return _Path; } }

        /// <summary>
        /// May be null. The factory assigns no function to Report, CheckUser or NewPassword.
        /// </summary>
        public Func<ReportState, string> MsgFunc { get { return _MsgFunc; } }

        /// <summary>
        /// True only for CheckUser, NewPassword and Report. Reporting skips the start message for
        /// these.
        /// </summary>
        public bool IsSingleAction { get { return _SingleAction.Contains<ActionId>(_Id); } }

        private ActionId _Id;
        private string _Path;
        private Func<ReportState, string> _MsgFunc;

        /// <summary>
        /// Keyed by Reporting.Type and filled only in the constructor.
        /// </summary>
        private Hashtable _ReportMessages = new Hashtable();

        /// <summary>
        /// In each template, {0} is the count and {1} the extra text. For example, the LearnSpam
        /// start template with count 3 begins "3 mails will be sent". An empty template formats to
        /// an empty string, which Reporting never displays.
        /// </summary>
        public string GetActionTitle(Reporting.Type type, int count, string extra)
        {
            return string.Format((string)_ReportMessages[type], count, extra);
        }

        private static ActionId[] _SingleAction =
        {
            ActionId.CheckUser,
            ActionId.NewPassword,
            ActionId.Report
        };
    }


    /// <summary>
    /// Each property maps one ActionId onto GetAction, so callers can write factory.LearnSpam
    /// instead of passing an id.
    /// </summary>
    class ApiActionFactory
    {
        public IApiAction GetAction(ApiAction.ActionId id)
        {
            // Lazily builds and caches per id. The first call creates the action and every later
            // call on this factory returns that same instance.
            if (!_Actions.ContainsKey(id))
            {
                _Actions[id] = CreateAction(id);
            }
            return (IApiAction)_Actions[id];
        }

        public IApiAction LearnSpam { get { return GetAction(ApiAction.ActionId.LearnSpam); } }
        public IApiAction LearnHam { get { return GetAction(ApiAction.ActionId.LearnHam); } }
        public IApiAction BlacklistAdd { get { return GetAction(ApiAction.ActionId.BlacklistAdd); } }
        public IApiAction BlacklistRemove { get { return GetAction(ApiAction.ActionId.BlacklistRemove); } }
        public IApiAction WhitelistAdd { get { return GetAction(ApiAction.ActionId.WhitelistAdd); } }
        public IApiAction WhitelistRemove { get { return GetAction(ApiAction.ActionId.WhitelistRemove); } }
        public IApiAction CheckListed { get { return GetAction(ApiAction.ActionId.CheckListed); } }
        public IApiAction Report { get { return GetAction(ApiAction.ActionId.Report); } }
        public IApiAction CheckUser { get { return GetAction(ApiAction.ActionId.CheckUser); } }
        public IApiAction NewPassword { get { return GetAction(ApiAction.ActionId.NewPassword); } }

        /// <summary>
        /// Missing start, success or failure templates become empty strings and a missing message
        /// function becomes null. The path lookup has no fallback, but _Paths has an entry for all
        /// ten ids.
        /// </summary>
        public IApiAction CreateAction(ApiAction.ActionId id)
        {
            string startMessage = _StartMessages.ContainsKey(id) ? (string)_StartMessages[id] : "";
            string successMessage = _SuccessMessages.ContainsKey(id) ? (string)_SuccessMessages[id] : "";
            string failureMessage = _FailureMessages.ContainsKey(id) ? (string)_FailureMessages[id] : "";
            Func<ReportState, string> msgfunc = _MsgFuncAssoc.ContainsKey(id) ? (Func<ReportState, string>)_MsgFuncAssoc[id] : null;
            return new ApiAction(
                id, (string)_Paths[id], startMessage, successMessage, failureMessage, msgfunc);
        }

        /// <summary>
        /// Only the two learn actions have start templates, so only they ever produce a start
        /// message.
        /// </summary>
        private Hashtable _StartMessages = new Hashtable
        {
            { ApiAction.ActionId.LearnSpam, "{0} mails will be sent to AlsaLio for spam" },
            { ApiAction.ActionId.LearnHam, "{0} mails will be sent to AlsaLio for ham" }
        };
        /// <summary>
        /// NewPassword has no entry, so its success message is empty and never shown.
        /// </summary>
        private Hashtable _SuccessMessages = new Hashtable
        {
            { ApiAction.ActionId.LearnSpam, "Successfully learned {0} mails as spam" },
            { ApiAction.ActionId.LearnHam, "Successfully learned {0} mails as ham" },
            { ApiAction.ActionId.BlacklistAdd, "Successfully added {0} mails to the block list" },
            { ApiAction.ActionId.BlacklistRemove, "Successfully removed {0} mails from the block list" },
            { ApiAction.ActionId.WhitelistAdd, "Successfully added {0} mails to the allow list" },
            { ApiAction.ActionId.WhitelistRemove, "Successfully removed {0} mails from the allow list" },
            { ApiAction.ActionId.CheckListed, "NOT USED" },
            { ApiAction.ActionId.Report, "You should receive the report in a few minutes. Your Quarantine Report will consist of all quarantined messages. NOTE: If your quarantine is empty or if your user policy has quarantine reports disabled you will receive no report" },
            { ApiAction.ActionId.CheckUser, "Successfully logged into AlsaLio server." }
        };
        /// <summary>
        /// Every template here uses {1} for extra text such as an error description. NewPassword
        /// has no entry.
        /// </summary>
        private Hashtable _FailureMessages = new Hashtable
        {
            { ApiAction.ActionId.LearnSpam, "Failed to learn {0} mails as spam.\nPlease check your internet connection and AlsaLio configuration.\n{1}" },
            { ApiAction.ActionId.LearnHam, "Failed to learn {0} mails as ham.\nPlease check your internet connection and AlsaLio configuration.\n{1}" },
            { ApiAction.ActionId.BlacklistAdd, "Failed to add {0} mails to the block list.\nPlease check your internet connection and AlsaLio configuration.\n{1}" },
            { ApiAction.ActionId.BlacklistRemove, "Failed to remove {0} mails from the block list.\nPlease check your internet connection and AlsaLio configuration.\n{1}" },
            { ApiAction.ActionId.WhitelistAdd, "Failed to add {0} mails to the allow list.\nPlease check your internet connection and AlsaLio configuration.\n{1}" },
            { ApiAction.ActionId.WhitelistRemove, "Failed to remove {0} mails from the allow list.\nPlease check your internet connection and AlsaLio configuration.\n{1}" },
            { ApiAction.ActionId.CheckListed, "Failed to check the allow list/block list status of the following {0} addresses.\n{1}" },
            { ApiAction.ActionId.CheckUser, "Your AlsaLio configuration seems incorrect.\n{1}" },
            { ApiAction.ActionId.Report, "Failed to request quarantine report.\n{1}" }
        };
        /// <summary>
        /// Both selectors read the report's request mail: the subject for learn actions and the
        /// sender for list actions.
        /// </summary>
        static Func<ReportState, string> _MailSubject = r => r.Request.Mail.Subject;
        static Func<ReportState, string> _MailSender = r => r.Request.Mail.SenderEmailAddress;
        /// <summary>
        /// Report, CheckUser and NewPassword have no entry, so their MsgFunc is null.
        /// </summary>
        private Hashtable _MsgFuncAssoc = new Hashtable
        {
            { ApiAction.ActionId.LearnSpam, _MailSubject },
            { ApiAction.ActionId.LearnHam, _MailSubject },
            { ApiAction.ActionId.BlacklistAdd, _MailSender },
            { ApiAction.ActionId.BlacklistRemove, _MailSender },
            { ApiAction.ActionId.WhitelistAdd, _MailSender },
            { ApiAction.ActionId.WhitelistRemove, _MailSender },
            { ApiAction.ActionId.CheckListed, _MailSender }
        };

        /// <summary>
        /// LearnSpam and LearnHam share one path and are told apart by the type body argument that
        /// Api.InitRequest adds. CheckListed uses the allow-list check path for both lists.
        /// </summary>
        private Hashtable _Paths = new Hashtable
        {
            { ApiAction.ActionId.LearnSpam, "/bayes/learnmail" },
            { ApiAction.ActionId.LearnHam, "/bayes/learnmail" },
            { ApiAction.ActionId.BlacklistAdd, "/blacklist/add" },
            { ApiAction.ActionId.BlacklistRemove, "/blacklist/delete" },
            { ApiAction.ActionId.WhitelistAdd, "/whitelist/add" },
            { ApiAction.ActionId.WhitelistRemove, "/whitelist/delete" },
            { ApiAction.ActionId.CheckListed, "/whitelist/check" },
            { ApiAction.ActionId.Report, "/reporting/getreport" },

            {ApiAction.ActionId.CheckUser, "/api/auth.php" },
            {ApiAction.ActionId.NewPassword, "/auth/newpassword" }
        };

        /// <summary>
        /// Cache filled by GetAction, keyed by ActionId and holding IApiAction values.
        /// </summary>
        private Hashtable _Actions = new Hashtable();
    }
}
