/*
 * Enumerates four request states: not started, awaiting response, succeeded, failed.
 */
namespace AOODownloader.UpdateUtils
{
    public enum HttpHelperStatus
    {
        NotStarted,
        WaitingForResponse,
        Succeed,
        Failed,
    }
}
