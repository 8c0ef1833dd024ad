/*
 * Checks event tracking and the HTTP helper against a local HttpListener that the test answers
 * itself. Each test starts the client call first; Answer then takes the pending request, reads its
 * body and replies with a chosen status. That way the test decides between success and failure and
 * sees exactly what was sent.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AOODownloader.UpdateUtils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AOODownloader.Tests
{
    public class TrackerTests
    {
        [Fact]
        public async Task EventIsPostedAsJsonAndRetriedAfterAFailure()
        {
            using (var listener = Listen(out string url))
            {
                Tracker.Init(url, "shot7");
                Tracker.SetUserID("user9");
                // Pairs are read as name,value, so "time,2.50,a,1,odd" gives time=2.50 and a=1,
                // and the unpaired "odd" is left out of eventParams.
                Tracker.PostPairs("login", "time,2.50,a,1,odd");

                var failed = await Answer(listener, HttpStatusCode.InternalServerError, "try again");
                var retried = await Answer(listener, HttpStatusCode.OK, "ok");

                // After the 500, a second request with the same body must arrive, so the failed
                // event is resent unchanged.
                Assert.Equal(failed, retried);
                var json = JObject.Parse(retried);
                Assert.Equal("shot7", (string)json["shotCode"]);
                Assert.Equal("user9", (string)json["userId"]);
                Assert.Equal("login", (string)json["eventName"]);
                Assert.True(JToken.DeepEquals(JObject.Parse("{\"time\": \"2.50\", \"a\": \"1\"}"), JObject.Parse((string)json["eventParams"])));
            }
        }

        [Fact]
        public async Task PostOnAnErrorStatusFailsWithTheBodyAsError()
        {
            using (var listener = Listen(out string url))
            {
                var http = new HttpHelper(url);
                // The post is started but not awaited, because awaiting it before Answer would
                // wait on a request nobody answers.
                var post = http.Post("{}");
                await Answer(listener, HttpStatusCode.BadRequest, "bad event");
                await post;

                Assert.Equal(HttpHelperStatus.Failed, http.Status);
                // Error carries the body of the 400 response.
                Assert.Equal("bad event", http.Error);
            }
        }

        private static HttpListener Listen(out string url)
        {
            // HttpListener prefixes must end with a slash.
            url = $"http://127.0.0.1:{CdnServer.FreePort()}/track/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        /// <summary>
        /// Waits for the next request, answers it, and gives its body.
        /// </summary>
        private static async Task<string> Answer(HttpListener listener, HttpStatusCode status, string body)
        {
            var next = listener.GetContextAsync();
            // Fails after ten seconds instead of hanging when no request arrives.
            Assert.Same(next, await Task.WhenAny(next, Task.Delay(TimeSpan.FromSeconds(10))));
            var context = next.Result;
            string request;
            // The request body is read before the response is written and closed.
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                request = reader.ReadToEnd();
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = (int)status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            return request;
        }
    }
}
