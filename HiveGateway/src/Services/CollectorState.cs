/*
 * Collector states. Values count from 0 in declared order, so inserting or reordering members
 * changes every later number.
 */
namespace HiveGateway.Services
{
    public enum CollectorState
    {
        Searching,
        Found,
        Ready,
        FetchingFromServer,
        Connecting,
        Discovering,
        Collecting,
        WaitingForConfiguration,
        Configuring,
        Finished,
        Timeout,
        Failed,
        DFU,
        SearchingDFU,
        Resetting,
        Upgrading,
    }
}
