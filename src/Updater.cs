/*
 * Fetches three manifests from the CDN root and uses them to bring the install folder up to date.
 * For an existing install it compares the package manifest with one built from the local files,
 * downloads whole files or binary patches into the file cache, builds patched files in the cache
 * and then copies every changed or new file into place. For a fresh install it downloads the
 * archive chunks listed in the compress manifest, joins them into one zip and decompresses it with
 * several workers. Init must run first, after UpdateManager has set CDNUrl and LocalRoot.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace AOODownloader.UpdateUtils
{
    public static class Updater
    {
        /// <summary>
        /// Both roots are stored without trailing slashes, so paths are built by adding
        /// /relative/path.
        /// </summary>
        private static string _cdnRoot;
        private static string _localRoot;

        private static Manifest _compressManifest;
        private static Manifest _packageManifest;
        private static Manifest _patchManifest;

        /// <summary>
        /// Downloads the three manifests one after another into the non-cache files m_c, m_k and
        /// m_p and parses each from disk.
        /// </summary>
        public static async Task Init()
        {
            _cdnRoot = UpdateManager.CDNUrl.TrimEnd('/');
            _localRoot = UpdateManager.LocalRoot.TrimEnd('/');

            var url = $"{_cdnRoot}/compress/manifest";
            var path = FileCache.GetNonCacheFilePath("m_c");
            await DownloadFile(url, path);
            _compressManifest = Manifest.FromString(File.ReadAllText(path));

            url = $"{_cdnRoot}/package/manifest";
            path = FileCache.GetNonCacheFilePath("m_k");
            await DownloadFile(url, path);
            _packageManifest = Manifest.FromString(File.ReadAllText(path));

            url = $"{_cdnRoot}/patch/manifest";
            path = FileCache.GetNonCacheFilePath("m_p");
            await DownloadFile(url, path);
            _patchManifest = Manifest.FromString(File.ReadAllText(path));
        }

        /// <summary>
        /// Polls IsCompleted every 120 ms, then awaits RunningTask so a failed download rethrows
        /// here and stops the update flow.
        /// </summary>
        private static async Task DownloadFile(string url, string path)
        {
            UIProvider.Log($"[{nameof(Updater)}.{nameof(Init)}] download {url} -> {path}");
            var downloader = new FileDownloader(true);
            UIProvider.ProcessProvider = downloader;
            downloader.StartDownload(url, path);
            while (!downloader.IsCompleted)
            {
                await Task.Delay(120);
            }
            await downloader.RunningTask;
            downloader.Dispose();
        }

        public static async Task UpdateExisting()
        {
            Manifest localManifest;
            Manifest.Create(_localRoot, out localManifest);
            // Only New and Changed are acted on; nothing here removes files missing from the
            // package manifest.
            var diff = Manifest.CompareManifest(_packageManifest, localManifest);
            UIProvider.Log($"[{nameof(Updater)}.{nameof(UpdateExisting)}] manifestDiff:\nnew files:\n{string.Join("\n", diff.New)}changed files:\n{string.Join("\n", diff.Changed)}");

            var patchFiles = new List<string>();
            var patchNames = new List<string>();
            var newFiles = new List<string>();
            Traversals.Traversal(diff.Changed, (file) =>
            {
                // A patch is keyed by old and new hash, e.g. local h1 and package h2 look up h1_h2
                // in the patch manifest. The file is downloaded whole instead when its new version
                // is already cached or no such patch exists; patchFiles and patchNames stay
                // index-aligned.
                var patchName = localManifest[file] + "_" + _packageManifest[file];
                if (FileCache.IsFileCached(_packageManifest[file]) ||
                    !_patchManifest.HashDict.ContainsKey(patchName))
                {
                    newFiles.Add(file);
                }
                else
                {
                    patchFiles.Add(file);
                    patchNames.Add(patchName);
                }
            });
            newFiles.AddRange(diff.New);

            if (0 < newFiles.Count)
            {
                // The second delegate gives each file's package hash; the placing step later reads
                // the cached copy at GetCacheFilePath of that same hash.
                var newfileDownloader = new FileDownloaderMT(newFiles, (file) =>
                {
                    return $"{_cdnRoot}/package/{file}";
                }, (file) =>
                {
                    return _packageManifest[file];
                });
                UIProvider.ProcessProvider = newfileDownloader;
                await newfileDownloader.Download();
                UIProvider.Log($"[{nameof(Updater)}.{nameof(UpdateExisting)}] new file download finish");

                // Creates parent folders for files that may not exist locally yet; patched files
                // are changed files, so their folders already exist.
                Traversals.Traversal(newFiles, (file) =>
                {
                    var folderPath = Path.GetDirectoryName(_localRoot + "/" + file);
                    if (!Directory.Exists(folderPath))
                        Directory.CreateDirectory(folderPath);
                });
            }

            if (0 < patchNames.Count)
            {
                var patchDownloader = new FileDownloaderMT(patchNames, (file) =>
                {
                    return $"{_cdnRoot}/patch/{file}";
                }, (file) =>
                {
                    return _patchManifest[file];
                });
                UIProvider.ProcessProvider = patchDownloader;
                await patchDownloader.Download();
                UIProvider.Log($"[{nameof(Updater)}.{nameof(UpdateExisting)}] patch file download finish");
            }

            // Runs in parallel over patchFiles, hence the lock on newFiles. Each patch reads the
            // current install file and writes the result into the cache under the new package
            // hash, not into the install folder, so the original stays intact until placing; each
            // patched file is then queued in newFiles.
            if (0 < patchNames.Count)
                MultiTaskRunner.Run("Patching files", (index) =>
                {
                    var file = patchFiles[index];

                    var origin = _localRoot + "/" + file;
                    var target = FileCache.GetCacheFilePath(_packageManifest[file]);
                    var filePatch = FileCache.GetCacheFilePath(_patchManifest[patchNames[index]]);
                    using (var originStream = File.Open(origin, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var targetStream = File.Create(target))
                    {
                        BsDiff.BinaryPatch.Apply(originStream, () => File.Open(filePatch, FileMode.Open, FileAccess.Read, FileShare.Read), targetStream);
                        targetStream.Flush();
                        targetStream.Close();
                        originStream.Close();
                        lock (newFiles)
                            newFiles.Add(file);
                    }
                }, patchFiles.Count);

            // Must follow patching, because newFiles.Count is read here and now includes the
            // patched files. Each cached file replaces the install copy; File.Create truncates any
            // existing file first.
            if (0 < newFiles.Count)
                MultiTaskRunner.Run("Placing new files", (index) =>
                {
                    var file = newFiles[index];

                    var origin = FileCache.GetCacheFilePath(_packageManifest[file]);
                    var target = _localRoot + "/" + file;
                    using (var originStream = File.Open(origin, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var targetStream = File.Create(target))
                    {
                        originStream.CopyTo(targetStream);
                        targetStream.Flush();
                        targetStream.Close();
                        originStream.Close();
                    }
                }, newFiles.Count);
        }

        public static async Task DownloadNew()
        {
            // Chunk files are concatenated in sorted key order, so their names must sort into the
            // archive's byte order.
            var files = Utils.SortedKeyList(_compressManifest.HashDict);
            UIProvider.Log($"[{nameof(Updater)}.{nameof(DownloadNew)}] files in manifest: {string.Join(",", files)}");
            var downloader = new FileDownloaderMT(files, (file) =>
            {
                return $"{_cdnRoot}/compress/{file}";
            }, (file) =>
            {
                return _compressManifest[file];
            });
            UIProvider.ProcessProvider = downloader;
            await downloader.Download();
            UIProvider.Log($"[{nameof(Updater)}.{nameof(DownloadNew)}] all file download finish");

            var zipPath = FileCache.GetNonCacheFilePath("GAME");
            UIProvider.Log($"[{nameof(Updater)}.{nameof(DownloadNew)}] merging into {zipPath}");
            // File.OpenWrite does not truncate, so a longer leftover GAME file would keep trailing
            // bytes after the new chunks; deleting it first prevents that.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
            using (var fs = File.OpenWrite(zipPath))
            {
                // 合并分片
                for (int index = 0; index < files.Count; ++index)
                {
                    var file = files[index];
                    var filePath = FileCache.GetCacheFilePath(_compressManifest[file]);
                    using (var fp = File.OpenRead(filePath))
                    {
                        await fp.CopyToAsync(fs);
                        fp.Close();
                    }
                }
                fs.Flush();
                fs.Close();
            }

            // 解压缩
            var decompressor = new ZipDecompressorMT(zipPath, _localRoot);
            // Init reads the entry count, ReadSize sums the file sizes that UnzipFile needs, and
            // both heavy steps run on the thread pool while the decompressor reports progress.
            decompressor.Init();
            UIProvider.ProcessProvider = decompressor;
            await Task.Run(decompressor.ReadSize);
            UIProvider.Log($"[{nameof(Updater)}.{nameof(DownloadNew)}] " +
                $"WorkerCount={decompressor.WorkerCount} " +
                $"TotalEntryCount={decompressor.TotalEntryCount} " +
                $"FileEntryCount={decompressor.FileEntryCount} " +
                $"TotalSize={decompressor.TotalSize}");
            await Task.Run(decompressor.UnzipFile);

            UIProvider.Log($"[{nameof(Updater)}.{nameof(DownloadNew)}] All finish");
        }
    }
}
