// Stand-in for the KryptonUI library (not available): global configuration the host sets.
namespace KryptonUI
{
    public static class GeneralConfig
    {
        /// <summary>Name of the application hosting Krypton (shown in the pane's window title).</summary>
        public static string HostName { get; set; }

        /// <summary>
        /// True (the default): documents are analysed on a worker thread and the results handed back to the host's UI
        /// thread; false: on the thread that reports the change. Read when the first document is created.
        /// </summary>
        public static bool UseAnalysisThread { get; set; } = true;

        /// <summary>False when the host does not support automatic analysis; then only the user's requests analyse.</summary>
        public static bool SupportsAutomaticAnalysis { get; set; } = true;
    }
}
