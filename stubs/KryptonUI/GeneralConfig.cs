// Stand-in for the KryptonUI library (not available): global configuration the host sets.
namespace KryptonUI
{
    public static class GeneralConfig
    {
        /// <summary>Name of the application hosting Krypton (shown in the pane's window title).</summary>
        public static string HostName { get; set; }

        /// <summary>
        /// The stand-in has no analysis thread: documents are analysed on the thread that reports the change
        /// (the host's UI thread), so an analysis has finished when DocumentChanged returns.
        /// </summary>
        public static bool UseAnalysisThread
        {
            get { return false; }
        }

        /// <summary>False when the host does not support automatic analysis; then only the user's requests analyse.</summary>
        public static bool SupportsAutomaticAnalysis { get; set; } = true;
    }
}
