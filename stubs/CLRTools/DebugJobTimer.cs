// Stand-in for the CLRTools library (not available): a stopwatch that traces job timings in DEBUG builds.
using System.Diagnostics;

namespace CLRTools
{
    /// <summary>
    /// Times labelled steps of one job and writes them to the trace. Start/Stop pairs may be
    /// repeated; a Start without a Stop simply ends the previous step, a Stop without Start does nothing.
    /// The calls are compiled only into DEBUG builds of the caller.
    /// </summary>
    public class DebugJobTimer
    {
        private readonly string mJobName;
        private readonly Stopwatch mWatch = new Stopwatch();
        private string mLabel;

        public DebugJobTimer(string jobName)
        {
            mJobName = jobName;
        }

        [Conditional("DEBUG")]
        public void Start(string label)
        {
            if (mWatch.IsRunning)
                Stop();
            mLabel = label;
            mWatch.Restart();
        }

        [Conditional("DEBUG")]
        public void Stop()
        {
            if (!mWatch.IsRunning)
                return;
            mWatch.Stop();
            System.Diagnostics.Trace.WriteLine($"{mJobName}: {mLabel} {mWatch.Elapsed.TotalMilliseconds:F1} ms", "DebugJobTimer");
        }
    }
}
