/*
 * Installs one version of a game folder from a local CdnServer, then updates that install to a
 * second version and checks the result file by file. InstalledGame builds versions A and B under a
 * temp root, seeds the install folder and the registry, runs one update when it is constructed and
 * snapshots what that update left. xUnit shares that single instance across UpdateFlowTests.
 * Because the snapshot is taken in the constructor, the fresh-install test does not depend on
 * whether the update test has already changed the install folder. Dispose removes the cache, the
 * temp root and the registry values the setup wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AOODownloader.UpdateUtils;
using Microsoft.Win32;
using Xunit;

namespace AOODownloader.Tests
{
    /// <summary>
    /// Installs version A through the stand-in server, as the program does with a legacy GCLID and
    /// a saved install folder; the tests then read what the install left and update it to B.
    /// </summary>
    public sealed class InstalledGame : IDisposable
    {
        public const string LEGACY_GCLID = "legacy42";

        /// <summary>
        /// A new GUID in "N" form keeps each fixture in its own temp folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "aoo-test-" + Guid.NewGuid().ToString("N"));
        public string VersionA => Path.Combine(this.Root, "A");
        public string VersionB => Path.Combine(this.Root, "B");
        public string InstallFolder => Path.Combine(this.Root, "install");

        public readonly Dictionary<string, byte[]> InstalledFiles;
        public readonly string GclidAfterInstall;
        public readonly string SavedGclid;
        public readonly string SsoUrlUsed;
        public readonly string ServedSsoUrl;

        public InstalledGame()
        {
            // Seed 7 makes the 64 KiB content the same on every run.
            var big = new byte[64 * 1024];
            new Random(7).NextBytes(big);
            WriteVersion(this.VersionA, "game A", big, "config v1");
            // XOR with 0xFF flips two bytes, so B's big.bin has the same length as A's and differs
            // from it only at offsets 1000 and 40000.
            big[1000] ^= 0xFF;
            big[40000] ^= 0xFF;
            WriteVersion(this.VersionB, "game B", big, "config v1");
            // newdir is created in both versions, but only B has a file in it. ReadFiles lists
            // files only, so A's empty folder is never compared.
            File.WriteAllText(Path.Combine(this.VersionB, "newdir", "new.txt"), "a file only in B");

            // A longer file left in the folder from before is overwritten whole.
            Directory.CreateDirectory(Path.Combine(this.InstallFolder, "data", "sub"));
            File.WriteAllText(Path.Combine(this.InstallFolder, "data", "sub", "config.txt"), "config v0 and more");
            RegistryHelper.GenericWrite(Registry.CurrentUser, "GCLID_SHOTCODE", LEGACY_GCLID, "SOFTWARE", "AOO_GLOBAL");
            // With GCLID empty here, the fresh-install test expects the legacy value from
            // AOO_GLOBAL to be used and written back to GCLID.
            RegistryHelper.WriteValue("GCLID", string.Empty);
            RegistryHelper.WriteValue("DIRECTORY", this.InstallFolder);

            using (var server = new CdnServer(this.VersionA))
            {
                this.ServedSsoUrl = server.SsoUrl;
                // The first url answers nothing: the query goes on to the next.
                Environment.SetEnvironmentVariable(ChannelConstants.SSO_URLS_VARIABLE, $"http://127.0.0.1:{CdnServer.FreePort()}/sso;{server.SsoUrl}");
                RunUpdate();
            }
            this.InstalledFiles = ReadFiles(this.InstallFolder);
            // These values are read right after the install, before the update test can change
            // anything.
            this.GclidAfterInstall = UpdateManager.GCLID;
            this.SavedGclid = RegistryHelper.ReadValue("GCLID");
            this.SsoUrlUsed = UpdateManager.SSOUrl;
        }

        private void WriteVersion(string root, string exe, byte[] big, string config)
        {
            Directory.CreateDirectory(Path.Combine(root, "data", "sub"));
            Directory.CreateDirectory(Path.Combine(root, "newdir"));
            File.WriteAllText(Path.Combine(root, UpdateManager.ChannelConstants.ExeName), exe);
            File.WriteAllBytes(Path.Combine(root, "data", "big.bin"), big);
            File.WriteAllText(Path.Combine(root, "data", "sub", "config.txt"), config);
        }

        /// <summary>
        /// Starts the update as Program.Main does, with a finish that only signals.
        /// </summary>
        public static void RunUpdate()
        {
            var finished = new TaskCompletionSource<bool>();
            UpdateManager.StartUpdate(() => finished.SetResult(true));
            // Blocks for up to 60 seconds and fails with this message if the finish callback is
            // never called, rather than hanging.
            Assert.True(finished.Task.Wait(TimeSpan.FromSeconds(60)), "the update did not finish");
        }

        public static Dictionary<string, byte[]> ReadFiles(string root)
        {
            // Keys are paths relative to root with forward slashes and a leading slash, so
            // root\data\big.bin becomes "/data/big.bin". Trees under different roots can then be
            // compared by key.
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .ToDictionary(path => path.Substring(root.Length).Replace('\\', '/'), File.ReadAllBytes);
        }

        public void Dispose()
        {
            FileCache.Cleanup();
            Directory.Delete(this.Root, true);
            using (var global = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AOO_GLOBAL", true))
            {
                // Passing false lets the value be absent without throwing.
                global.DeleteValue("GCLID_SHOTCODE", false);
            }
            using (var settings = Registry.CurrentUser.OpenSubKey($@"{UpdateManager.ChannelConstants.CompanyName}\{UpdateManager.ChannelConstants.ProductName}", true))
            {
                settings.DeleteValue("GCLID", false);
                settings.DeleteValue("DIRECTORY", false);
            }
        }
    }

    public class UpdateFlowTests : IClassFixture<InstalledGame>
    {
        private readonly InstalledGame _game;

        public UpdateFlowTests(InstalledGame game)
        {
            this._game = game;
        }

        [Fact]
        public void FreshInstallPlacesTheServedFilesAndKeepsTheLegacyGclid()
        {
            AssertSameFiles(InstalledGame.ReadFiles(this._game.VersionA), this._game.InstalledFiles);
            // The first listed address answers nothing, so the URL used must be the second one,
            // the one this server serves.
            Assert.Equal(this._game.ServedSsoUrl, this._game.SsoUrlUsed);
            Assert.Equal(InstalledGame.LEGACY_GCLID, this._game.GclidAfterInstall);
            Assert.Equal(InstalledGame.LEGACY_GCLID, this._game.SavedGclid);
        }

        [Fact]
        public void UpdatePatchesAndDownloadsUntilTheInstallEqualsTheNewVersion()
        {
            // What a download cut short leaves: a cache file whose content is not its hash.
            var newFileHash = Manifest.FileMD5(Path.Combine(this._game.VersionB, "newdir", "new.txt"));
            // The cache entry is keyed by the MD5 of new.txt, so the update finds it. The final
            // comparison passes only if this content does not end up installed.
            File.WriteAllText(FileCache.GetCacheFilePath(newFileHash), "cut sh");

            // The server is given B first and A second.
            using (var server = new CdnServer(this._game.VersionB, this._game.VersionA))
            {
                Environment.SetEnvironmentVariable(ChannelConstants.SSO_URLS_VARIABLE, server.SsoUrl);
                InstalledGame.RunUpdate();
            }

            AssertSameFiles(InstalledGame.ReadFiles(this._game.VersionB), InstalledGame.ReadFiles(this._game.InstallFolder));
        }

        private static void AssertSameFiles(Dictionary<string, byte[]> expected, Dictionary<string, byte[]> actual)
        {
            // Comparing the sorted path lists first makes an extra or missing file fail before any
            // content check.
            Assert.Equal(expected.Keys.OrderBy(key => key), actual.Keys.OrderBy(key => key));
            foreach (var pair in expected)
            {
                Assert.True(pair.Value.SequenceEqual(actual[pair.Key]), $"{pair.Key} differs");
            }
        }
    }
}
