/*
 * Tests the single-start guard and the window's polling. Parallel runs are off because the tests
 * share the static UIProvider.ProcessProvider and MutexHelper's state.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AOODownloader.UpdateUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AOODownloader.Tests
{
    public class StartTests
    {
        private class FixedProvider : IProcessProvider
        {
            public float Process { get; set; }
            public string LeftTip { get; set; }
            public string RightTip { get; set; }
        }

        [Fact]
        public void SecondStartWhileOneRunsDoesNotCallBack()
        {
            int calls = 0;
            MutexHelper.PrepareMutex(() =>
            {
                ++calls;
                // The inner call comes while the outer one still runs, so it must not call back
                // and calls stays 1.
                MutexHelper.PrepareMutex(() => ++calls);
            });
            MutexHelper.Clear();

            Assert.Equal(1, calls);
        }

        [Fact]
        public void StartGoesOnWhenTheGameEndedHoldingItsMutex()
        {
            Mutex gameMutex = null;
            // The thread ends owning the mutex without releasing it, which leaves the mutex
            // abandoned; PrepareMutex must still call back once.
            var game = new Thread(() => gameMutex = new Mutex(true, "aoorunning"));
            game.Start();
            game.Join();

            int calls = 0;
            MutexHelper.PrepareMutex(() => ++calls);
            MutexHelper.Clear();
            gameMutex.Dispose();

            Assert.Equal(1, calls);
        }

        [Fact]
        public void WindowShowsTheProvidersTipsAndClampedProgress()
        {
            var provider = new FixedProvider { LeftTip = "Downloading files", RightTip = "1.50 MB/s", Process = 0.5f };
            UIProvider.ProcessProvider = provider;
            using (var form = new MainForm())
            {
                form.Show();
                // Controls keep AddRange order, so labels[0] is the left tip and labels[1] is the
                // right tip.
                var labels = form.Controls.OfType<Label>().ToArray();
                var progress = form.Controls.OfType<ProgressBar>().Single();
                // The timer ticks only through the message loop, so the test pumps the loop until
                // the first tick shows.
                Pump(() => "Downloading files" == labels[0].Text);

                Assert.Equal("1.50 MB/s", labels[1].Text);
                Assert.Equal(progress.Maximum / 2, progress.Value);

                // A Process of 2.0 must clamp to Maximum instead of throwing.
                provider.Process = 2.0f;
                Pump(() => progress.Maximum == progress.Value);
                Assert.Equal(progress.Maximum, progress.Value);
            }
            // Cleared so that no later test's window shows this provider.
            UIProvider.ProcessProvider = null;
        }

        /// <summary>
        /// Runs the window's message loop until done or two seconds pass.
        /// </summary>
        private static void Pump(System.Func<bool> done)
        {
            // Stops after two seconds, so a window that never updates fails the asserts instead of
            // hanging.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 2000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
