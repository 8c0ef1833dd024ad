using System;
using System.IO;

namespace AOODownloader.UpdateUtils
{
    /// <summary>
    /// The names, places and servers of one release channel.
    /// </summary>
    public class ChannelConstants
    {
        /// <summary>
        /// The environment variable that holds the SSO server urls, ';' between them.
        /// </summary>
        public const string SSO_URLS_VARIABLE = "AOO_SSO_URLS";

        public static readonly ChannelConstants Release = new ChannelConstants();

        public string CompanyName { get; } = "AOO";
        public string ProductName { get; } = "Age of Origins";
        public string FolderName { get; } = "AgeOfOrigins";
        public string FolderPathUnderDrive => $"Program Files/AOO/{this.FolderName}";
        public string ExeName { get; } = "AgeOfOrigins.exe";
        public string FileCacheRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AOO", "FileCache");
        public string GameScheme { get; } = "aoo";
        public string DownloaderScheme { get; } = "aoodownloader";

        public string[] SSOUrls => (Environment.GetEnvironmentVariable(SSO_URLS_VARIABLE) ?? string.Empty)
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        private ChannelConstants()
        {
        }
    }
}
