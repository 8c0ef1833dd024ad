/*
 * Tries the SSO urls in order, one at a time, and stops at the first whose answer parses to an
 * SSOResult with a non-empty url. That answer and the url it came from become SucceedQuery. Each
 * failure is logged with its reason, and Process, LeftTip and RightTip track the count so that the
 * window can show it.
 */
using System.Threading.Tasks;

namespace AOODownloader.UpdateUtils
{
    /// <summary>
    /// Asks each SSO server in turn for the CDN url until one answers.
    /// </summary>
    public class SSORunner : IProcessProvider
    {
        /// <summary>
        /// The SSO server's answer, {"url": "&lt;cdn root&gt;"}.
        /// </summary>
        public class SSOResult
        {
            public string url;
        }

        public class QueryResult
        {
            public string RawUrl { get; set; }
            public SSOResult ResultObject { get; set; }
        }

        public float Process { get; private set; } = 0.0f;
        public string LeftTip { get; private set; } = string.Empty;
        public string RightTip { get; private set; } = string.Empty;

        /// <summary>
        /// The first answer that held a url; null while none did.
        /// </summary>
        public QueryResult SucceedQuery { get; private set; }

        private readonly string[] _urls;

        public SSORunner(string[] urls)
        {
            this._urls = urls;
        }

        public async Task Query()
        {
            this.Process = 0.0f;
            this.LeftTip = "Connecting to server";
            // The loop ends at the first success, so later urls are never asked. With an empty
            // list the loop never runs and the step ends as failed.
            for (int index = 0; index < this._urls.Length && null == this.SucceedQuery; ++index)
            {
                var url = this._urls[index];
                this.RightTip = $"{index + 1}/{this._urls.Length}";
                var http = new HttpHelper(url);
                await http.Get();
                SSOResult result = null;
                string error = http.Error;
                if (HttpHelperStatus.Succeed == http.Status)
                {
                    try
                    {
                        result = Newtonsoft.Json.JsonConvert.DeserializeObject<SSOResult>(http.Result);
                        // This is set before the url is checked, and it is logged only when the
                        // parsed answer has no url, such as {} or the JSON null.
                        error = $"no url in {http.Result}";
                    }
                    catch (Newtonsoft.Json.JsonException ex)
                    {
                        error = ex.Message;
                    }
                }
                if (null != result && !string.IsNullOrEmpty(result.url))
                {
                    this.SucceedQuery = new QueryResult { RawUrl = url, ResultObject = result };
                }
                else
                {
                    UIProvider.Log($"[{nameof(SSORunner)}.{nameof(Query)}] {url} failed: {error}");
                }
                // With 3 urls, a failure at index 1 leaves Process at 2/3.
                this.Process = (float)(index + 1) / this._urls.Length;
            }
            // Process is also set to 1 on success, when the loop can leave before reaching the
            // last url.
            this.Process = 1.0f;
            this.LeftTip = null == this.SucceedQuery ? "Connecting to server failed" : "Connected to server";
            this.RightTip = string.Empty;
        }
    }
}
