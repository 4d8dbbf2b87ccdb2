// Stand-in for the KryptonUI library (not available): the user's settings (Krypton.ISettings) kept by the UI.
using System.Collections.Generic;

namespace KryptonUI
{
    /// <summary>
    /// Automatic analysis is on by default, separately for single parts and for parts of an assembly.
    /// The host can preset the settings with these keys (values "true"/"false"):
    /// <see cref="kAutomaticAnalysis"/>, <see cref="kAutomaticAnalysisInAssembly"/>, <see cref="kShowKryptonInstructions"/>.
    /// </summary>
    internal sealed class KryptonSettings : Krypton.ISettings
    {
        public const string kAutomaticAnalysis = "AutomaticAnalysis";
        public const string kAutomaticAnalysisInAssembly = "AutomaticAnalysisInAssembly";
        public const string kShowKryptonInstructions = "ShowKryptonInstructions";

        private readonly object mLock = new object();
        private bool mAutomaticAnalysis = true;
        private bool mAutomaticAnalysisInAssembly = true;

        public bool IsAutomaticAnalysisOn(bool aInAssembly)
        {
            if (!GeneralConfig.SupportsAutomaticAnalysis)
                return false;

            lock (mLock)
                return aInAssembly ? mAutomaticAnalysisInAssembly : mAutomaticAnalysis;
        }

        /// <summary>Switches automatic analysis on or off for parts and assemblies alike.</summary>
        public void SetAutomaticAnalysis(bool aOn)
        {
            lock (mLock)
            {
                mAutomaticAnalysis = aOn;
                mAutomaticAnalysisInAssembly = aOn;
            }
        }

        /// <summary>Reads the keys it knows; other keys and unreadable values are left alone.</summary>
        public void SetProperties(Dictionary<string, string> aProperties)
        {
            if (aProperties == null)
                return;

            string value;
            bool on;
            lock (mLock)
            {
                if (aProperties.TryGetValue(kAutomaticAnalysis, out value) && bool.TryParse(value, out on))
                    mAutomaticAnalysis = on;
                if (aProperties.TryGetValue(kAutomaticAnalysisInAssembly, out value) && bool.TryParse(value, out on))
                    mAutomaticAnalysisInAssembly = on;
            }
            if (aProperties.TryGetValue(kShowKryptonInstructions, out value))
                ShowKryptonInstructions = value;
        }

        /// <summary>"true" makes a new pane start with the instructions in its message area.</summary>
        public string ShowKryptonInstructions { get; set; }

        internal bool ShowsInstructions
        {
            get
            {
                bool on;
                return bool.TryParse(ShowKryptonInstructions, out on) && on;
            }
        }
    }
}
