using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace AOODownloader.UpdateUtils
{
    /// <summary>
    /// The files of one version: relative path, with '/', to lowercase hex MD5.
    /// </summary>
    public class Manifest
    {
        public class Difference
        {
            /// <summary>
            /// Files only in the newer version.
            /// </summary>
            public List<string> New { get; } = new List<string>();
            /// <summary>
            /// Files in both versions whose content differs.
            /// </summary>
            public List<string> Changed { get; } = new List<string>();
        }

        public Dictionary<string, string> HashDict { get; private set; }

        public string this[string file] => this.HashDict[file];

        private Manifest(Dictionary<string, string> hashDict)
        {
            this.HashDict = hashDict;
        }

        /// <summary>
        /// Reads the CDN's manifest, a JSON object of path to MD5.
        /// </summary>
        public static Manifest FromString(string json)
        {
            return new Manifest(Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(json));
        }

        /// <summary>
        /// Hashes every file under root.
        /// </summary>
        public static void Create(string root, out Manifest manifest)
        {
            var fullRoot = Utils.FormattedPath(Path.GetFullPath(root)).TrimEnd('/') + "/";
            var hashDict = new Dictionary<string, string>();
            foreach (var path in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                var file = Utils.FormattedPath(Path.GetFullPath(path)).Substring(fullRoot.Length);
                hashDict[file] = FileMD5(path);
            }
            manifest = new Manifest(hashDict);
        }

        public static Difference CompareManifest(Manifest newer, Manifest local)
        {
            var difference = new Difference();
            foreach (var pair in newer.HashDict)
            {
                string localHash;
                if (!local.HashDict.TryGetValue(pair.Key, out localHash))
                {
                    difference.New.Add(pair.Key);
                }
                else if (!string.Equals(pair.Value, localHash, StringComparison.OrdinalIgnoreCase))
                {
                    difference.Changed.Add(pair.Key);
                }
            }
            return difference;
        }

        /// <summary>
        /// The file's MD5 as lowercase hex.
        /// </summary>
        public static string FileMD5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
