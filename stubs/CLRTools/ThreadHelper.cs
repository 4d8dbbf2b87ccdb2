// Stand-in for the CLRTools library (not available): hands the UI culture to worker threads.
using System.Globalization;
using System.Threading;

namespace CLRTools
{
    public static class ThreadHelper
    {
        /// <summary>The UI culture of the calling (UI) thread, to pass on to a worker.</summary>
        public static CultureInfo CurrentUICulture => Thread.CurrentThread.CurrentUICulture;

        /// <summary>Sets the thread's UI culture; a null culture leaves the thread unchanged.</summary>
        public static void SetUICulture(Thread thread, CultureInfo culture)
        {
            if (thread != null && culture != null)
                thread.CurrentUICulture = culture;
        }
    }
}
