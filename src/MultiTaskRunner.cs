using System;
using System.Threading;
using System.Threading.Tasks;

namespace AOODownloader.UpdateUtils
{
    /// <summary>
    /// Runs a numbered action on several threads and is the window's provider while it runs.
    /// </summary>
    public class MultiTaskRunner : IProcessProvider
    {
        public static readonly int DEFAULT_COUNT = Environment.ProcessorCount;

        public float Process { get; private set; } = 0.0f;
        public string LeftTip { get; private set; } = string.Empty;
        public string RightTip { get; private set; } = string.Empty;

        private int _doneCount = 0;

        /// <summary>
        /// Calls action(0) to action(count - 1) on up to DEFAULT_COUNT threads and returns when all
        /// of them are done.
        /// </summary>
        public static void Run(string tip, Action<int> action, int count)
        {
            var runner = new MultiTaskRunner { LeftTip = tip, RightTip = $"0/{count}" };
            UIProvider.ProcessProvider = runner;
            UIProvider.Log($"[{nameof(MultiTaskRunner)}.{nameof(Run)}] {tip}: {count} tasks");
            Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = DEFAULT_COUNT }, (index) =>
            {
                action(index);
                int done = Interlocked.Increment(ref runner._doneCount);
                runner.Process = (float)done / count;
                runner.RightTip = $"{done}/{count}";
            });
        }
    }
}
