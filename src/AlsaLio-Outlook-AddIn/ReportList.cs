/*
 * Holds ReportState entries and slices them for reporting. NewReports picks entries whose start is
 * not yet reported, and DoneReports keeps entries whose action has no unfinished request or is a
 * single action. SuccessReports and FailureReports split entries by outcome, and a CheckListed
 * reply with code 501 counts as success. The list-valued filters return a fresh ReportList over
 * the same ReportState objects, so they can be chained. GenerateReportString turns one list into
 * text, using at most samples numbered lines per group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalneNix
{
    class ReportList : List<ReportState>
    {
        public ReportList() : base()
        {

        }

        public ReportList(IEnumerable<ReportState> reports) : base(reports)
        {

        }

        public ReportList NewReports
        {
            get
            {
                // ReportState marks single actions as reported when it is built, so these only
                // show up here if the flag is later cleared.
                return new ReportList(this.Where(x => !x.StartReported));
            }
        }

        public IEnumerable<IApiAction> AllActions
        {
            get
            {
                return this.Select(x => x.Request.Action).Distinct();
            }
        }

        public ReportList ByAction(IApiAction action)
        {
            // == on an interface type compares references, so only requests built with this same
            // action object match.
            return new ReportList(this.Where(x => x.Request.Action == action));
        }

        public IEnumerable<IApiAction> DoneActions
        {
            get
            {
                // An action counts as done once none of its requests still has RequestDone false,
                // or at once if it is a single action. Example: three LearnSpam requests with two
                // done leave LearnSpam out until the third finishes.
                return AllActions.Where(x => ByAction(x).Where((y) => !y.RequestDone).Count() == 0 || x.IsSingleAction);
            }
        }

        public ReportList DoneReports
        {
            get
            {
                // Entries are kept or dropped per action, so a report covers all requests of an
                // action together; DoneActions is a lazy query and is re-evaluated for each entry.
                return new ReportList(this.Where(x => DoneActions.Contains(x.Request.Action)));
            }
        }

        public ReportList SuccessReports
        {
            get
            {
                // RequestState.Success is false for a CheckListed reply with code 501, because it
                // requires code 200 and a known message, yet such replies are counted as success
                // here.
                return new ReportList(this.Where(x => x.Request.Success ||
                    (x.Request.Action.Id == ApiAction.ActionId.CheckListed && "501".Equals(x.Request.ResponseCode))));
            }
        }

        public ReportList FailureReports
        {
            get
            {
                // The exact complement of SuccessReports, so every entry lands in one of the two
                // lists and never in both.
                return new ReportList(this.Where(x => !x.Request.Success &&
                    (x.Request.Action.Id != ApiAction.ActionId.CheckListed || !"501".Equals(x.Request.ResponseCode))));
            }
        }

        public string GenerateReportString(Reporting.Type type, int samples)
        {
            StringBuilder builder = new StringBuilder();
            // First throws on an empty list, so the list must not be empty; the first entry's
            // action and ExtraString stand for the whole list.
            IApiAction action = this.First().Request.Action;

            // Successful CheckListed replies are grouped by message, in both the allow/block and
            // the white/black wording; an entry with any other message appears in no group.
            if (action.Id == ApiAction.ActionId.CheckListed && type == Reporting.Type.Success)
            {
                var whitelistList = this.Where(x => x.Request.ResponseMessage.Equals("Allow List entry exists") || x.Request.ResponseMessage.Equals("Whitelist entry exists"));
                var blacklistList = this.Where(x => x.Request.ResponseMessage.Equals("Block List entry exists") || x.Request.ResponseMessage.Equals("Blacklist entry exists"));
                var neutralList = this.Where(x => x.Request.ResponseMessage.Equals("Address is not in Allow List or Block List") || x.Request.ResponseMessage.Equals("Address is not in Whitelist or Blacklist"));

                if (whitelistList.Count() > 0)
                {
                    builder.AppendFormat("The following {0} addresses are in the allow list:\n", whitelistList.Count());
                    buildEmailList(builder, whitelistList, samples);
                }

                if (blacklistList.Count() > 0)
                {
                    // Three line breaks separate a group from an earlier one; the first group
                    // written gets none.
                    if (builder.Length > 0)
                    {
                        builder.Append("\n\n\n");
                    }
                    builder.AppendFormat("The following {0} addresses are in the block list:\n", blacklistList.Count());
                    buildEmailList(builder, blacklistList, samples);
                }

                if (neutralList.Count() > 0)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append("\n\n\n");
                    }
                    builder.AppendFormat("The following {0} addresses are not in block list or allow list:\n", neutralList.Count());
                    buildEmailList(builder, neutralList, samples);
                }
            }
            else
            {
                // Count is the size of the whole list, while only the first entry's fail reason is
                // passed.
                builder.Append(action.GetActionTitle(type, Count, this.First().ExtraString));

                // An empty title produces an empty report, with no sample lines.
                if (action.MsgFunc != null && builder.Length != 0)
                {
                    builder.Append("\n\n");
                    int counter = 0;

                    string list = string.Join("\n", this
                        .Select(action.MsgFunc)
                        .Take(samples)
                        .Select(x => ++counter + ".) " + x)
                        .ToArray());

                    list += Count > samples ? "\n..." : "";

                    builder.Append(list);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Writes up to samples numbered sender addresses, then an ellipsis line when the group has
        /// more; Take and Count each enumerate the query again.
        /// </summary>
        private void buildEmailList(StringBuilder builder, IEnumerable<ReportState> reportList, int samples)
        {
            int counter = 0;
            builder.Append(string.Join("\n", reportList.Take(samples)
                .Select(r => ++counter + ".) " + r.Request.Mail.SenderEmailAddress)
                .ToArray()));

            if (reportList.Count() > samples)
            {
                builder.Append("\n...");
            }
        }
    }
}
