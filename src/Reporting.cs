/*
 * Collects one ReportState per request and shows grouped message boxes as batches start and
 * finish. Callers append requests, call DoStartReport to announce them, mark each request done
 * through DoneRequest, and then call DoDoneReport to show the outcomes and drop those entries. All
 * list access goes through one lock, and message boxes are shown while the lock is held, so other
 * calls wait until a box is closed. Start and success messages appear only when ShowSuccessMessage
 * is set, while errors always appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;


namespace TalneNix
{
    public class Reporting : IReporting
    {
        public enum Type
        {
            Start,
            Success,
            Failure
        }

        /// <summary>
        /// Passed to GenerateReportString for every message built here.
        /// </summary>
        const int MAX_SAMPLES = 10;

        static string _EngineName = "AlsaLio";

        private ReportList _Reports = new ReportList();
        private object _Lock = new object();

        public void AppendRequest(IRequestState requestState)
        {
            lock (_Lock)
            {
                _Reports.Add(new ReportState(requestState));
            }
        }

        public void AppendRequest(IEnumerable<IRequestState> selection)
        {
            lock (_Lock)
            {
                foreach (IRequestState requestState in selection)
                {
                    _Reports.Add(new ReportState(requestState));
                }
            }
        }

        public void DoneRequest(IRequestState requestState)
        {
            lock (_Lock)
            {
                // Marks only the first entry whose request is this same object. Later duplicates
                // stay pending.
                foreach (var x in _Reports.Where(x => x.Request == requestState))
                {
                    x.RequestDone = true;
                    break;
                }
            }
        }

        public void DoStartReport()
        {
            lock (_Lock)
            {
                foreach (var action in _Reports.NewReports.AllActions)
                {
                    // Single actions get no start message, but their entries are still marked as
                    // reported below.
                    if (!action.IsSingleAction)
                    {
                        Show(_Reports.NewReports.ByAction(action)
                            .GenerateReportString(Type.Start, MAX_SAMPLES));
                    }
                }
                // Marks every new entry, including skipped single actions, so no start message
                // repeats on the next call.
                foreach (var x in _Reports.NewReports)
                {
                    x.StartReported = true;
                }
            }
        }

        public void DoDoneReport()
        {
            lock (_Lock)
            {
                foreach (var action in _Reports.DoneReports.AllActions)
                {
                    var x = _Reports.DoneReports.ByAction(action);
                    var successes = x.SuccessReports;
                    var fails = x.FailureReports;
                    if (successes.Count() > 0)
                    {
                        Show(successes.GenerateReportString(Type.Success, MAX_SAMPLES));
                    }
                    if (fails.Count() > 0)
                    {
                        Error(fails.GenerateReportString(Type.Failure, MAX_SAMPLES));
                    }
                    // Removes this action's finished entries after both messages are shown.
                    // Entries still pending remain for a later call.
                    _Reports.RemoveAll(z => x.Any(y => z == y));
                }
            }
        }

        public void FatalError(IRequestState request, string message)
        {
            lock (_Lock)
            {
                // Nothing happens for a request that is not tracked. Otherwise every pending
                // report is discarded, not just this request's.
                if (_Reports.Any(x => x.Request == request))
                {
                    _Reports.Clear();
                    Error(message);
                }
            }
        }

        private static void _Show(string msg, MessageBoxIcon icon)
        {
            // Empty strings are ignored, so actions whose templates are empty show nothing.
            if (msg.Length > 0)
            {
                MessageBox.Show(msg, _EngineName, MessageBoxButtons.OK, icon);
            }
        }

        public static void Show(string msg)
        {
            if (Config.Instance.ShowSuccessMessage && msg.Length > 0)
            {
                _Show(msg, MessageBoxIcon.Information);
            }
        }

        public static void Error(string msg)
        {
            _Show(msg, MessageBoxIcon.Error);
        }
    }
}
