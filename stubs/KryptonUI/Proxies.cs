// Stand-in for the KryptonUI library (not available): the pane's toolbars (injection locations, animation,
// finished part view) as proxies the engine wires to; the pane's buttons call the Request* methods.
using System;
using System.Windows.Forms;
using CLRTools;

namespace KryptonUI
{
    /// <summary>
    /// Injection-locations toolbar of a view.
    /// </summary>
    public interface IInjectionLocationsProxy
    {
        event EventHandler<EventArgs<bool>> ShowInjectionLocations;
        event EventHandler AddInjectionLocations;
        event EventHandler RemoveInjectionLocations;
        event EventHandler MoveInjectionLocations;
        event EventHandler Done;
        event EventHandler<EventArgs<UserFocusInfo>> GetUserFocus;

        /// <summary>True when the host's interactor shows its own injection-location UI.</summary>
        bool HostTakesUIResponsibility { set; }

        /// <summary>The host's undo/redo changed the injection-location mode (0 = off).</summary>
        void ResponseCADUndoRedo(object aSender, EventArgs<int> aArgs);
    }

    /// <summary>
    /// An <see cref="IInjectionLocationsProxy"/> that the engine can also drive: it ends the mode
    /// and tells the toolbar how many injection locations there are.
    /// </summary>
    public abstract class IInjectionLocationsProxyHelper : IInjectionLocationsProxy
    {
        public event EventHandler<EventArgs<bool>> ShowInjectionLocations;
        public event EventHandler AddInjectionLocations;
        public event EventHandler RemoveInjectionLocations;
        public event EventHandler MoveInjectionLocations;
        public event EventHandler Done;
        public event EventHandler<EventArgs<UserFocusInfo>> GetUserFocus;

        public abstract bool HostTakesUIResponsibility { set; }

        public abstract void ResponseCADUndoRedo(object aSender, EventArgs<int> aArgs);

        /// <summary>Shows the number of injection locations on the toolbar.</summary>
        public abstract void RaiseInjectionLocationsChanged(uint aCount);

        /// <summary>Ends the injection-location mode as if the user pressed Done.</summary>
        public void RaiseDone()
        {
            OnDone();
        }

        protected virtual void OnDone()
        {
            Done?.Invoke(this, EventArgs.Empty);
        }

        protected void OnShowInjectionLocations(bool aShow)
        {
            ShowInjectionLocations?.Invoke(this, new EventArgs<bool>(aShow));
        }

        protected void OnAddInjectionLocations()
        {
            AddInjectionLocations?.Invoke(this, EventArgs.Empty);
        }

        protected void OnRemoveInjectionLocations()
        {
            RemoveInjectionLocations?.Invoke(this, EventArgs.Empty);
        }

        protected void OnMoveInjectionLocations()
        {
            MoveInjectionLocations?.Invoke(this, EventArgs.Empty);
        }

        protected void OnGetUserFocus(UserFocusInfo aInfo)
        {
            GetUserFocus?.Invoke(this, new EventArgs<UserFocusInfo>(aInfo));
        }
    }

    /// <summary>
    /// Animation toolbar of a view.
    /// </summary>
    public interface IAnimateProxy
    {
        event EventHandler<AnimationEventArgs> Play;
        event EventHandler Pause;
        event EventHandler Stop;
        event EventHandler<ControlColEventArgs> Loop;
        event EventHandler Done;
        event EventHandler<EventArgs<UserFocusInfo>> GetUserFocus;

        void FinishAnimation(object aSender, EventArgs aArgs);
        void SetLastFrame(object aSender, EventArgs<uint> aArgs);
    }

    /// <summary>
    /// Finished-part-view toolbar of a view.
    /// </summary>
    public interface IFinishedPartViewProxy
    {
        event EventHandler<ControlColEventArgs> Show;
        event EventHandler SaveImage;
        event EventHandler ShowMaterialProperties;
        event EventHandler<EventArgs<bool>> HighlightDefects;
        event EventHandler<EventArgs<bool>> ShowEnvironment;
        event EventHandler CreateSceneControl;

        /// <summary>The host created the scene control of the finished part view; the pane hosts it.</summary>
        void FPVSceneControlCreated(object aSender, EventArgs<UserControl> aArgs);
    }

    internal sealed class InjectionLocationsProxy : IInjectionLocationsProxyHelper
    {
        private readonly KryptonView mView;
        private bool mHostTakesUIResponsibility;
        private bool mToolbarVisible;
        private bool mShowing;
        private uint mCount;

        public InjectionLocationsProxy(KryptonView aView)
        {
            mView = aView;
        }

        public override bool HostTakesUIResponsibility
        {
            set { mHostTakesUIResponsibility = value; mView.UpdateDisplay(); }
        }

        /// <summary>The pane shows the toolbar unless the host shows its own.</summary>
        internal bool ToolbarVisible
        {
            get { return mToolbarVisible && !mHostTakesUIResponsibility; }
        }

        internal bool Showing
        {
            get { return mShowing; }
        }

        internal uint Count
        {
            get { return mCount; }
        }

        internal void Open()
        {
            mToolbarVisible = true;
            mView.UpdateDisplay();
        }

        public override void ResponseCADUndoRedo(object aSender, EventArgs<int> aArgs)
        {
            mToolbarVisible = aArgs != null && aArgs.Value != 0;
            mView.UpdateDisplay();
        }

        public override void RaiseInjectionLocationsChanged(uint aCount)
        {
            mCount = aCount;
            mView.UpdateDisplay();
        }

        protected override void OnDone()
        {
            mToolbarVisible = false;
            mShowing = false;
            base.OnDone();
            mView.UpdateDisplay();
        }

        internal void RequestShow(bool aShow)
        {
            mShowing = aShow;
            OnShowInjectionLocations(aShow);
        }

        internal void RequestAdd()
        {
            OnAddInjectionLocations();
        }

        internal void RequestRemove()
        {
            OnRemoveInjectionLocations();
        }

        internal void RequestMove()
        {
            OnMoveInjectionLocations();
        }

        internal void RequestFocus()
        {
            OnGetUserFocus(new UserFocusInfo(mView.Handle));
        }
    }

    internal sealed class AnimateProxy : IAnimateProxy
    {
        private readonly KryptonView mView;
        private bool mToolbarVisible;
        private bool mPlaying;
        private uint mLastFrame;

        public AnimateProxy(KryptonView aView)
        {
            mView = aView;
        }

        public event EventHandler<AnimationEventArgs> Play;
        public event EventHandler Pause;
        public event EventHandler Stop;
        public event EventHandler<ControlColEventArgs> Loop;
        public event EventHandler Done;
        public event EventHandler<EventArgs<UserFocusInfo>> GetUserFocus;

        internal bool ToolbarVisible
        {
            get { return mToolbarVisible; }
            set { mToolbarVisible = value; mView.UpdateDisplay(); }
        }

        internal bool Playing
        {
            get { return mPlaying; }
        }

        internal uint LastFrame
        {
            get { return mLastFrame; }
        }

        public void FinishAnimation(object aSender, EventArgs aArgs)
        {
            mPlaying = false;
            mView.UpdateDisplay();
        }

        public void SetLastFrame(object aSender, EventArgs<uint> aArgs)
        {
            mLastFrame = aArgs.Value;
            mView.UpdateDisplay();
        }

        /// <summary>Plays the whole animation (a negative frame) or shows one frame.</summary>
        internal void RequestPlay(int aFrame)
        {
            mPlaying = aFrame < 0;
            Play?.Invoke(this, new AnimationEventArgs(null, mView.Handle, aFrame));
            mView.UpdateDisplay();
        }

        internal void RequestPause()
        {
            mPlaying = false;
            Pause?.Invoke(this, EventArgs.Empty);
            mView.UpdateDisplay();
        }

        internal void RequestStop()
        {
            mPlaying = false;
            Stop?.Invoke(this, EventArgs.Empty);
            mView.UpdateDisplay();
        }

        internal void RequestLoop(bool aOn)
        {
            mPlaying = aOn;
            Loop?.Invoke(this, new ControlColEventArgs(null, mView.Handle, aOn));
            mView.UpdateDisplay();
        }

        internal void RequestDone()
        {
            mPlaying = false;
            mToolbarVisible = false;
            Done?.Invoke(this, EventArgs.Empty);
            mView.UpdateDisplay();
        }

        internal void RequestFocus()
        {
            GetUserFocus?.Invoke(this, new EventArgs<UserFocusInfo>(new UserFocusInfo(mView.Handle)));
        }
    }

    internal sealed class FinishedPartViewProxy : IFinishedPartViewProxy
    {
        private readonly KryptonView mView;
        private UserControl mScene;

        public FinishedPartViewProxy(KryptonView aView)
        {
            mView = aView;
        }

        public event EventHandler<ControlColEventArgs> Show;
        public event EventHandler SaveImage;
        public event EventHandler ShowMaterialProperties;
        public event EventHandler<EventArgs<bool>> HighlightDefects;
        public event EventHandler<EventArgs<bool>> ShowEnvironment;
        public event EventHandler CreateSceneControl;

        /// <summary>The scene control the host created, hosted by the pane.</summary>
        internal UserControl Scene
        {
            get { return mScene; }
        }

        public void FPVSceneControlCreated(object aSender, EventArgs<UserControl> aArgs)
        {
            mScene = aArgs.Value;
            mView.UpdateDisplay();
        }

        internal void RequestShow(bool aShow)
        {
            Show?.Invoke(this, new ControlColEventArgs(null, mView.Handle, aShow));
        }

        internal void RequestSaveImage()
        {
            SaveImage?.Invoke(this, EventArgs.Empty);
        }

        internal void RequestMaterialProperties()
        {
            ShowMaterialProperties?.Invoke(this, EventArgs.Empty);
        }

        internal void RequestDefects(bool aShow)
        {
            HighlightDefects?.Invoke(this, new EventArgs<bool>(aShow));
        }

        internal void RequestEnvironment(bool aShow)
        {
            ShowEnvironment?.Invoke(this, new EventArgs<bool>(aShow));
        }

        internal void RequestRefresh()
        {
            CreateSceneControl?.Invoke(this, EventArgs.Empty);
        }
    }
}
