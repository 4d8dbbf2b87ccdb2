// Stand-in for the KryptonUI library (not available): owns the panes and the settings.
// A static class: static members in interfaces do not compile for net48.
using System;
using System.Collections.Generic;

namespace KryptonUI
{
    public static class IUIFactory
    {
        private static readonly object sLock = new object();
        private static readonly List<KryptonView> sViews = new List<KryptonView>();
        private static KryptonSettings sSettings;

        /// <summary>The user's settings (one instance until <see cref="Destroy"/>).</summary>
        public static Krypton.ISettings Settings
        {
            get { return CurrentSettings; }
        }

        internal static KryptonSettings CurrentSettings
        {
            get
            {
                lock (sLock)
                {
                    if (sSettings == null)
                        sSettings = new KryptonSettings();
                    return sSettings;
                }
            }
        }

        /// <summary>False for a headless host ("Sandbox"): panes then make no window.</summary>
        public static bool VisibleUI { get; set; } = true;

        /// <summary>
        /// Creates the pane of a view. aHWnd is the host's view window; the pane is docked into the WinForms control
        /// with handle aBoundTo (or else aHWnd) when there is one in this process, otherwise it is a tool window
        /// owned by aHWnd (unowned when aBypassNativeWindow is true). With <see cref="VisibleUI"/> false no window is made.
        /// </summary>
        public static IKryptonUI Create(IntPtr aHWnd, IntPtr aBoundTo, bool aBypassNativeWindow)
        {
            KryptonView view = new KryptonView(aHWnd, aBoundTo, aBypassNativeWindow, VisibleUI);
            lock (sLock)
                sViews.Add(view);
            return view;
        }

        internal static void Forget(KryptonView aView)
        {
            lock (sLock)
                sViews.Remove(aView);
        }

        /// <summary>Destroys the remaining panes and returns the factory to its initial state.</summary>
        public static void Destroy()
        {
            KryptonView[] views;
            lock (sLock)
            {
                views = sViews.ToArray();
                sViews.Clear();
                sSettings = null;
            }
            foreach (KryptonView view in views)
                view.Destroy();
            VisibleUI = true;
        }
    }
}
