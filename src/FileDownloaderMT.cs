/*
 * Downloads files that are missing from the local cache, several at a time, and reports progress.
 * The constructor queues only files whose hash has no cache entry. Download then keeps a small
 * pool of FileDownloader slots busy until every queued file has finished. It polls the slots every
 * 120 ms to collect finished ones, refill idle ones and recompute Process and the summed speed
 * shown in RightTip.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AOODownloader.UpdateUtils
{
    public class FileDownloaderMT : IProcessProvider
    {
        public float Process { get; private set; } = 0.0f;
        public string LeftTip { get; private set; } = string.Empty;
        public string RightTip { get; private set; } = string.Empty;

        /// <summary>
        /// Holds the uncached files in input order. Download drains this queue, so a second
        /// Download call finds it empty and reports finish at once.
        /// </summary>
        private readonly Queue<string> _files;
        private readonly Func<string, string> _urlGetter;
        private readonly Func<string, string> _hashGetter;

        public FileDownloaderMT(IList<string> files, Func<string, string> urlGetter, Func<string, string> hashGetter)
        {
            this._files = new Queue<string>();
            this._urlGetter = urlGetter;
            this._hashGetter = hashGetter;

            // A file is queued only when the cache has no entry for its hash, so already cached
            // files never count toward progress.
            Traversals.Traversal(files, (file) =>
            {
                if (FileCache.IsFileCached(hashGetter(file)))
                {
                    return;
                }

                UIProvider.Log($"[{nameof(FileDownloaderMT)}] file {file} needDownload");
                this._files.Enqueue(file);
            });
        }

        public async Task Download()
        {
            this.Process = 0.0f;
            this.LeftTip = "Download start";
            this.RightTip = string.Empty;

            if (0 < this._files.Count)
            {
                const int CONCURRENT_LIMIT = 6;
                // The slot count is the smallest of the queued file count, 6 and
                // MultiTaskRunner.DEFAULT_COUNT. For example, 3 files give at most 3 slots, so no
                // slot starts out idle.
                int concurrentCount = Math.Min(this._files.Count, Math.Min(CONCURRENT_LIMIT, MultiTaskRunner.DEFAULT_COUNT));
                var downloaders = new FileDownloader[concurrentCount];
                Traversals.Traversal(downloaders, (int index, FileDownloader _) => { downloaders[index] = new FileDownloader(); });

                this.LeftTip = "Downloading files";
                // Holds the URLs in flight, compared without regard to case.
                var runningUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int finishCount = 0;

                int totalCount = this._files.Count;
                // Each file weighs factor of the whole; with 4 files it is 0.25.
                float factor = 1.0f / totalCount;
                while (finishCount < totalCount)
                {
                    // Each pass first collects finished slots and then gives an idle slot the next
                    // queued file. A slot freed in this pass can start again at once if it no
                    // longer reports Running.
                    Traversals.Traversal(downloaders, (downloader) =>
                    {
                        if (downloader.IsCompleted)
                        {
                            // A failed download fails the whole download with its error.
                            downloader.RunningTask.GetAwaiter().GetResult();
                            UIProvider.Log($"[{nameof(FileDownloaderMT)}] download finish {downloader.Url}");
                            runningUrls.Remove(downloader.Url);
                            downloader.Dispose();
                            ++finishCount;
                        }
                        if (!downloader.Running && 0 < this._files.Count)
                        {
                            var name = this._files.Dequeue();
                            var url = this._urlGetter(name);
                            // The file lands at the cache path of its hash, the same key the
                            // constructor checked.
                            var localPath = FileCache.GetCacheFilePath(_hashGetter(name));
                            UIProvider.Log($"[{nameof(FileDownloaderMT)}] downloading\nfile:{name}\nfrom:{url}\nto:{localPath}");
                            runningUrls.Add(url);
                            downloader.StartDownload(url, localPath);
                        }
                    });

                    await Task.Delay(120);

                    // Progress counts finished files fully and running ones by their own fraction.
                    // For example, 4 files with 1 done and two running at 0.5 give 0.25 + 0.125 +
                    // 0.125 = 0.5.
                    float rate = finishCount * factor;
                    double speed = 0.0;
                    Traversals.Traversal(downloaders, (downloader) =>
                    {
                        if (downloader.Running)
                        {
                            rate += downloader.Process * factor;
                            speed += downloader.AverageSpeed;
                        }
                    });
                    this.Process = rate;
                    this.RightTip = Utils.ByteLengthDesc(speed) + "/s";
                }

                Traversals.Traversal(downloaders, (downloader) =>
                {
                    downloader.Dispose();
                });
                downloaders = null;
            }
            this.Process = 1.0f;
            this.LeftTip = "Download finish";
            this.RightTip = string.Empty;
        }
    }
}
