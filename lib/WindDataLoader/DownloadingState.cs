/*
 * Names the states of a download: idle, success, failure, no data, not completed.
 */
namespace WindDataLoader
{
    public enum DownloadingState
    {
        Idle,
        Success,
        Failed,
        NoData,
        NotCompleted
    }
}
