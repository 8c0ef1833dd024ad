/*
 * Wraps one static HttpClient, shared by every instance, for string GET and JSON POST requests.
 * Each instance keeps one URL and records the outcome in Status, Result and Error instead of
 * throwing. Callers await Get or Post and then read Status; Finished is true only once Status is
 * Succeed or Failed.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AOODownloader.UpdateUtils
{
    public class HttpHelper
    {
        /// <summary>
        /// The client is static so all helpers reuse one client and its connections rather than
        /// creating one per request.
        /// </summary>
        private static readonly HttpClient _CLIENT = new HttpClient();

        public string Url { get; private set; }
        public HttpHelperStatus Status { get; private set; }
        public bool Finished { get { return (HttpHelperStatus.Succeed == this.Status) || (HttpHelperStatus.Failed == this.Status); } }
        public string Result { get; private set; }
        public string Error { get; private set; }

        public HttpHelper(string url)
        {
            this.Url = url;
            this.Status = HttpHelperStatus.NotStarted;
        }

        public async Task Get()
        {
            this.Status = HttpHelperStatus.WaitingForResponse;
            try
            {
                // GetStringAsync throws on a non-success status code, so HTTP errors also reach
                // the catch below as exception text.
                this.Result = await _CLIENT.GetStringAsync(this.Url);
                this.Error = null;
                this.Status = HttpHelperStatus.Succeed;
            }
            catch (System.Exception ex)
            {
                this.Result = null;
                this.Error = ex.ToString();
                this.Status = HttpHelperStatus.Failed;
            }
        }

        public async Task Post(string content)
        {
            this.Status = HttpHelperStatus.WaitingForResponse;

            StringContent stringContent = null;
            HttpResponseMessage response = null;
            try
            {
                stringContent = new StringContent(content, Encoding.UTF8, "application/json");
                response = await _CLIENT.PostAsync(this.Url, stringContent);

                if (response.IsSuccessStatusCode)
                {
                    this.Result = await response.Content.ReadAsStringAsync();
                    this.Error = null;
                    this.Status = HttpHelperStatus.Succeed;
                }
                else
                {
                    this.Result = null;
                    // On a non-success status the response body, not exception text, becomes
                    // Error, and Result is cleared.
                    this.Error = await response.Content.ReadAsStringAsync();
                    this.Status = HttpHelperStatus.Failed;
                }
            }
            catch (System.Exception ex)
            {
                this.Result = null;
                this.Error = ex.ToString();
                this.Status = HttpHelperStatus.Failed;
            }
            finally
            {
                // The response and content are disposed whether the request succeeded, failed or
                // threw; either may still be null if an earlier step threw first.
                if (null != response)
                {
                    response.Dispose();
                    response = null;
                }

                if (null != stringContent)
                {
                    stringContent.Dispose();
                    stringContent = null;
                }
            }
        }
    }
}
