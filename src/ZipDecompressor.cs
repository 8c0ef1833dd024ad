/*
 * Streams a zip archive with SharpZipLib and reports progress through IProcessProvider. Init
 * counts entries with ZipFile, ReadSize walks the stream once to count file entries and sum their
 * sizes, and UnzipFile walks it again to write entries under FolderPath; UnzipFile does nothing
 * unless TotalSize is positive, so ReadSize or InternalInit must come first. With GroupCount above
 * 1 an instance handles only every GroupCount-th entry starting at GroupIndex, letting several
 * instances share one archive, each reading it from the start with its own stream.
 */
using System;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;

namespace AOODownloader.UpdateUtils
{
    public class ZipDecompressor : IProcessProvider
    {
        /// <summary>
        /// Progress fraction read by the UI; ReadSize and UnzipFile set it to 0 at start and 1 at
        /// the end, also on failure.
        /// </summary>
        public float Process { get; private set; }
        public string LeftTip { get; private set; } = string.Empty;
        public string RightTip { get; private set; } = string.Empty;

        public readonly string ZipPath;
        public readonly string FolderPath;
        /// <summary>
        /// GroupCount 0 or 1 means every entry is handled; GroupIndex picks this instance's share
        /// otherwise.
        /// </summary>
        public readonly int GroupCount;
        public readonly int GroupIndex;

        public long TotalEntryCount { get; private set; }
        public long FileEntryCount { get; private set; }
        public long TotalSize { get; private set; }

        public ZipDecompressor(string zipPath, string folderPath, int groupCount, int groupIndex)
        {
            ZipPath = zipPath;
            FolderPath = folderPath;
            GroupCount = groupCount;
            GroupIndex = groupIndex;
        }

        public ZipDecompressor(string zipPath, string folderPath) : this(zipPath, folderPath, 0, 0)
        {
        }

        /// <summary>
        /// Leaves TotalEntryCount at 0 when the file is missing, which makes ReadSize skip the
        /// archive.
        /// </summary>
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

                    // Progress is entries seen over the count from Init, e.g. 250 of 500 entries
                    // gives 0.5.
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
                                // Only file entries add to TotalSize, and UnzipFile later divides
                                // bytes written by this sum.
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
                    UIProvider.Log($"[{nameof(ZipDecompressor)}.{nameof(ReadSize)}] zip file {ZipPath} not exist");
                }
            }
            finally
            {
                // Runs whether or not reading throws, so progress always ends at 1.
                Process = 1;
                LeftTip = "Analyze finish";
                RightTip = string.Empty;
            }
        }

        /// <summary>
        /// Resolves both paths and appends one separator before a case-insensitive prefix check, so
        /// FolderPath C:/game accepts C:/game/a but rejects C:/gamex and entries whose .. segments
        /// climb out of the folder. An empty FolderPath is treated as the root /, and a path
        /// GetFullPath cannot resolve counts as outside.
        /// </summary>
        private bool IsInsideFolder(string path)
        {
            try
            {
                var root = Path.GetFullPath(string.IsNullOrEmpty(FolderPath) ? "/" : FolderPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(path)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Lets ZipDecompressorMT hand each worker the totals it already read, so workers skip
        /// their own Init and ReadSize passes.
        /// </summary>
        internal void InternalInit(long totalEntryCount, long fileEntryCount, long totalSize)
        {
            TotalEntryCount = totalEntryCount;
            FileEntryCount = fileEntryCount;
            TotalSize = totalSize;
        }

        public void UnzipFile()
        {
            try
            {
                Process = 0;
                LeftTip = "Decompressing archive";
                RightTip = string.Empty;
                if (0 < TotalSize && File.Exists(ZipPath))
                {
                    long fileCount = 0;
                    long writtenSize = 0;

                    // Progress counts bytes written against TotalSize, e.g. 250,000 of 1,000,000
                    // bytes gives 0.25; in a worker the total covers the whole archive, so the
                    // value reflects only its share.
                    var widthReciprocal = 1f / TotalSize;
                    using (var fs = File.Open(ZipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var decompressor = new ZipInputStream(fs))
                    {
                        ZipEntry entry;
                        var index = 0;
                        while (null != (entry = decompressor.GetNextEntry()))
                        {
                            // Round-robin over all entries, directories included: with GroupCount
                            // 4, GroupIndex 1 handles entries 1, 5, 9 and so on; skipped entries
                            // are still read past by GetNextEntry.
                            if (1 < GroupCount)
                            {
                                if (GroupIndex != index % GroupCount)
                                {
                                    ++index;
                                    continue;
                                }
                                else
                                {
                                    ++index;
                                }
                            }

                            string folderPath;
                            string filePath;
                            if (entry.IsDirectory)
                            {
                                folderPath = $"{FolderPath}/{entry.Name}";
                                filePath = null;
                            }
                            else if (entry.IsFile)
                            {
                                filePath = $"{FolderPath}/{entry.Name}";
                                folderPath = Path.GetDirectoryName(filePath);
                            }
                            else
                            {
                                continue;
                            }

                            // A file is checked by its own path and a directory by its folder
                            // path; entries that fail are logged and not written.
                            if (!IsInsideFolder(filePath ?? folderPath))
                            {
                                UIProvider.Log($"[UnzipFile] skip entry {entry.Name} outside {FolderPath}");
                                continue;
                            }

                            if (!Directory.Exists(folderPath))
                                Directory.CreateDirectory(folderPath);

                            if (!string.IsNullOrEmpty(filePath))
                            {
                                // File.Create overwrites an existing file; Read returns only the
                                // current entry's data and gives 0 when that entry is exhausted.
                                using (var file = File.Create(filePath))
                                {
                                    var bytes = new byte[4096];
                                    int bytesRead;
                                    while (0 < (bytesRead = decompressor.Read(bytes, 0, bytes.Length)))
                                    {
                                        // 写入文件
                                        file.Write(bytes, 0, bytesRead);

                                        // 计数
                                        writtenSize += bytesRead;

                                        // 刷新进度
                                        Process = writtenSize * widthReciprocal;
                                    }
                                    file.Flush();
                                    file.Close();

                                    // 统计并显示文件个数
                                    ++fileCount;
                                    // Shown against TotalEntryCount, which also counts directory
                                    // entries.
                                    RightTip = $"{fileCount}/{TotalEntryCount}";
                                }
                            }
                        }
                        decompressor.Close();
                    }
                }
                else
                {
                    UIProvider.Log($"[UnzipFile] zip file {ZipPath} not exist");
                }
                // Also reached when the archive is missing or TotalSize is 0, so progress still
                // ends at 1.
                Process = 1;
                LeftTip = "Decompressing finish";
                RightTip = string.Empty;
            }
            catch
            {
                // Marks this instance done before rethrowing, so a polling parent such as
                // ZipDecompressorMT stops waiting on it.
                Process = 1;
                throw;
            }
        }
    }
}
