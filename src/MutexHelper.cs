/*
 * Guards the updater with two named system mutexes: one marks a running updater instance, the
 * other is shared with the game. PrepareMutex takes the updater mutex first and returns without
 * calling the callback if another instance already owns it or creation fails. Otherwise it blocks
 * in DealWithGameMutex until the game mutex can be taken, releases it, and only then runs the
 * callback. The updater mutex stays held until Clear is called.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace AOODownloader.UpdateUtils
{
    public static class MutexHelper
    {
        private static Mutex _downloaderMutex = null;
        private static Mutex _gameMutex = null;

        public static void PrepareMutex(System.Action callback)
        {
            try
            {
                bool ret;
                // With initiallyOwned true, ret comes back false when the named mutex already
                // existed. That means another instance holds it, and this one is not granted
                // ownership.
                _downloaderMutex = new Mutex(true, "aoodlderrunning", out ret);
                if (!ret)
                {
                    return;
                }
            }
            catch
            {
                return;
            }
            DealWithGameMutex();
            callback();
        }
        public static void Clear()
        {
            ReleaseMutex(ref _downloaderMutex);
        }

        /// <summary>
        /// Blocks until the game mutex can be taken. Abort ends this process with exit code 0,
        /// Ignore kills every process of ExeName before rechecking, and Retry only rechecks.
        /// </summary>
        private static void DealWithGameMutex()
        {
            bool running = UpdateGameMutex();
            while (running)
            {
                var result = MessageBox.Show("\"Age of Origins\" is already running, cannot update it now. You can:\n- Click \"Abort\" to quit update\n- or Exit the GAME, then Click \"Retry\" to continue upgrading\n- or Click \"Ignore\", the game will be closed immediately",
                    "Age of Origins Updater",
                    MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, MessageBoxOptions.DefaultDesktopOnly, false);
                if (DialogResult.Abort == result)
                {
                    System.Environment.Exit(0);
                }
                else if (DialogResult.Ignore == result)
                {
                    var processes = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(UpdateManager.ChannelConstants.ExeName));
                    if (null != processes && 0 < processes.Length)
                    {
                        Traversals.Traversal(processes, (process) => { process.Kill(); });
                    }
                }
                running = UpdateGameMutex();
            }
            // The game mutex is only probed, not kept, so it is released before the update goes
            // on.
            ReleaseMutex(ref _gameMutex);
        }

        private static bool UpdateGameMutex()
        {
            // The mutex object is created once and reused on later retries. If the name did not
            // exist yet, this call owns it and the method returns false at once.
            if (null == _gameMutex)
            {
                try
                {
                    bool ret;
                    _gameMutex = new Mutex(true, "aoorunning", out ret);
                    if (ret)
                    {
                        return false;
                    }
                }
                catch
                {
                    _gameMutex = null;
                }
            }

            if (null != _gameMutex)
            {
                try
                {
                    // Waits up to 100 ms for the game to release the mutex; a timeout returns
                    // true, meaning the game is still running.
                    return !_gameMutex.WaitOne(100, false);
                }
                catch (AbandonedMutexException)
                {
                    // The game ended without releasing it; the wait still took it.
                    return false;
                }
            }

            // When creating the mutex threw, the game is treated as running, so the dialog is
            // shown again.
            return true;
        }

        private static void ReleaseMutex(ref Mutex mutex)
        {
            if (null != mutex)
            {
                try
                {
                    // Exceptions are swallowed, so if ReleaseMutex throws, the field keeps its
                    // reference.
                    mutex.ReleaseMutex();
                    mutex.Close();
                    mutex.Dispose();
                    mutex = null;
                }
                catch
                {

                }
            }
        }
    }
}
