/*
 * Runs one update: it copies legacy registry values into LocalData, then on a thread-pool task
 * resolves the player code and install folder, finds a working SSO server to learn the CDN root,
 * and lets Updater patch an existing install or download a fresh one. The static properties are
 * filled in that order and Updater reads them, so the steps cannot be reordered. Any exception in
 * the flow shows an error box and exits with code 1.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace AOODownloader.UpdateUtils
{
    public static class UpdateManager
    {
        public static readonly ChannelConstants ChannelConstants = ChannelConstants.Release;
        public static readonly LocalData LocalData = LocalData.Release;
        public static string GCLID { get; private set; }
        public static string LocalRoot { get; private set; }
        public static string ExePath { get; private set; }
        public static string SSOUrl { get; private set; }
        public static string CDNUrl { get; private set; }

        /// <summary>
        /// Run after a successful update instead of Cleanup; when null, Cleanup launches the game
        /// and ends the process.
        /// </summary>
        private static Action _onFinish;

        /// <summary>
        /// Returns once the flow is queued; failures surface only through the OnlyOnFaulted
        /// continuation below.
        /// </summary>
        public static void StartUpdate(Action onFinish)
        {
            _onFinish = onFinish;

            // Set when migration wrote a value, so LocalData is saved only if it changed.
            bool needSave = false;
            // 兼容旧版
            if (string.IsNullOrEmpty(LocalData.Read("GCLID")))
            {
                var code = RegistryHelper.ReadGlobalValue("GCLID_SHOTCODE");
                if (!string.IsNullOrEmpty(code))
                {
                    LocalData.Write("GCLID", code);
                    needSave = true;
                }
            }
            if (string.IsNullOrEmpty(LocalData.Read("DIRECTORY")))
            {
                var drive = RegistryHelper.ReadGlobalValue("SELECTED_DRIVE");
                if (!string.IsNullOrEmpty(drive))
                {
                    // The stored drive is concatenated as is, so D:/ would give D:/Program
                    // Files/AOO/<FolderName>; the folder is adopted only if it already exists.
                    var folderPath = $"{drive}Program Files/AOO/{UpdateManager.ChannelConstants.FolderName}";
                    if (Directory.Exists(folderPath))
                    {
                        LocalData.Write("DIRECTORY", folderPath);
                        needSave = true;
                    }
                }
            }
            if (needSave)
                LocalData.Save();

            Task.Run(UpdateFlow).ContinueWith((flow) =>
            {
                UIProvider.Log($"[{nameof(UpdateManager)}.{nameof(UpdateFlow)}] failed: {flow.Exception.GetBaseException()}");
                ShowError($"Updating failed: {flow.Exception.GetBaseException().Message}", System.Windows.Forms.MessageBoxButtons.OK);
                Environment.Exit(1);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private static async Task UpdateFlow()
        {
            LoadLocalData();
            UIProvider.Log($"[{nameof(UpdateManager)}.{nameof(LoadLocalData)}] GCLID={GCLID} LocalRoot={LocalRoot}");
            await CommunicateWithSSO();
            UIProvider.Log($"[{nameof(UpdateManager)}.{nameof(CommunicateWithSSO)}] SSOUrl={SSOUrl} CDNUrl={CDNUrl}");
            // Updater.Init needs CDNUrl and LocalRoot from the two calls above; after it, an
            // existing game exe selects the incremental path, otherwise a full download.
            await Updater.Init();
            if (File.Exists(ExePath))
            {
                await Updater.UpdateExisting();
            }
            else
            {
                await Updater.DownloadNew();
            }

            if (_onFinish == null)
                Cleanup();
            else
                _onFinish.Invoke();
        }

        private static void LoadLocalData()
        {
            string value;
            // A missing or empty code falls back to capture group 1 of Constants.GCLID applied to
            // the launcher's file name without extension, which is then written to LocalData.
            if (!LocalData.TryGetValue("GCLID", out value) || string.IsNullOrEmpty(value))
            {
                value = Path.GetFileNameWithoutExtension(System.Windows.Forms.Application.ExecutablePath);
                var match = Constants.GCLID.Match(value);
                if (match != null && match.Groups != null && 1 < match.Groups.Count)
                {
                    value = match.Groups[1].Value;
                    LocalData.Write("GCLID", value);
                }
                else
                {
                    value = string.Empty;
                }
            }
            GCLID = value;

            // A stored folder that no longer exists is replaced too; LoadLocalData writes but does
            // not save.
            if (!LocalData.TryGetValue("DIRECTORY", out value) ||
                string.IsNullOrEmpty(value) || !Directory.Exists(value))
            {
                var drives = DriveInfo.GetDrives();
                long freeSpace = 0;
                string letter = string.Empty;
                foreach (var drive in drives)
                {
                    // Picks the fixed drive with the most free space; on a tie the first one wins.
                    if (DriveType.Fixed == drive.DriveType && freeSpace < drive.AvailableFreeSpace)
                    {
                        freeSpace = drive.AvailableFreeSpace;
                        letter = drive.Name;
                    }
                }
                // Keeps text up to the colon, so drive name D:\ gives D: and
                // D:/<FolderPathUnderDrive>; with no fixed drive, IndexOf gives -1, Substring(0,
                // 0) leaves it empty and the path starts with a slash.
                letter = letter.Substring(0, letter.IndexOf(':') + 1);
                value = $"{letter}/{ChannelConstants.FolderPathUnderDrive}";
                LocalData.Write("DIRECTORY", value);
            }
            LocalRoot = value;
            ExePath = $"{value}/{ChannelConstants.ExeName}";
        }

        private static async Task CommunicateWithSSO()
        {
            // Polled every 120 ms until Initted before the SSO query starts.
            FileCache.Init(ChannelConstants.FileCacheRoot);
            while (!FileCache.Initted)
            {
                await Task.Delay(120);
            }

            var runner = new SSORunner(ChannelConstants.SSOUrls);
            UIProvider.ProcessProvider = runner;
            // Each failed query round asks the user to retry; Cancel ends the process with exit
            // code 0.
            while (null == runner.SucceedQuery)
            {
                await runner.Query();
                if (null == runner.SucceedQuery)
                {
                    var result = ShowError("Connecting to server failed, retry?", System.Windows.Forms.MessageBoxButtons.RetryCancel);
                    if (System.Windows.Forms.DialogResult.Retry != result)
                    {
                        Environment.Exit(0);
                    }
                }
            }

            SSOUrl = runner.SucceedQuery.RawUrl;
            // Trailing slashes are removed before /hybrid29 is added, so cdn and cdn/ both give
            // cdn/hybrid29.
            CDNUrl = runner.SucceedQuery.ResultObject.url.TrimEnd('/') + "/hybrid29";
        }

        private static System.Windows.Forms.DialogResult ShowError(string text, System.Windows.Forms.MessageBoxButtons buttons)
        {
            return System.Windows.Forms.MessageBox.Show(
                text,
                "Age of Origins Updater",
                buttons,
                System.Windows.Forms.MessageBoxIcon.Error,
                System.Windows.Forms.MessageBoxDefaultButton.Button1,
                System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly,
                false);
        }

        /// <summary>
        /// Saves LocalData, points the game URL scheme at ExePath and, unless the launcher already
        /// runs from its GCLID-based name in LocalRoot, copies itself there (overwriting) and
        /// points the desktop shortcut and downloader scheme at that copy. It then clears the file
        /// cache, starts the game and exits with code 0, so no code after a call to it runs.
        /// </summary>
        public static void Cleanup()
        {
            LocalData.Save();

            RegistryHelper.SetupURLScheme(ChannelConstants.GameScheme, ExePath);

            var nameExePath = $"{LocalRoot}/Age.of.Origins_{GCLID}.exe";
            if (!string.Equals(Utils.FormattedPath(System.Windows.Forms.Application.ExecutablePath), nameExePath))
            {
                // PlatformHelper.CreateShortcut 会检查指针是否存在，如果指针不存在就直接return了......所以这个方法只能放到复制操作之后执行。

                System.IO.File.Copy(System.Windows.Forms.Application.ExecutablePath, nameExePath, true);
                PlatformHelper.CreateShortcut(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    ChannelConstants.ProductName,
                    nameExePath,
                    null,
                    null);
                RegistryHelper.SetupURLScheme(ChannelConstants.DownloaderScheme, nameExePath);
            }

            FileCache.Cleanup();

            PlatformHelper.OpenExecutable(ExePath);
            Environment.Exit(0);
        }
    }
}
