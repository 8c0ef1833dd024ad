/*
 * Decompresses one zip archive with several ZipDecompressor workers that split the entries
 * round-robin, and reports their combined progress. Callers run Init, then ReadSize, then
 * UnzipFile; ReadSize is a single-stream pass like ZipDecompressor's, and its totals are handed to
 * every worker so none repeats it.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using ICSharpCode.SharpZipLib.Zip;

namespace AOODownloader.UpdateUtils
{
    public class ZipDecompressorMT : IProcessProvider
    {
        public float Process { get; private set; }
        public string LeftTip { get; private set; } = string.Empty;
        public string RightTip { get; private set; } = string.Empty;

        public readonly string ZipPath;
        public readonly string FolderPath;
        public readonly int WorkerCount;

        public long TotalEntryCount { get; private set; }
        public long FileEntryCount { get; private set; }
        public long TotalSize { get; private set; }

        public ZipDecompressorMT(string zipPath, string folderPath, int workerCount = -1)
        {
            ZipPath = zipPath;
            FolderPath = folderPath;
            // Math.Max means a request below MultiTaskRunner.DEFAULT_COUNT, including the default
            // -1, uses DEFAULT_COUNT.
            WorkerCount = Math.Max(workerCount, MultiTaskRunner.DEFAULT_COUNT);
        }

        public void Init()
        {
            if (File.Exists(ZipPath))
            {
                using (var zip = new ZipFile(ZipPath))
                {
                    TotalEntryCount = zip.Count;
                    zip.Close();
                }
            }
        }

        public void ReadSize()
        {
            try
            {
                Process = 0;
                LeftTip = "Analyzing archive";
                RightTip = string.Empty;
                if (0 < TotalEntryCount && File.Exists(ZipPath))
                {
                    long fileCount = 0;
                    long totalSize = 0;
                    long entryIndex = 0;

                    long tickForUpdate = 0;

                    // Progress here is entries seen over the count from Init, not bytes.
                    var fileWidthReciprocal = 1f / TotalEntryCount;
                    using (var fs = File.OpenRead(ZipPath))
                    using (var decompressor = new ZipInputStream(fs))
                    {
                        ZipEntry entry;
                        while (null != (entry = decompressor.GetNextEntry()))
                        {
                            if (entry.IsFile)
                            {
                                ++fileCount;
                                totalSize += entry.Size;
                            }
                            ++entryIndex;
                            long currentTick = DateTime.UtcNow.Ticks;
                            if (currentTick > tickForUpdate)
                            {
                                tickForUpdate = currentTick + 1200000;   // 每0.12s更新一次
                                Process = entryIndex * fileWidthReciprocal;
                                RightTip = $"{entryIndex}/{TotalEntryCount}";
                            }
                        }
                        FileEntryCount = fileCount;
                        TotalSize = totalSize;
                        decompressor.Close();
                    }
                }
                else
                {
                    UIProvider.Log($"[{nameof(ZipDecompressorMT)}.{nameof(ReadSize)}] zip file {ZipPath} not exist");
                }
            }
            finally
            {
                // Ends at 1 even when reading throws.
                Process = 1;
                LeftTip = "Analyze finish";
                RightTip = string.Empty;
            }
        }

        public void UnzipFile()
        {
            Process = 0;
            LeftTip = "Decompressing";
            RightTip = string.Empty;

            // Worker i gets GroupCount WorkerCount and GroupIndex i, so with 4 workers worker 2
            // writes entries 2, 6, 10 and so on; each runs on its own thread-pool task with its
            // own stream.
            var runners = new ZipDecompressor[WorkerCount];
            var tasks = new Task[WorkerCount];
            Traversals.Traversal(runners, (index, _) =>
            {
                runners[index] = new ZipDecompressor(ZipPath, FolderPath, WorkerCount, index);
                runners[index].InternalInit(TotalEntryCount, FileEntryCount, TotalSize);
                tasks[index] = Task.Run(runners[index].UnzipFile);
            });

            bool wait = true;
            float process = 0;
            // Polls continuously until every worker reports Process of at least 1, which each sets
            // on success and on failure. Each worker's Process is its own bytes over the whole
            // archive's TotalSize, so the sum tracks overall progress while they run.
            while (wait)
            {
                wait = false;
                process = 0;
                Traversals.Traversal(runners, (worker) =>
                {
                    wait |= 1 > worker.Process;
                    process += worker.Process;
                });
                Process = process;
            }
            // Rethrows any worker's exception as an AggregateException once all tasks end; Process
            // is then set to 1, since the sum over finished workers exceeds it.
            Task.WaitAll(tasks);
            Process = 1;
            LeftTip = "Decompressing finish";
        }
    }
}
