// Stand-in for the CLRTools library (not available): event data the UI raises for animation and view commands.
using System;

namespace CLRTools
{
    /// <summary>Asks for an animation in a view; a negative frame plays the whole animation.</summary>
    public class AnimationEventArgs : EventArgs
    {
        public AnimationEventArgs(object collections, IntPtr viewHandle, int animationFrame)
        {
            Collections = collections;
            ViewHandle = viewHandle;
            AnimationFrame = animationFrame;
        }

        /// <summary>The canvas to draw on (handed on as the highlight's default canvas).</summary>
        public object Collections { get; }

        public IntPtr ViewHandle { get; }

        public int AnimationFrame { get; }
    }

    /// <summary>A toggle command from a view (loop animation, finished part view).</summary>
    public class ControlColEventArgs : EventArgs
    {
        public ControlColEventArgs(object collections, IntPtr viewHandle, bool btnChecked)
        {
            Collections = collections;
            ViewHandle = viewHandle;
            BtnChecked = btnChecked;
        }

        /// <summary>The canvas to draw on (handed on as the highlight's default canvas).</summary>
        public object Collections { get; }

        public IntPtr ViewHandle { get; }

        public bool BtnChecked { get; }
    }
}
