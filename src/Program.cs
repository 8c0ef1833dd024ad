/*
 * Runs the update and the window only inside the callback given to PrepareMutex; StartTests shows
 * that a nested second call skips its callback.
 */
using System;
using System.Windows.Forms;
using AOODownloader.UpdateUtils;

namespace AOODownloader
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            MutexHelper.PrepareMutex(() =>
            {
                UpdateManager.StartUpdate(null);
                Application.Run(new MainForm());
            });
        }
    }
}
