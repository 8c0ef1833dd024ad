/*
 * Collects analytics events and posts them as JSON to one URL in the background. The Post methods
 * turn their input into a string dictionary. EnqueueMessage wraps that dictionary with the short
 * code and current user id and queues the serialized record under a lock. Init stores the URL and
 * starts Service, which waits for queued records and sends each through SendData with up to two
 * attempts. Failed records are kept and resent with the next batch.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AOODownloader.UpdateUtils
{
    class Tracker
    {
        [Serializable]
        internal class PCJsonData
        {
            /// <summary>
            /// These field names become the JSON keys of each posted record.
            /// </summary>
            public string shotCode;
            public string userId;
            public string eventName;
            public string eventParams;
        }

        private static string _url = null;
        private static string _shortCode = "";
        private static string _userId = "";

        /// <summary>
        /// Holds the time of the previous PostDataTime call in ticks. It starts at 0, so the first
        /// call measures from DateTime.MinValue.
        /// </summary>
        private static long _ticks = 0;
        private static Queue<string> _messageQueue = new Queue<string>();
        private static List<string> _failData = new List<string>();

        public static void Init(string url, string shortCode)
        {
            UIProvider.Log("RuntimeData.PCTrackerUrl=" + url);
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // With an empty URL, Init returns before starting Service, so events queued later are
            // never sent.
            _url = url;
            _shortCode = shortCode;
            Task.Run(Service);
        }

        private static async void Service()
        {
            while (true)
            {
                // Polls every 500 ms; records that failed earlier are retried only once a new
                // record arrives.
                while (_messageQueue.Count < 1)
                {
                    await Task.Delay(500);
                }

                List<string> failData;
                lock (_messageQueue)
                {
                    failData = new List<string>(_messageQueue);
                    _messageQueue.Clear();
                }
                failData.AddRange(_failData);
                _failData.Clear();
                for (int i = 0; i < failData.Count; i++)
                {
                    await SendData(failData[i], 2);
                    // Records go out one at a time, each awaited and followed by a 200 ms gap
                    // before the next.
                    await Task.Delay(200);
                }
                failData.Clear();
                failData = null;

            }
        }

        private static async Task SendData(string data, int count)
        {
            UIProvider.Log("[Tracker] SendData " + data);
            if (string.IsNullOrEmpty(data) || count < 1)
            {
                return;
            }
            
            // Each attempt uses a new HttpHelper; with count 2 a record gets two POSTs before it
            // is kept in _failData.
            int tryCount = 0;
            while (tryCount < count)
            {
                HttpHelper httpHelper = new HttpHelper(_url);
                await httpHelper.Post(data);

                if (HttpHelperStatus.Succeed == httpHelper.Status)
                {
                    UIProvider.Log("[Tracker] SendData " + data + " success");
                    return;
                }

                UIProvider.Log("[Tracker] SendData " + data + " fail");
                tryCount++;
            }

            //上报失败处理
            _failData.Add(data);
        }

        public static void SetUserID(string id)
        {
            _userId = id;
        }

        public static void PostDataTime(string eventName, string extData)
        {
            long ticks = DateTime.UtcNow.Ticks;
            // Ticks are 100 ns, so multiplying by 1e-7 gives seconds: a gap of 25,000,000 ticks is
            // written as time,2.50.
            string message = string.Format("time,{0:F2}", (ticks - _ticks) * 0.0000001f);
            _ticks = ticks;
            if (!string.IsNullOrEmpty(extData))
            {
                message += "," + extData;
            }

            PostPairs(eventName, message);
        }

        public static void PostData(string name, string value)
        {
            UIProvider.Log("Tracker " + name + " : " + value);
            if (string.IsNullOrEmpty(value))
            {
                EnqueueMessage(name, new Dictionary<string, string>());
            }
            else
            {
                EnqueueMessage(name, new Dictionary<string, string> { { "v", value } });
            }
        }

        public static void PostPairs(string name, string messages)
        {
            UIProvider.Log("Tracker " + name + " : " + messages);
            Dictionary<string, string> data = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(messages))
            {
                // Items alternate key and value: "time,2.50,stage,3" gives {time: 2.50, stage: 3}.
                // A trailing odd item is dropped, and for a repeated key the first value wins.
                string[] items = messages.Split(new char[] { ',' });
                int length = items.Length / 2;
                for (int i = 0; i < length; ++i)
                {
                    if (data.ContainsKey(items[i * 2]))
                        continue;
                    data.Add(items[i * 2], items[i * 2 + 1]);
                }
            }
            EnqueueMessage(name, data);
        }

        public static void PostDictionary(string name, Dictionary<string, string> messages)
        {
            // The log string is built only when logging is available, which avoids the
            // concatenation otherwise.
            if (UIProvider.LogAvailable)
            {
                string logMsg = "{ ";
                foreach (var pair in messages)
                {
                    logMsg += string.Format("[{0}]={1}, ", pair.Key, pair.Value);
                }
                logMsg += "}";
                UIProvider.Log("Tracker " + name + " : " + logMsg);
            }
            EnqueueMessage(name, messages);
        }

        public static void PostRecharge(string eventName, string key, string value)
        {
            UIProvider.Log("Tracker " + key + " : " + value);

            Dictionary<string, string> messages = new Dictionary<string, string>();
            // An empty key or value sends the event with no parameters.
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
            {
                messages.Add(key, value);
            }

            EnqueueMessage(eventName, messages);
        }

        private static void EnqueueMessage(string name, Dictionary<string, string> messages)
        {
            // The parameters are serialized to a JSON string that is then stored inside the
            // record, so they appear as an escaped string rather than a nested object. A null or
            // empty dictionary gives an empty string.
            string eventParams = (null != messages && 0 < messages.Count) ? Newtonsoft.Json.JsonConvert.SerializeObject(messages) : string.Empty;
            // The user id is read at enqueue time, so SetUserID affects only events queued after
            // it.
            PCJsonData data = new PCJsonData
            {
                shotCode = _shortCode,
                userId = _userId,
                eventName = name,
                eventParams = eventParams
            };

            string jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            lock (_messageQueue)
            {
                _messageQueue.Enqueue(jsonData);
            }
        }
    }
}
