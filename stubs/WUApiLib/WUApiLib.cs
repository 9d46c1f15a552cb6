// Stand-in for the Windows Update Agent interop declarations (namespace WUApiLib), only the members EnvInfo calls.
// Nothing here is activated: under Mono, Type.GetTypeFromProgID("Microsoft.Update.Session") throws first.
using System;

namespace WUApiLib
{
    public enum OperationResultCode
    {
        orcNotStarted,
        orcInProgress,
        orcSucceeded,
        orcSucceededWithErrors,
        orcFailed,
        orcAborted
    }

    public interface IUpdateHistoryEntry
    {
        string Title { get; }
        string SupportUrl { get; }
        DateTime Date { get; }
        OperationResultCode ResultCode { get; }
    }

    public interface IUpdateHistoryEntryCollection
    {
        IUpdateHistoryEntry this[int index] { get; }
        int Count { get; }
    }

    public interface IUpdateSearcher
    {
        int GetTotalHistoryCount();
        IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count);
    }

    public interface UpdateSession
    {
        IUpdateSearcher CreateUpdateSearcher();
    }
}
