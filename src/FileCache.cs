using System;
using System.IO;
using System.Threading.Tasks;

namespace AOODownloader.UpdateUtils
{
    /// <summary>
    /// Downloaded files kept under their MD5 in one folder, and the manifests and the merged archive
    /// under their own names in a second folder.
    /// </summary>
    public static class FileCache
    {
        private const string CACHE_FOLDER = "cache";
        private const string NON_CACHE_FOLDER = "noncache";

        private static string _root;
        private static volatile bool _initted = false;

        public static bool Initted => _initted;

        /// <summary>
        /// Creates the folders, then on a background task deletes each cache file whose MD5 is not
        /// its name, what a download cut short leaves, and sets Initted.
        /// </summary>
        public static void Init(string root)
        {
            _initted = false;
            _root = root;
            Directory.CreateDirectory(Path.Combine(root, CACHE_FOLDER));
            Directory.CreateDirectory(Path.Combine(root, NON_CACHE_FOLDER));
            Task.Run(() =>
            {
                foreach (var path in Directory.GetFiles(Path.Combine(root, CACHE_FOLDER)))
                {
                    if (!string.Equals(Path.GetFileName(path), Manifest.FileMD5(path), StringComparison.OrdinalIgnoreCase))
                    {
                        UIProvider.Log($"[{nameof(FileCache)}.{nameof(Init)}] delete broken cache file {path}");
                        File.Delete(path);
                    }
                }
                _initted = true;
            });
        }

        public static string GetCacheFilePath(string hash)
        {
            return Path.Combine(_root, CACHE_FOLDER, hash);
        }

        public static bool IsFileCached(string hash)
        {
            return File.Exists(GetCacheFilePath(hash));
        }

        public static string GetNonCacheFilePath(string name)
        {
            return Path.Combine(_root, NON_CACHE_FOLDER, name);
        }

        public static void Cleanup()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }
    }
}
