/*
 * Declares two contracts: one that tracks request states as they are added and completed and
 * produces start, done and fatal-error reports, and one that describes an API action by id, path
 * and a message function over report state.
 */
using System.Collections.Generic;

namespace TalneNix
{

    public interface IReporting
    {
        void AppendRequest(IRequestState requestState);
        void AppendRequest(IEnumerable<IRequestState> selection);
        void DoneRequest(IRequestState requestState);
        void DoDoneReport();
        void DoStartReport();
        void FatalError(IRequestState request, string message);
    }

    public interface IApiAction
    {
        ApiAction.ActionId Id { get; }
        string                Path { get; }
        System.Func<ReportState, string> MsgFunc { get; }
        bool                  IsSingleAction { get; }
        string GetActionTitle(Reporting.Type type, int count, string extra);
    }
}
