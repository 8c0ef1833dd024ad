using System.Net.Http;
using System.Windows.Forms;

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
