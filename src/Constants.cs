using System.Text.RegularExpressions;

namespace AOODownloader.UpdateUtils
{
    public static class Constants
    {
        /// <summary>
        /// Matches the name, without extension, that UpdateManager.Cleanup gives the copy of this
        /// program, and captures the GCLID as group 1.
        /// </summary>
        public static readonly Regex GCLID = new Regex(@"^Age\.of\.Origins_(.+)$");
    }
}
