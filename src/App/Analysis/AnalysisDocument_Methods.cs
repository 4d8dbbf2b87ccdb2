/*
 * Drives the analysis of one part and keeps its views, keyed by window handle, in step with the
 * results. A change is registered with DocumentAnalyzer through DocumentChanged. NotifyChange then
 * runs inside an AnalysisScope, which sets IsAnalysisRunning and raises AnalysisStarted; it builds
 * or updates the engine model from the data provider, calls MouldAnalyzer.Analyze, and raises
 * AnalysisCompleted when the scope ends. View notifications go through InvokeOnUIThread, so with a
 * HiddenProxyForm they run on that form's thread. Injection-location, animation and
 * finished-part-view events are connected per view by SynchronizeInjectionLocationWindowsDisplay
 * and removed by its Hide counterpart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using CLRTools;
using Geometry;
using Krypton;
using Krypton.Rules;
using KryptonRes.Properties;
using KryptonUI;
using Material;
using Trace = System.Diagnostics.Trace;

namespace App.Analysis
{
    internal partial class AnalysisDocument
	{
        #region Properties

        /// <summary>
        /// mRunning is read and written under mLockRunning because StartAnalysis and
        /// CompleteAnalysis may run on a different thread from ScheduleDataOutOfDate, which reads
        /// the flag.
        /// </summary>
        private bool IsAnalysisRunning
        {
            get
            {
                lock (mLockRunning)
                    return mRunning;
            }
            set
            {
                lock (mLockRunning)
                    mRunning = value;

                // The flag is also copied onto the engine's document so that views reading that
                // document can see whether a run is in progress; this copy is made outside the
                // lock.
                if (mEngine != null && mEngine.Document != null)
                    mEngine.Document.Running = value;
            }
        }

        public MaterialSelector MaterialSelector
        {
            get { return mMaterialSelector; }
        }

        #endregion

        #region IKryptonDoc Members

        /// <summary>
        /// Returns a bool indicating whether this document has been disposed.
        /// </summary>
        public bool Disposed { get { return mDisposed; } }

        /// <summary>
        /// Dispose(bool) does not branch on its argument, so a finalizer run performs the same
        /// cleanup as an explicit Dispose, including the view Destroy calls.
        /// </summary>
        ~AnalysisDocument()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is not needed; the mDisposed check would
            // make a second pass a no-op anyway.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs clean-up operations before this document is destroyed. This method may
        /// be called manually via Dispose() or through the finalizer.
        /// </summary>
        /// <param name="disposing">If this document is being disposed (as opposed to
        /// being garbage collected), this parameter should be true. If this document
        /// is being garbage collected (as opposed to being disposed), this parameter
        /// should be false.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so Dispose may be called any number of times.
            if (mDisposed)
                return;

            if (mHighlightController != null)
            {
                // The current transaction flag is saved and forced to true while the highlight is
                // cancelled and released, then restored at the end. TurnOffHighlight and
                // InvokeRaiseDataOutofDate use the same save, force and restore sequence around
                // CancelHighlight.
                var inTransaction = mHighlightController.TransactionInProgress;
                mHighlightController.TransactionInProgress = true;

                mHighlightController.CancelHighlight();

                // This block must run before mDataProvider is cleared further down, because the
                // transaction manager is fetched through the provider. It removes exactly the four
                // handlers that the constructor added.
                var tm = mDataProvider.GetTransactionManager();
                if (tm != null)
                {
                    tm.TransactionApplied -= mHighlightController.OnRuleSelected;
                    tm.AutoApplyHighlightersChanged -= mHighlightController.OnSuspendChanged;
                    mHighlightController.ActionCompleted -= tm.CommandActioned;
                    mHighlightController.ActionRaised -= tm.HighlightApplied;
                }

                if (mEngine != null)
                {
                    mEngine.HighlightRequested -= mHighlightController.HandleRuleAction;
                    mEngine.ResultsRequested -= mHighlightController.HandleRuleAction;
                    AnalysisStarted -= mHighlightController.OnResumeRequested;
                }
                DataUnavailable -= mHighlightController.OnPartChanged;
                mHighlightController.Release();

                mHighlightController.TransactionInProgress = inTransaction;
            }

            // The handler is removed before Material is set to null; otherwise
            // MaterialSelector_MaterialChanged would see a null ChangedTo and call
            // SetMaterial(string.Empty) on the provider while the document closes.
            if (mMaterialSelector != null)
            {
                mMaterialSelector.MaterialChanged -= this.MaterialSelector_MaterialChanged;
                mMaterialSelector.Material = null;
                mMaterialSelector = null;
            }

            if (mDataProvider != null)
            {
                // Only the HiddenProxyForm created by the constructor is disposed. A provider
                // passed in directly is just dropped, since this document did not create it.
                if (mDataProvider is HiddenProxyForm)
                    mDataProvider.Dispose();
                mDataProvider = null;
            }

            this.mData = null;

            // The engine is reset before its reference is dropped. Any later use of mEngine, for
            // example in RecalcRulesMessages, therefore sees null.
            if (mEngine != null)
            {
                mEngine.Reset();
                mEngine = null;
            }

            if (mViewControllers != null)
            {
                foreach (KeyValuePair<IntPtr, IKryptonUI> view in mViewControllers)
                {
                    IKryptonUI controller = view.Value;

                    // A controller that implements ISynchronizeInvoke is destroyed through Invoke
                    // when called from another thread, such as the finalizer thread, so Destroy
                    // runs on the controller's own thread. Other controllers are destroyed
                    // directly.
                    ISynchronizeInvoke isInvoke = controller as ISynchronizeInvoke;
                    if (isInvoke != null)
                    {
                        if (isInvoke.InvokeRequired)
                            isInvoke.Invoke(new MethodInvoker(controller.Destroy), null);
                        else
                            controller.Destroy();
                    }
                    else
                        controller.Destroy();
                }
                mViewControllers.Clear();
                mViewControllers = null;
            }

            // After this point the IsOutOfMemory property cannot be used, because lock on a null
            // reference throws ArgumentNullException.
            this.mLockIsOutOfMemory = null;
            this.mDisposed = true;

            // PostDisposed is raised last, after mDisposed is set, so handlers already see
            // Disposed as true; the event arguments are null.
            if (this.PostDisposed != null)
            {
                this.PostDisposed(this, null);
            }
        }

        public IModel Model
        {
            get
            {
                this.EnsureNotDisposed();

                return mEngine.Model;
            }
        }

        public string DocumentName
        {
            get
            {
                this.EnsureNotDisposed();

                if (mDataProvider != null)
                {
                    return mDataProvider.DocumentName;
                }

                return null;
            }
        }

        public string CTMFileName
        {
            get
            {
                this.EnsureNotDisposed();

                if (mDataProvider != null)
                {
                    return mDataProvider.CTMFileName;
                }

                return null;
            }
        }

        /// <summary>
        /// When the provider is wrapped, the proxy's Provider is returned instead of the
        /// HiddenProxyForm, so callers work with the provider object rather than the wrapper.
        /// </summary>
        public IDataProvider DataProvider
        {
            get 
            {
                this.EnsureNotDisposed();

                HiddenProxyForm proxyForm = mDataProvider as HiddenProxyForm;
                if (proxyForm == null)
                    return mDataProvider;
                else
                    return proxyForm.Provider;
            }
        }

        /// <summary>
        /// plastic is replaced only when the provider reports a custom material that is a Plastic.
        /// Otherwise the caller's value is kept, and that value may be null.
        /// </summary>
        private void UseCustomMaterial(ref Plastic plastic)
        {
            IMaterial mat = mDataProvider.GetCustomMaterial();
            if (mat != null)
            {
                Plastic customPlastic = mat as Plastic;
                if (customPlastic != null)
                    plastic = customPlastic;
            }
        }

        /// <summary>
        /// Returns null when the stored material cannot be turned into a Plastic (an
        /// ArgumentException) and no Plastic custom material exists. A custom Plastic always takes
        /// precedence over the stored one.
        /// </summary>
        private IMaterial MaterialFromDataProvider()
        {
            Plastic plastic = null;
            try
            {
                plastic = new Plastic(mDataProvider.GetMaterial());
            }
            catch (ArgumentException)
            {
                // The stored material is not readable, continue with the custom material.
            }            

            UseCustomMaterial(ref plastic);

            return plastic;
        }

        /// <summary>
        /// While SimulationDfmService.FillingPreview is set, neither DisableViews nor EnableViews
        /// touches the views.
        /// </summary>
        private void DisableViews()
        {
            if (!SimulationDfmService.FillingPreview)
            {
                foreach (IKryptonUI userInterface in mViewControllers.Values)
                    userInterface.DisableUI(mEngine.Document);
            }
        }

        private void EnableViews()
        {
            if (!SimulationDfmService.FillingPreview)
            {
                foreach (IKryptonUI userInterface in mViewControllers.Values)
                    userInterface.EnableUI(mEngine.Document);
            }
        }


        /// <summary>
        /// Keeps the provider's stored material in step with the selector and decides whether a
        /// re-analysis is needed. Clearing the material disables the views, and setting one enables
        /// them.
        /// </summary>
        private void MaterialSelector_MaterialChanged(object sender, MaterialChangedEventArgs e)
        {
            bool materialChanged = true;

            if (e.ChangedTo == null)
            {
                mDataProvider.SetMaterial(string.Empty);
                DisableViews();
            }
            else
            {
                // The comparison ignores case. For example, a stored id "pc-1" and a selected id
                // "PC-1" compare equal: nothing is written to the provider and no change is
                // registered, although the views are still enabled and updated.
                if (string.Compare(mDataProvider.GetMaterial(), e.ChangedTo.Id, true) == 0)
                {
                    materialChanged = false;
                }
                else
                {
                    mDataProvider.SetMaterial(e.ChangedTo.Id);
                }

                EnableViews();
            }
            // The views receive the selector's current Material, which is null in the clear case,
            // under the engine document's name.
            foreach (IKryptonUI userInterface in mViewControllers.Values)
                userInterface.AddPartMaterial(mEngine.Document.DocumentName, mMaterialSelector.Material);
        
            // This only registers the change with DocumentAnalyzer; the analysis itself is not run
            // here.
            if (materialChanged)
                DocumentChanged(DocumentChangeType.Material);
        }

        public object Data
        {
            get 
            {
                this.EnsureNotDisposed();

                return mData;
            }
        }

        /// <summary>
        /// Looks only at this document's own dictionary. TryGetViewControllerForHWND searches the
        /// whole assembly.
        /// </summary>
        private bool DoesViewWithHWNDExist(IntPtr hwnd)
        {
            this.EnsureNotDisposed();

            return mViewControllers.ContainsKey(hwnd);
        }

        /// <summary>
        /// Searches every managed AnalysisDocument of the parent assembly for a view registered
        /// under hwnd and returns the first one found. RemoveView calls it after removing the
        /// handle from this dictionary, to learn whether another part's document still holds a view
        /// with that handle. Without a parent assembly it returns false.
        /// </summary>
        private bool TryGetViewControllerForHWND(IntPtr hwnd, out IKryptonUI ui)
        {
            this.EnsureNotDisposed();

            ui = null;

            IAssembly assembly = this.ParentAssembly;

            if (assembly == null)
            {
                return false;
            }

            // The factory instance maps each provider of the assembly back to its managed
            // document; providers whose managed document is not an AnalysisDocument are skipped.
            ISimulationDFM sim = ISimulationDFMFactory.GetInstance(null, null, null);

            foreach (IDataProvider provider in assembly)
            {
                AnalysisDocument doc = sim.GetManagedDoc(provider.Document, provider) as AnalysisDocument;

                if (doc != null)
                {
                    if (doc.DoesViewWithHWNDExist(hwnd))
                    {
                        ui = doc.mViewControllers[hwnd];
                        return true;
                    }
                }
            }

            return false;
        }

        // A zero hwnd connects all views of this document.
        private void SynchronizeInjectionLocationWindowsDisplay(IntPtr hwnd)
        {
            // The guard covers calls made after Dispose has set the dictionary to null.
            if (this.mViewControllers == null)
            {
                return;
            }

            // loopCount counts the views that pass the hwnd filter. Blocks guarded by loopCount ==
            // 0 therefore run for the first such view only, so document-level handlers are
            // attached once rather than once per view.
            int loopCount = 0;
            foreach(KeyValuePair<IntPtr, IKryptonUI> kvp in this.mViewControllers)
            {
                IntPtr viewHandle = kvp.Key;

                if (IntPtr.Zero != hwnd && viewHandle != hwnd)
                    continue;

                IKryptonUI ui = kvp.Value;
                IInjectionLocationInteractor interactor = this.mDataProvider.GetInjectionLocationInteractor();
                IInjectionLocationsProxy proxy = ui.InjectionLocationsProxy;

                // Connect the generic interfaces to the specific interfaces
                if (interactor != null && proxy != null)
                {
                    // This is attached for each view that has an interactor and a proxy, so the
                    // toolbar of every such view answers the engine's adjust request.
                    this.mEngine.InjectionAdjustRequested += ui.ShowInjectionLocationsToolbar;

                    if (loopCount == 0)
                    {
                        this.mEngine.ShowInjectionLocationsRequested += this.Engine_ShowInjectionLocationsRequested;
                        this.mEngine.AddInjectionLocationsRequested += this.Engine_AddInjectionLocationsRequested;
                        this.mEngine.RemoveInjectionLocationsRequested += this.Engine_RemoveInjectionLocationsRequested;
                        this.mEngine.MoveInjectionLocationsRequested += this.Engine_MoveInjectionLocationsRequested;
                        this.mEngine.InjectionLocationsDone += this.Engine_InjectionLocationsDone;
                        interactor.LocationsChanged += this.Interactor_LocationsChanged;
                        interactor.UserCancelled += this.Interactor_UserCancelled;

                        // Only the first view's proxy is connected to the engine's injection
                        // handlers, so requests from that proxy reach the engine.
                        proxy.ShowInjectionLocations += this.mEngine.HandleShowInjectionLocations;
                        proxy.AddInjectionLocations += this.mEngine.HandleAddInjectionLocations;
                        proxy.RemoveInjectionLocations += this.mEngine.HandleRemoveInjectionLocations;
                        proxy.MoveInjectionLocations += this.mEngine.HandleMoveInjectionLocations;
                        proxy.Done += this.mEngine.HandleInjectionLocationsDone;

                        // The proxy takes over the interactor's TakesUIResponsibility value at
                        // connection time. It is not updated if the interactor's value changes
                        // later.
                        proxy.HostTakesUIResponsibility = interactor.TakesUIResponsibility;
                        proxy.GetUserFocus += AnalysisDocument_GetUserFocus;

                        ITransactionManager tm = mDataProvider.GetTransactionManager();
                        if (tm != null)
                        {
                            tm.InjectionLocationModeChanged +=
                                ui.InjectionLocationsProxy.ResponseCADUndoRedo;
                        }

                        // After each completed analysis, HandleInjectionLocationsSync passes the
                        // new rules on to the interactor.
                        AnalysisCompleted += this.HandleInjectionLocationsSync;
                    }
                }

                IAnimateProxy animateProxy = ui.AnimateProxy;
                if (animateProxy != null)
                {
                    // The engine's animation requests go to the highlight controller for the first
                    // view, and also for a view whose handle equals mAnimateHWND.
                    if (loopCount == 0 || this.mAnimateHWND == viewHandle) 
                    {
                        this.mEngine.AnimationPlayRequested += this.mHighlightController.OnAnimationRequested;
                        this.mEngine.AnimationPauseRequested += this.mHighlightController.OnPauseRequested;
                        this.mEngine.AnimationStopRequested += this.mHighlightController.OnStopRequested;
                        this.mEngine.AnimationLoopRequested += this.mHighlightController.OnLoopRequested;
                        this.mEngine.AnimationHaltRequested += this.mHighlightController.OnHaltRequested;
                    }

                    // The lines below are attached for every view that has an animate proxy. Each
                    // such proxy can therefore control playback and receives frame and finish
                    // notifications from the highlight controller.
                    this.mEngine.AnimationRequested += this.Engine_AnimationToolbarToggleRequested;
                    this.mHighlightController.AnimationFinished += animateProxy.FinishAnimation;
                    this.mHighlightController.FrameChanged += animateProxy.SetLastFrame;

                    animateProxy.Play += this.mEngine.HandleAnimationPlay;
                    animateProxy.Pause += this.mEngine.HandleAnimationPause;
                    animateProxy.Stop += this.mEngine.HandleAnimationStop;
                    animateProxy.Loop += this.mEngine.HandleAnimationLoop;
                    animateProxy.Done += this.mEngine.HandleAnimationHalt;

                    animateProxy.GetUserFocus += AnalysisDocument_GetUserFocus;
                }

                // Finished-part-view requests of each view go to the highlight controller, which
                // reports back through ViewCreated when a scene control has been created.
                IFinishedPartViewProxy fvp = ui.FinishedPartViewProxy;
                if (fvp != null)
                {
                    fvp.Show += this.mHighlightController.OnSceneRequested;
                    fvp.SaveImage += this.mHighlightController.OnSaveImageRequested;
                    fvp.ShowMaterialProperties += this.mHighlightController.OnMaterialRequested;
                    fvp.HighlightDefects += this.mHighlightController.OnDefectsRequested;
                    fvp.ShowEnvironment += this.mHighlightController.OnEnvironmentRequested;
                    fvp.CreateSceneControl += this.mHighlightController.OnRefreshRequested;
                    this.mHighlightController.ViewCreated += fvp.FPVSceneControlCreated;
                }

                ++loopCount;
            }
        }

        /// <summary>
        /// Handles the request to toggle the animation toolbar
        /// </summary>
        /// <param name="e"></param>
        private void Engine_AnimationToolbarToggleRequested(RuleActionEventArgs e)
        {
            // Each view is toggled with CommandSource.API, whichever view asked.
            foreach( IKryptonUI ui in this.mViewControllers.Values)
            {
                ui.ToggleAnimationToolbarVisibility(CommandSource.API);
            }
        }

        /// <summary>
        /// Passes the rules of the finished analysis on to the injection location interactor
        /// </summary>
        private void HandleInjectionLocationsSync(object sender, EventArgs e)
        {
            // Returns quietly when the document has been disposed, when the provider has no
            // interactor, or when the engine has no document, because this handler can still fire
            // after those parts have gone.
            if (this.mDataProvider == null)
            {
                return;
            }

            IInjectionLocationInteractor interactor = this.mDataProvider.GetInjectionLocationInteractor();

            if (interactor == null || this.mEngine == null || this.mEngine.Document == null)
            {
                return;
            }

            interactor.UpdateInjectLocations(this.mEngine, new EventArgs<RuleCollection>(this.mEngine.Document.Rules));
        }

        /// <summary>
        /// Undoes what SynchronizeInjectionLocationWindowsDisplay attached for the views matching
        /// hwnd; a zero hwnd covers all views. Removing a delegate that is not subscribed leaves an
        /// event unchanged, so the document-level handlers are removed for each matching view
        /// without a loopCount check.
        /// </summary>
        private void SynchronizeInjectionLocationWindowsHide(IntPtr hwnd)
        {
            if (this.mViewControllers == null)
            {
                return;
            }

            foreach (KeyValuePair<IntPtr, IKryptonUI> kvp in this.mViewControllers)
            {
                IntPtr viewHandle = kvp.Key;

                if (IntPtr.Zero != hwnd && viewHandle != hwnd)
                    continue;

                IKryptonUI ui = kvp.Value;
                IInjectionLocationInteractor interactor = mDataProvider.GetInjectionLocationInteractor();
                IInjectionLocationsProxy proxy = ui.InjectionLocationsProxy;

                // Disconnect the generic interfaces from the specific interfaces
                if (interactor != null && proxy != null)
                {
                    // The engine and interactor handlers on this document are removed even when
                    // hwnd names a single view and other views remain.
                    this.mEngine.InjectionAdjustRequested -= ui.ShowInjectionLocationsToolbar;
                    this.mEngine.ShowInjectionLocationsRequested -= this.Engine_ShowInjectionLocationsRequested;
                    this.mEngine.AddInjectionLocationsRequested -= this.Engine_AddInjectionLocationsRequested;
                    this.mEngine.RemoveInjectionLocationsRequested -= this.Engine_RemoveInjectionLocationsRequested;
                    this.mEngine.MoveInjectionLocationsRequested -= this.Engine_MoveInjectionLocationsRequested;
                    this.mEngine.InjectionLocationsDone -= this.Engine_InjectionLocationsDone;
                    interactor.LocationsChanged -= this.Interactor_LocationsChanged;
                    interactor.UserCancelled -= this.Interactor_UserCancelled;

                    proxy.ShowInjectionLocations -= this.mEngine.HandleShowInjectionLocations;
                    proxy.AddInjectionLocations -= this.mEngine.HandleAddInjectionLocations;
                    proxy.RemoveInjectionLocations -= this.mEngine.HandleRemoveInjectionLocations;
                    proxy.MoveInjectionLocations -= this.mEngine.HandleMoveInjectionLocations;
                    proxy.Done -= this.mEngine.HandleInjectionLocationsDone;
                    proxy.GetUserFocus -= this.AnalysisDocument_GetUserFocus;

                    ITransactionManager tm = mDataProvider.GetTransactionManager();
                    if (tm != null)
                    {
                        tm.InjectionLocationModeChanged -=
                            ui.InjectionLocationsProxy.ResponseCADUndoRedo;
                    }
                    AnalysisCompleted -= this.HandleInjectionLocationsSync;
                }

                // All five engine-to-highlight animation handlers are removed for each view with
                // an animate proxy, whichever view they were attached for.
                IAnimateProxy animateProxy = ui.AnimateProxy;
                if (animateProxy != null)
                {
                    this.mEngine.AnimationPlayRequested -= this.mHighlightController.OnAnimationRequested;
                    this.mEngine.AnimationPauseRequested -= this.mHighlightController.OnPauseRequested;
                    this.mEngine.AnimationStopRequested -= this.mHighlightController.OnStopRequested;
                    this.mEngine.AnimationLoopRequested -= this.mHighlightController.OnLoopRequested;
                    this.mEngine.AnimationHaltRequested -= this.mHighlightController.OnHaltRequested;
                    this.mEngine.AnimationRequested -= this.Engine_AnimationToolbarToggleRequested;
                    this.mHighlightController.AnimationFinished -= animateProxy.FinishAnimation;
                    this.mHighlightController.FrameChanged -= animateProxy.SetLastFrame;

                    animateProxy.Play -= this.mEngine.HandleAnimationPlay;
                    animateProxy.Pause -= this.mEngine.HandleAnimationPause;
                    animateProxy.Stop -= this.mEngine.HandleAnimationStop;
                    animateProxy.Loop -= this.mEngine.HandleAnimationLoop;
                    animateProxy.Done -= this.mEngine.HandleAnimationHalt;
                    animateProxy.GetUserFocus -= this.AnalysisDocument_GetUserFocus;
                }

                IFinishedPartViewProxy fvp = ui.FinishedPartViewProxy;
                if (fvp != null)
                {
                    fvp.Show -= this.mHighlightController.OnSceneRequested;
                    fvp.SaveImage -= this.mHighlightController.OnSaveImageRequested;
                    fvp.ShowMaterialProperties -= this.mHighlightController.OnMaterialRequested;
                    fvp.HighlightDefects -= this.mHighlightController.OnDefectsRequested;
                    fvp.ShowEnvironment -= this.mHighlightController.OnEnvironmentRequested;
                    fvp.CreateSceneControl -= this.mHighlightController.OnRefreshRequested;
                    this.mHighlightController.ViewCreated -= fvp.FPVSceneControlCreated;
                }
            }
        }

        /// <summary>
        /// Adds an instance of a viewer for this document.
        /// </summary>
        /// <param name="aView">The HWND of the new view.</param>
        /// <param name="aBypassNativeWindow">If Native Hosting is to take responsibility, this should be false</param>
        public void AddView(IntPtr aView, bool aBypassNativeWindow = false)
        {
            // Forwards with IntPtr.Zero as the second handle.
            AddView(aView, IntPtr.Zero, aBypassNativeWindow);
        }

        /// <summary>
        /// Re-reads the material from the provider with selector updates suppressed, so the
        /// provider is not written back to while it is being read. The views are notified and a
        /// Material change is registered only if the material actually changed.
        /// </summary>
        private void Kui_RefreshMaterialMappingRequested(object sender, EventArgs e)
        {
            var before = mMaterialSelector.Material;

            using (var mark = new MaterialSelector.SuppressUpdatesTemporarily(mMaterialSelector))//Don't want the MaterialChanged event to fire, during a material update
            {
                mMaterialSelector.Material = MaterialFromDataProvider();
            }

            // The material counts as changed when exactly one side is null, or when both are set
            // and their ids differ. For example, null before and a Plastic after is a change,
            // while two Plastics with the same Id are not; this id comparison is case-sensitive.
            if ((before == null) != (mMaterialSelector.Material == null) ||
                (before != null && mMaterialSelector.Material != null && before.Id != mMaterialSelector.Material.Id))
            {
                foreach (IKryptonUI userInterface in mViewControllers.Values)
                    userInterface.AddPartMaterial(mEngine.Document.DocumentName, mMaterialSelector.Material);

                DocumentChanged(DocumentChangeType.Material);
            }
        }

        private void Kui_LoadMaterialMappingRequested(object sender, string e)
        {
            // Several documents may receive events from the same view. Only the document whose
            // selector the view is currently showing acts, and only while it still has a provider;
            // Reset and Set follow the same rule.
            if (sender is IKryptonUI && (sender as IKryptonUI).CurrentMaterialSelector == mMaterialSelector)
            {
                if (mDataProvider != null)
                    mDataProvider.LoadMaterialMapping(e);
            }
            
        }

        private void Kui_ResetMaterialMappingRequested(object sender, EventArgs e)
        {
            if (sender is IKryptonUI && (sender as IKryptonUI).CurrentMaterialSelector == mMaterialSelector)
            {
                if (mDataProvider != null)
                    mDataProvider.ResetMaterialMapping();
            }
        }


        private void Kui_SetMaterialMappingRequested(object sender, MaterialChangedEventArgs e)
        {
            if (sender is IKryptonUI && (sender as IKryptonUI).CurrentMaterialSelector == mMaterialSelector)
            {
                if (mDataProvider != null)
                    mDataProvider.SetMaterialMapping(e.ChangedTo.Id);
            }
        }

        /// <summary>
        /// After Dispose mEngine is null, so a late highlighter event is ignored rather than passed
        /// to the views.
        /// </summary>
        private void KryptonUI_HighlighterUsed(object sender, EventArgs<ActionId> e)
        {
            if (mEngine == null)
                return;

            foreach (IKryptonUI ui in mViewControllers.Values)
                ui.HighlighterUsed(mEngine.Document, e.Value);
        }

        /// <summary>
        /// The loop returns after the first view, so only the first enumerated view reports the
        /// problem. With no views the message is dropped.
        /// </summary>
        private void Engine_IoProblem(object sender, string e)
        {
            foreach (IKryptonUI ui in mViewControllers.Values)
            {
                ui.ConfigIOProblem(e);
                return;
            }
        }

        /// <summary>
        /// Each view receives the same indicator results object.
        /// </summary>
        private void Engine_IndicatorsUpdated(MouldAnalyzer sender, IIndicatorData results)
        {
            foreach (IKryptonUI ui in mViewControllers.Values)
                ui.SetRunResults(results);
        }

        /// <summary>
        /// DocumentAnalyzer raises Added and Ignored for every document, so only registrations of
        /// this document mark it out of date.
        /// </summary>
        private void Analyzer_DocumentRegistered(DocumentChange change)
        {
            if (change.Document == this)
            {
                ScheduleDataOutOfDate();
            }
        }

        /// <summary>
        /// Runs in each subscribed document whenever the assembly's current part changes. Every
        /// such document cancels its highlight first, and then only the document of the new current
        /// part continues.
        /// </summary>
        private void AssemblyParts_CurrentChanged(IAssemblyData parts)
        {
            if (mHighlightController != null)
                mHighlightController.CancelHighlight();

            if ((parts.Current.Data as AnalysisDocument) != this)
                return;

            IAssembly assembly = this.ParentAssembly;
            if (assembly == null)
                return;

            // The injection and animation wiring of every document in the assembly, this one
            // included, is removed before this document connects its own views. As a result only
            // the current part's document is connected to the shared view proxies.
            ISimulationDFM sim = ISimulationDFMFactory.GetInstance(null, null, null);
            foreach (IDataProvider provider in assembly)
            {
                AnalysisDocument doc = sim.GetManagedDoc(provider.Document, provider) as AnalysisDocument;
                if (doc != null)
                    doc.SynchronizeInjectionLocationWindowsHide(IntPtr.Zero);
            }

            // IntPtr.Zero connects all of this document's views.
            SynchronizeInjectionLocationWindowsDisplay(IntPtr.Zero);

            foreach (IKryptonUI ui in mViewControllers.Values)
                ui.ExportOptions = mExportOptions;
        }

        /// <summary>
        /// Starts an analysis of this document when a view's request concerns it. For example, in
        /// an assembly whose current part is B, a request with null Data and allFromAssemblyParts
        /// false runs only B's document. With allFromAssemblyParts true, every document listed in
        /// the view's assembly parts runs.
        /// </summary>
        private void AnalysisDocument_OnUIRequestedAnalysis(AnalysisRequestInfo data, bool allFromAssemblyParts)
        {
            if (data == null || data.UI == null)
                return;

            // A view without assembly parts belongs to a single part, so the request always means
            // this document.
            if (data.UI.AssemblyParts == null)
            {
                DocumentAnalyzer.Instance.AnalyseNow(this);
                return;
            }

            bool shouldRun = false;
            if (!allFromAssemblyParts)
            {
                object dataCont = data.Data;
                // A request without its own data refers to the assembly's current part.
                if (dataCont == null)
                    dataCont = data.UI.AssemblyParts.Current.Data;
                
                if (dataCont == this)
                    shouldRun = true;
            }
            else
            {
                foreach (IIndicatorData ind in data.UI.AssemblyParts)
                {
                    if (ind.Data == this)
                    {
                        shouldRun = true;
                        break;
                    }
                }
            }

            if (shouldRun)
                DocumentAnalyzer.Instance.AnalyseNow(this);
        }

        /// <summary>
        /// Every view's proxy is told first that the editing is done. Each proxy then receives the
        /// number of locations the provider still holds, so the views show the count as it was left
        /// after the cancel.
        /// </summary>
        private void Interactor_UserCancelled(object sender, EventArgs e)
        {
            List<IInjectionLocationsProxyHelper> proxies = GetInjectionLocationProxies();

            foreach(IInjectionLocationsProxyHelper helper in proxies)
            {
                helper.RaiseDone();
            }

            int locationCount = mDataProvider.GetInjectionLocations().Item1.Length;

            foreach (IInjectionLocationsProxyHelper helper in proxies)
            {
                helper.RaiseInjectionLocationsChanged((uint)locationCount);
            }

            if (proxies != null)
            {
                proxies.Clear();
                proxies = null;
            }
        }

        /// <summary>
        /// Passes a location change on to the views and, unless it is asked to skip this, registers
        /// the change for re-analysis. For example, a LocationCount of -1 with SkipDocumentChanged
        /// false leaves the view counts untouched but still calls DocumentChanged.
        /// </summary>
        private void Interactor_LocationsChanged(object sender, EventArgs e)
        {
            var eventArgs = (e as EventArgs<LocationsChangeInfo>);

            // Update the proxy UIs accordingly
            if (eventArgs != null && eventArgs.Value.LocationCount >= 0)
            {
                LocationsChangeInfo eventData = eventArgs.Value;
                UpdateInjectionLocationsCount((uint)eventData.LocationCount);
            }

            if (eventArgs != null && eventArgs.Value.SkipDocumentChanged)
                return;

            // Without LocationsChangeInfo arguments the change is treated as an Inject change,
            // which NotifyChange handles by updating the existing model instead of rebuilding it.
            DocumentChangeType changeType;
            if(eventArgs != null)
            {
                LocationsChangeInfo eventValue = eventArgs.Value;
                changeType = eventValue.ChangeType;
            }
            else
            {
                changeType = DocumentChangeType.Inject;
            }

            DocumentChanged( changeType);
        }

        /// <summary>
        /// Assumes the provider returns an interactor; this handler is attached only for views
        /// where one was present.
        /// </summary>
        private void Engine_InjectionLocationsDone(object sender, EventArgs e)
        {
            this.mDataProvider.GetInjectionLocationInteractor().Finish();
        }

        private void Engine_MoveInjectionLocationsRequested(object sender, EventArgs e)
        {
            // Finish is called before the new mode starts, in the same way as the add and remove
            // handlers.
            IInjectionLocationInteractor interactor = this.mDataProvider.GetInjectionLocationInteractor();
            interactor.Finish();//Will send a LocationsChanged event only if necessary.
            interactor.MoveInjectionLocations();
        }

        private void Engine_RemoveInjectionLocationsRequested(object sender, EventArgs e)
        {
            IInjectionLocationInteractor interactor = this.mDataProvider.GetInjectionLocationInteractor();
            interactor.Finish();//Will send a LocationsChanged event only if necessary.
            interactor.RemoveInjectionLocations();
        }

        private void Engine_AddInjectionLocationsRequested(object sender, EventArgs e)
        {
            IInjectionLocationInteractor interactor = this.mDataProvider.GetInjectionLocationInteractor();
            interactor.Finish();//Will send a LocationsChanged event only if necessary.
            interactor.AddInjectionLocations();
        }

        private void Engine_ShowInjectionLocationsRequested(object sender, EventArgs<bool> e)
        {
            // Copies the provider's four arrays into the engine model: Item1 holds positions,
            // Item2 normals, and Item3 and Item4 the original positions and normals.
            Tuple<Vertex[], Vertex[], Vertex[], Vertex[]> locations = this.mDataProvider.GetInjectionLocations();
            if (this.mEngine != null &&
                this.mEngine.Model != null)
            {

                // Units must be set to the provider's units before ConvertInjectionUnits and set
                // to metres after it. Without the first step the conversion would start from the
                // wrong unit, and without the second a later conversion would scale the values
                // again.
                this.mEngine.Model.Units = this.mDataProvider.Units;
                this.mEngine.Model.InjectionLocations = locations.Item1;
                this.mEngine.Model.InjectionLocationNormals = locations.Item2;
                this.mEngine.Model.OriginalInjectionLocations = locations.Item3;
                this.mEngine.Model.OriginalInjectionNormals = locations.Item4;
                this.mEngine.Model.ConvertInjectionUnits(); // to the metres the analysed model is in
                this.mEngine.Model.Units = UnitLengthType.Metres;
            }

            // The count sent to the views comes from the provider's positions and is 0 when the
            // provider returns no tuple.
            UpdateInjectionLocationsCount((uint)(locations == null ? 0 : locations.Item1.Length));
            this.mDataProvider.GetInjectionLocationInteractor().ShowInjectionLocations(e.Value);
        }

        /// <summary>
        /// Once the document has been disposed the provider is null, and the close request is
        /// dropped.
        /// </summary>
        private void AnalysisDocument_CloseKrypton(object sender, EventArgs<IntPtr> e)
        {
            if (this.mDataProvider != null)
            {
                this.mDataProvider.CloseKrypton(e.Value);
            }
        }

        /// <summary>
        /// The configuration is reloaded before the change is registered. The Geometry change type
        /// means that when the change reaches NotifyChange, the model is rebuilt from the provider
        /// instead of being updated.
        /// </summary>
        private void AnalysisDocument_ReRunEngine(object sender, EventArgs e)
        {
            this.mEngine.ReloadConfig();
            DocumentChanged(DocumentChangeType.Geometry);
        }

        /// <summary>
        /// Unknown handles are ignored. Document-wide subscriptions are removed only when the last
        /// view goes, while the per-view subscriptions are removed every time.
        /// </summary>
        public void RemoveView(IntPtr aHWnd)
        {
            this.EnsureNotDisposed();

            // The injection and animation wiring is removed, and the assembly part list refreshed,
            // while the view is still in the dictionary, so both steps still reach it.
            if (this.DoesViewWithHWNDExist(aHWnd))
            {
                this.SynchronizeInjectionLocationWindowsHide(aHWnd);
                this.UpdateAssemblyPartsOfViews();

                IKryptonUI view = mViewControllers[aHWnd];

                mViewControllers.Remove(aHWnd);

                // After the removal, a view found under the same handle belongs to another
                // document of the assembly. In that case the UI is shared and is neither hidden
                // nor destroyed here.
                bool inAssemblyCached = true;
                IKryptonUI dummyUI = null;
                if (ParentAssembly == null || !TryGetViewControllerForHWND(aHWnd, out dummyUI))
                {
                    inAssemblyCached = false;
                }

                // Cleanup assembly stuff
                if (view.AssemblyParts != null)
                {
                    // The CurrentChanged subscription is kept until the last view of this document
                    // is gone.
                    if (mViewControllers.Count < 1)
                        view.AssemblyParts.CurrentChanged -= this.AssemblyParts_CurrentChanged;
                }

                // Hide the UI as it should no longer be displayed
                if (!inAssemblyCached)
                    view.HideUI();

                // These engine events serve all views, so they stay connected while at least one
                // view remains.
                if (mViewControllers.Count < 1)
                {
                    mEngine.IndicatorsUpdated -= this.Engine_IndicatorsUpdated;
                    mEngine.IoProblem -= this.Engine_IoProblem;
                }
                // The view's own handlers for help, dialogs, analysis requests, closing and
                // material mapping are removed in every case.
                mEngine.HelpRequested -= view.ShowHelp;
                mEngine.DialogRequested -= view.ShowDialog;
                view.UserRequestedAnalysis -= this.AnalysisDocument_OnUIRequestedAnalysis;
                view.CloseKrypton -= this.AnalysisDocument_CloseKrypton;
                view.SetMaterialMapping -= this.Kui_SetMaterialMappingRequested;
                view.ResetMaterialMapping -= this.Kui_ResetMaterialMappingRequested;
                view.LoadMaterialMapping -= this.Kui_LoadMaterialMappingRequested;
                view.RefreshMaterialMapping -= this.Kui_RefreshMaterialMappingRequested;
                view.ReRunEngine -= this.AnalysisDocument_ReRunEngine;

                view.GetUserFocus -= this.AnalysisDocument_GetUserFocus;

                if (mViewControllers.Count < 1)
                    mHighlightController.ActionRaised -= KryptonUI_HighlighterUsed;
                view.HighlightWindowClosed -= mHighlightController.OnHighlightReset;

                // Dispose of the UI if it is not shared with another document of the assembly
                if (!inAssemblyCached)
                    view.Destroy();

                // After the last view is gone, DocumentAnalyzer registrations no longer mark this
                // document out of date.
                if (mViewControllers.Count < 1)
                {
                    DocumentAnalyzer.Instance.Added -= this.Analyzer_DocumentRegistered;
                    DocumentAnalyzer.Instance.Ignored -= this.Analyzer_DocumentRegistered;
                }
            }
        }

        /// <summary>
        /// Returns a new list of the handles, so the caller can change it without affecting the
        /// dictionary.
        /// </summary>
        public void GetViews(out List<IntPtr> aViews)
        {
            this.EnsureNotDisposed();

            aViews = new List<IntPtr>();
            aViews.AddRange(mViewControllers.Keys);
        }

        /// <summary>
        /// Gets the UI object associated with a view owned HWND.
        /// </summary>
        /// <param name="lWnd"></param>
        /// <returns></returns>
        public IKryptonUI GetUI(IntPtr lWnd)
        {
            // An unknown handle gives null instead of an exception; ShowUI, HideUI and
            // SelectMaterial throw in that case.
            this.EnsureNotDisposed();

            if (mViewControllers.ContainsKey(lWnd))
            {
                return mViewControllers[lWnd];
            }
            
            return null;
        }

        /// <summary>
        /// Runs one analysis for a registered change. The AnalysisScope marks the run as started
        /// and completes it on every exit, including the early returns and the catch paths.
        /// </summary>
        public void NotifyChange(DocumentChangeType aChange)
        {
            using (new AnalysisScope(this))
            {
                try
                {          
                    // When the only objection is the material, the selector is first reloaded from
                    // the provider's id, which lets the check below pass once the provider accepts
                    // the material.
                    if (this.mDataProvider.HasSupportedData == UnsupportedDataReason.MATERIAL_IS_NOT_SUPPORTED)
                    {
                        string mat = mDataProvider.GetMaterial();

                        mat = UpdateMaterialAndUI(mat);
                    }

                    // Any remaining reason makes the data unavailable, and the run ends without
                    // analysis.
                    if (this.mDataProvider.HasSupportedData != UnsupportedDataReason.NO_REASON)
                    {
                        ScheduleDataUnavailable();
                        return;
                    }

                    // The highlight controller gets the engine's current model if it has none yet.
                    // A model built below replaces it.
                    if (mHighlightController.Model == null)
                        mHighlightController.Model = mEngine.Model;

                    string sCustomMaterial = mDataProvider.GetMaterial();

                    sCustomMaterial = UpdateMaterialAndUI(sCustomMaterial);

                    // When the material id matches this resource string, no branch runs and
                    // nothing is analysed; the scope still completes.
                    if (sCustomMaterial.ToLower() != StringResources.DecryptString(4897))
                    {
                        // Full is the default mode. The Material and Inject branches below switch
                        // it to Update or Injection.
                        MouldAnalyzer.AnalysisMode state = MouldAnalyzer.AnalysisMode.Full;

                        // A rebuild happens for any change other than Material or Inject, and also
                        // for those two when there is no model yet. For example, a Material change
                        // after a failed run, which leaves mEngine.Model null, builds a new model
                        // and analyses it in Full mode.
                        if ((aChange != DocumentChangeType.Material && aChange != DocumentChangeType.Inject) || mEngine.Model == null)
                        {
                            IModel model = new AnalysisModel();

                            Plastic cadPlastic = mMaterialSelector.Material as Plastic;
                            this.UseCustomMaterial(ref cadPlastic);
                            model.Plastic = cadPlastic;

                            model.Units = mDataProvider.Units;
                            model.CADLengthUnit = mDataProvider.DisplayLengthUnits;
                            model.CADMassUnits = mDataProvider.DisplayMassUnits;

                            Tuple<Vertex[], Vertex[], Vertex[], Vertex[]> locations = mDataProvider.GetInjectionLocations();
                            model.InjectionLocations = locations.Item1;
                            model.InjectionLocationNormals = locations.Item2;
                            model.OriginalInjectionLocations = locations.Item3;
                            model.OriginalInjectionNormals = locations.Item4;

                            model.DocumentName = mDataProvider.DocumentName;
                            model.PullDirectionLocation = mDataProvider.PullDirectionLocation;
                            model.PullDirectionVector = mDataProvider.PullDirectionVector;
                            // All host data is copied into the new model before the facets are
                            // read. The engine and highlight controller only receive the model
                            // after the facets have loaded.
                            model.OriginalModelTriangles = mDataProvider.OriginalModelTriangles;

                            // Update the model object with the facets; without them the model cannot be analysed.
                            if (!mDataProvider.GetFacets(model.FacetRep))
                            {
                                // Without facets the model cannot be analysed. The engine model is
                                // cleared, so the next change of any type takes the rebuild
                                // branch.
                                ScheduleDataUnavailable();
                                mEngine.Model = null;
                            }
                            else
                            {
                                // When the provider cannot supply area, volume, length and
                                // bounding box, they are computed from the facets.
                                if (!mDataProvider.GetGeometricAttribs(model.Attribs))
                                    UpdateModelGeometricData(model);

                                mEngine.Model = model;
                                mHighlightController.Model = model;
                            }

                            model = null;
                        }
                        else if (aChange == DocumentChangeType.Material)
                        {
                            // A material change keeps the existing geometry and only swaps the
                            // plastic, with the same custom-material override as in the rebuild
                            // branch.
                            state = MouldAnalyzer.AnalysisMode.Update;

                            if (mEngine.Model != null)
                            {
                                Plastic cadPlastic = mMaterialSelector.Material as Plastic;
                                this.UseCustomMaterial(ref cadPlastic);
                                mEngine.Model.Plastic = cadPlastic;
                            }
                        }
                        else if (aChange == DocumentChangeType.Inject)
                        {
                            // An Inject change refreshes the units and the four location arrays on
                            // the existing model. This branch is only reached when a model exists,
                            // because otherwise the rebuild branch is taken.
                            mEngine.Model.Units = mDataProvider.Units;
                            mEngine.Model.CADLengthUnit = mDataProvider.DisplayLengthUnits;
                            mEngine.Model.CADMassUnits = mDataProvider.DisplayMassUnits;

                            Tuple<Vertex[], Vertex[], Vertex[], Vertex[]> locations = mDataProvider.GetInjectionLocations();
                            mEngine.Model.InjectionLocations = locations.Item1;
                            mEngine.Model.InjectionLocationNormals = locations.Item2;
                            mEngine.Model.OriginalInjectionLocations = locations.Item3;
                            mEngine.Model.OriginalInjectionNormals = locations.Item4;
                            if (mHighlightController.Model == null)
                                mHighlightController.Model = mEngine.Model;

                            state = MouldAnalyzer.AnalysisMode.Injection;
                        }

                        if (mEngine.Model != null)
                        {
                            // The views receive the model's location count, or 0 when the model
                            // has no locations.
                            uint locationsCount = mEngine.Model.InjectionLocations != null ? (uint)mEngine.Model.InjectionLocations.Count : 0;
                            UpdateInjectionLocationsCount(locationsCount);

                            mEngine.DocumentName = mDataProvider.DocumentName;

                            // The provider is checked again because its state may have changed
                            // while the model was being built.
                            if (this.mDataProvider.HasSupportedData != UnsupportedDataReason.NO_REASON)
                            {
                                ScheduleDataUnavailable();
                                return;
                            }

                            // Any status other than Success clears the engine model, so the next
                            // change rebuilds from scratch. Success clears a previous
                            // out-of-memory state.
                            if (mEngine.Analyze(state) != MouldAnalyzer.AnalysisStatus.Success)
                            {
                                ScheduleDataUnavailable();
                                mEngine.Model = null;
                            }
                            else
                            {
                                this.IsOutOfMemory = false;
                            }
                        }
                    }
                }
                catch (Geometry.Exceptions.SolverOutOfMemoryException ex)
                {
                    // Both kinds of memory failure go to the same handler, which also switches
                    // automatic analysis off.
                    HandleOutOfMemorySituation(ex);
                }
                catch (OutOfMemoryException ex)
                {
                    HandleOutOfMemorySituation(ex);
                }
                catch (Exception e)
                {
                    // Any other failure is written to the trace, marks the data unavailable and
                    // drops the model.
                    Trace.WriteLine(e.Message, StringResources.DecryptString(4936));
                    this.ScheduleDataUnavailable();
                    
                    if (mEngine != null)
                        mEngine.Model = null;
                }
            }

            // This runs after the scope has ended. A provider that still reports a reason keeps
            // the views in the unavailable state.
            if (mDataProvider != null)
            {
                if (mDataProvider.HasSupportedData != UnsupportedDataReason.NO_REASON)
                {
                    ScheduleDataUnavailable();
                }
            }

            // A registration made while the run was in progress is still pending. The document is
            // marked out of date only now, because ScheduleDataOutOfDate returns without effect
            // while IsAnalysisRunning is true.
            if (DocumentAnalyzer.Instance.IsRegistered(this))
                ScheduleDataOutOfDate();
        }

        /// <summary>
        /// Once IsOutOfMemory is set, InvokeRaiseDataUnavailable reports FORCED_ANALYSIS instead of
        /// the provider's reason. The flag stays set until a later analysis succeeds.
        /// </summary>
        private void HandleOutOfMemorySituation(Exception e)
        {
            IsOutOfMemory = true;

            // The setting queried is the one for parts inside an assembly when the provider has a
            // parent assembly, and the one for single parts otherwise.
            bool inAssembly = mDataProvider != null && mDataProvider.ParentAssembly != null;
            if (IUIFactory.Settings.IsAutomaticAnalysisOn(inAssembly))
            {
                IUIFactory.Settings.SetAutomaticAnalysis(false);
                ShowLowMemoryMessage();
            }

            // Pending registrations are cleared so that no further queued analyses start after the
            // memory failure.
            DocumentAnalyzer.Instance.Clear();
            ScheduleDataUnavailable();

            if (mEngine != null)
                mEngine.Model = null;
        }

        private void ShowLowMemoryMessage()
        {
            if (mViewControllers == null || mViewControllers.Count <= 0)
                return;

            // The loop returns after the first view, so the message box appears once, whatever the
            // number of views.
            foreach (IKryptonUI ui in mViewControllers.Values)
            {
                ui.ShowMessageBox(Resources.LowMemorySwitchingToManualMode, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
        }

        /// <summary>
        /// Fallback used when the provider has no geometric attributes: area, volume and length
        /// come from the facet helper, and the bounding box from the facets.
        /// </summary>
        private static void UpdateModelGeometricData(IModel lModel)
        {
            double area = 0.0;
            double vol = 0.0;
            double len = 0.0;
            GeometricDataHelper.GetGeometricData(lModel.FacetRep, out area, out vol, out len);

            lModel.Attribs.Area = area;
            lModel.Attribs.Volume = vol;
            lModel.Attribs.Length = len;
            lModel.Attribs.BoundingBox = lModel.FacetRep.CalcBoundingBox();
        }

        /// <summary>
        /// Only registers the document with DocumentAnalyzer; the analysis itself happens later.
        /// The default change type is Geometry, which leads to a full model rebuild in
        /// NotifyChange.
        /// </summary>
        public void DocumentChanged(DocumentChangeType aChange = DocumentChangeType.Geometry)
        {
            this.EnsureNotDisposed();

            DocumentAnalyzer.Instance.Register(this, aChange);
        }

        private void InvokeRaiseDataUnavailable()
        {
            // With no subscribers the views are not updated either. The constructor subscribes the
            // highlight controller, so this early return only applies after Dispose has removed
            // that handler.
            if (DataUnavailable == null)
                return;

            // During a filling preview the views are left untouched, but the event below is still
            // raised.
            if (!SimulationDfmService.FillingPreview)
            {
                UnsupportedDataReason unsupportedReason = IsOutOfMemory ?
                    UnsupportedDataReason.FORCED_ANALYSIS : mDataProvider.HasSupportedData;

                mEngine.Document.UnsupportedDataReason = unsupportedReason;

                foreach (IKryptonUI ui in mViewControllers.Values)
                {
                    ui.SetRunResults(mEngine.Document);
                    ui.DataUnavailble(mEngine.Document);
                }
            }

            DataUnavailable(this, null);
        }

        /// <summary>
        /// Not gated on IsAnalysisRunning, unlike ScheduleDataOutOfDate, because it is also called
        /// from inside a running analysis.
        /// </summary>
        protected virtual void ScheduleDataUnavailable()
        {
            InvokeOnUIThread(new MethodInvoker(InvokeRaiseDataUnavailable));
        }

        private void InvokeRaiseDataOutofDate()
        {
            this.EnsureNotDisposed();

            // The highlight is cancelled with the transaction flag forced on and then restored,
            // the same sequence as in TurnOffHighlight.
            bool inTransaction = mHighlightController.TransactionInProgress;
            mHighlightController.TransactionInProgress = true;
            mHighlightController.CancelHighlight();
            mHighlightController.TransactionInProgress = inTransaction;

            if (!SimulationDfmService.FillingPreview)
            {
                // This data is now out of date.
                mEngine.Document.UnsupportedDataReason = mDataProvider.HasSupportedData;
                mEngine.Document.RefreshRequired = true;
                foreach (IKryptonUI ui in mViewControllers.Values)
                {
                    ui.SetRunResults(mEngine.Document);
                    ui.DataOutofDate(mEngine.Document);
                }
            }

            if (DataOutOfDate != null)
                DataOutOfDate(this, null);
        }

        protected virtual void ScheduleDataOutOfDate()
        {
            // Suppressed while an analysis is running. NotifyChange checks for pending
            // registrations again after its scope ends.
            if (IsAnalysisRunning)
                return; 

            InvokeOnUIThread(new MethodInvoker(InvokeRaiseDataOutofDate));
        }

        /// <summary>
        /// Returns false for a handle this document does not own.
        /// </summary>
        public bool IsKryptonUIVisible(IntPtr aHwnd)
        {
            this.EnsureNotDisposed();

            if (!DoesViewWithHWNDExist(aHwnd))
                return false;

            return mViewControllers[aHwnd].IsVisible;
        }

        /// <summary>
        /// Determines if any of the views for this
        /// document are visible.
        /// </summary>
        /// <returns>true if a view is visible, otherwise false</returns>
        public bool IsKryptonUIVisible()
        {
            this.EnsureNotDisposed();

            if (mViewControllers == null || mViewControllers.Count == 0)
            {
                return false;
            }

            foreach (IKryptonUI view in mViewControllers.Values)
            {
                if (view.IsVisible)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines if any of the views for this
        /// document have a modal dialog open.
        /// </summary>
        /// <returns>true if a view has a modal dialog open, otherwise false</returns>
        public bool HasModalDialogOpen()
        {
            this.EnsureNotDisposed();

            if (mViewControllers == null || mViewControllers.Count == 0)
            {
                return false;
            }

            foreach (IKryptonUI view in mViewControllers.Values)
            {
                if (view.HasModalDialogOpen)
                {
                    return true;
                }
            }

            return false;
        }

        public void ShowUI(IntPtr aHwnd)
        {
            this.EnsureNotDisposed();

            // An unknown handle throws InvalidOperationException. ShowAllUIs only passes handles
            // from the dictionary, so it never triggers this.
            if (!DoesViewWithHWNDExist(aHwnd))
                throw new System.InvalidOperationException(StringResources.DecryptString(5003));

            mViewControllers[aHwnd].ShowUI();
        }

        public void ShowAllUIs()
        {
            this.EnsureNotDisposed();

            foreach (IntPtr handle in mViewControllers.Keys)
            {
                ShowUI(handle);
            }
        }

        public void HideUI(IntPtr aHwnd)
        {
            this.EnsureNotDisposed();

            if (!DoesViewWithHWNDExist(aHwnd))
                throw new System.InvalidOperationException(StringResources.DecryptString(5003));

            mViewControllers[aHwnd].HideUI();
        }

        public void HideAllUIs()
        {
            this.EnsureNotDisposed();

            // The highlight is cancelled before the views are hidden. Unlike TurnOffHighlight, the
            // transaction flag is not forced here.
            mHighlightController.CancelHighlight();

            foreach (IntPtr handle in mViewControllers.Keys)
            {
                HideUI(handle);
            }
        }

        public void RefreshUIs()
        {
            this.EnsureNotDisposed();

            foreach (IKryptonUI view in mViewControllers.Values)
            {
                view.RefreshUI(mEngine.Document);
            }
        }

        public void RefreshViews()
        {
            UpdateAssemblyPartsOfViews();
        }

        /// <summary>
        /// Collects the analysis documents of all parts of the parent assembly and
        /// hands them to the views of this document.
        /// </summary>
        private void UpdateAssemblyPartsOfViews()
        {
            // Does nothing outside an assembly, which also keeps the AssemblyParts getter from
            // throwing.
            IAssembly assembly = ParentAssembly;
            if (assembly == null || assembly.Count <= 0)
                return;

            List<IIndicatorData> inIndicators = new List<IIndicatorData>();

            ISimulationDFM sim = ISimulationDFMFactory.GetInstance(null, null, null);
            foreach (IDataProvider provider in assembly)
            {
                AnalysisDocument doc = sim.GetManagedDoc(provider.Document, provider) as AnalysisDocument;
                if (doc != null && doc.mEngine != null)
                {
                    // The list is filtered for duplicates, so each part's engine document appears
                    // once even if the assembly repeats a provider.
                    if (!inIndicators.Contains(doc.mEngine.Document))
                        inIndicators.Add(doc.mEngine.Document);
                }
            }

            // The collection is refilled in place and assigned to every view, so all views of this
            // document share one list of parts.
            IAssemblyData data = AssemblyParts;
            data.SetContent(inIndicators);
            foreach (IKryptonUI ui in mViewControllers.Values)
            {
                ui.AssemblyParts = data;
            }

        }

        /// <summary>
        /// The set of assembly parts shared by the views of this document.
        /// </summary>
        private IAssemblyData AssemblyParts
        {
            // Throws when there is no assembly. Otherwise it returns the collection already held
            // by the first view that has one, or a new empty collection when none does.
            get
            {
                if (ParentAssembly == null || ParentAssembly.Count <= 0)
                    throw new InvalidOperationException(StringResources.DecryptString(5060));

                foreach (IKryptonUI ui in mViewControllers.Values)
                {
                    if (ui.AssemblyParts != null)
                        return ui.AssemblyParts;
                }

                return new IndicatorDataCollection();
            }
        }

        private IAssembly ParentAssembly
        {
            get
            {
                IDataProvider dataProvider = mDataProvider;

                // The proxy is unwrapped because the parent assembly belongs to the underlying
                // provider. After Dispose the result is null.
                if (dataProvider is HiddenProxyForm)
                    dataProvider = (dataProvider as HiddenProxyForm).Provider;

                if (dataProvider == null) return null;

                return dataProvider.ParentAssembly;
            }
        }

        /// <summary>
        /// The view opens material selection for the engine document, as an API-initiated command.
        /// </summary>
        public void SelectMaterial(IntPtr aHwnd)
        {
            this.EnsureNotDisposed();

            if (!DoesViewWithHWNDExist(aHwnd))
                throw new System.InvalidOperationException(StringResources.DecryptString(5003));

            mViewControllers[aHwnd].SelectMaterial(mEngine.Document, CommandSource.API);    
        }

        /// <summary>
        /// Returns null when there are no results or no result locations, never an empty list. Each
        /// location is scaled from the engine's metres back to the provider's units.
        /// </summary>
        public IList<Vertex> GetInjectionLocations()
        {
            this.EnsureNotDisposed();

            if( this.mEngine == null || this.mEngine.Model == null || this.mEngine.Model.Results == null)
            {
                return null;
            }

            if (this.mEngine.Model.Results.InjectionLocations.Count <= 0)
                return null;

            // The engine works in metres; the host reads them in its own units
            double scale = 1.0 / Unit.CADToSILength(1.0, this.mDataProvider.Units);
            // scale is the reciprocal of one CAD unit in metres. For example, if CADToSILength
            // maps 1 unit to 0.001, scale is 1000 and a result at 0.05 m is returned as 50.
            return new List<Vertex>(this.mEngine.Model.Results.InjectionLocations).ConvertAll(v => AnalysisModel.Scale(v, scale));
        }

        /// <summary>
        /// Loads the plastic from the database and shows it in every view when the selector's id
        /// differs from the given id; this comparison is case-sensitive. The argument is returned
        /// unchanged either way.
        /// </summary>
        private string UpdateMaterialAndUI(string sCustomMaterial)
        {
            if (mMaterialSelector.Material == null || mMaterialSelector.Material.Id != sCustomMaterial)
            {
                Plastic plastic = Plastics.GetDB().GetPlastic(sCustomMaterial);
                mMaterialSelector.Material = plastic;

                foreach (IKryptonUI ui in mViewControllers.Values)
                    ui.AddPartMaterial(mEngine.Document.DocumentName, plastic);
                
                return sCustomMaterial;
            }

            return sCustomMaterial;
        }

        /// <summary>
        /// Runs on the proxy's thread when there is one. The views are enabled and shown as busy
        /// before AnalysisStarted fires, and the constructor connected that event to the highlight
        /// controller.
        /// </summary>
        private void InvokeRaiseAnalysisStarted()
        {
            this.EnsureNotDisposed();

            EnableViews();

            if (mEngine != null && mEngine.Document != null)
            {
                foreach (IKryptonUI ui in mViewControllers.Values)
                    ui.ShowAsBusy(mEngine.Document, true);
            }

            if (AnalysisStarted != null)
                AnalysisStarted(this, null);
        }

        protected virtual void StartAnalysis()
        {
            // The flag is set before any marshalling, so ScheduleDataOutOfDate is suppressed from
            // this point on, on any thread.
            IsAnalysisRunning = true;

            HiddenProxyForm proxy = mDataProvider as HiddenProxyForm;
            // Invoke is synchronous, so StartAnalysis returns only after the views have been
            // updated.
            if (proxy != null && proxy.InvokeRequired)
            {
                proxy.Invoke(new MethodInvoker(InvokeRaiseAnalysisStarted));
                return;
            }

            InvokeRaiseAnalysisStarted();
        }

        private void InvokeRaiseAnalysisCompleted()
        {
            this.EnsureNotDisposed();

            if (mEngine != null && mEngine.Document != null)
            {
                if (mHighlightController != null)
                {
                    // The highlight controller receives the new rules before the views stop
                    // showing as busy and before AnalysisCompleted is raised.
                    mHighlightController.OnRulesUpdated(mEngine, new EventArgs<RuleCollection>(mEngine.Document.Rules));
                }

                foreach (IKryptonUI ui in mViewControllers.Values)
                    ui.ShowAsBusy(mEngine.Document, false);
            }

            if (AnalysisCompleted != null)
                AnalysisCompleted(this, new EventArgs<RuleCollection>(mEngine.Document.Rules));
        }

        /// <summary>
        /// Runs the given method on the thread of the proxy form, if there is one,
        /// otherwise directly.
        /// </summary>
        private void InvokeOnUIThread(MethodInvoker method)
        {
            // Invoke blocks the caller until the method has run on the proxy's thread. Without a
            // proxy, or when already on that thread, the method runs directly.
            HiddenProxyForm proxy = mDataProvider as HiddenProxyForm;
            if (proxy != null && proxy.InvokeRequired)
            {
                proxy.Invoke(method);
                return;
            }

            method();
        }

        protected virtual void CompleteAnalysis()
        {
            // The flag is cleared before the completion is raised, so handlers of
            // AnalysisCompleted may schedule an out-of-date notification again.
            IsAnalysisRunning = false;
            InvokeOnUIThread(new MethodInvoker(InvokeRaiseAnalysisCompleted));
        }

        /// <summary>
        /// Views without an injection proxy are left out, so the list may be empty.
        /// </summary>
        private List<IInjectionLocationsProxyHelper> GetInjectionLocationProxies()
        {
            List<IInjectionLocationsProxyHelper> proxies = new List<IInjectionLocationsProxyHelper>();

            foreach (IKryptonUI ui in mViewControllers.Values)
            {
                IInjectionLocationsProxyHelper helper = ui.InjectionLocationsProxy;
                if (helper != null)
                    proxies.Add(helper);
            }

            return proxies;
        }

        /// <summary>
        /// Every view that has an injection proxy receives the same count.
        /// </summary>
        private void UpdateInjectionLocationsCount(uint locationCount)
        {
            List<IInjectionLocationsProxyHelper> proxies = GetInjectionLocationProxies();

            foreach (IInjectionLocationsProxyHelper helper in proxies)
            {
                helper.RaiseInjectionLocationsChanged(locationCount);
            }

            if (proxies != null)
            {
                proxies.Clear();
                proxies = null;
            }
        }

        public void TurnOffHighlight()
        {
            this.EnsureNotDisposed();

            // The caller's transaction flag is saved, forced to true while the highlight is
            // cancelled, and then restored.
            bool inTransaction = mHighlightController.TransactionInProgress;
            mHighlightController.TransactionInProgress = true;
            mHighlightController.CancelHighlight();
            mHighlightController.TransactionInProgress = inTransaction;
        }

        /// <summary>
        /// Updates the units of the model from the data provider and recalculates the rule states.
        /// </summary>
        public void RecalcRulesMessages()
        {
            // Without a model nothing happens. After Dispose mEngine is null, so the provider,
            // which is null by then, is not read. Only the rule states are recalculated; no new
            // analysis is started.
            if (mEngine != null )
            {
                if(mEngine.Model != null)
                {
                    mEngine.Model.Units = mDataProvider.Units;
                    mEngine.Model.CADLengthUnit = mDataProvider.DisplayLengthUnits;
                    mEngine.Model.CADMassUnits = mDataProvider.DisplayMassUnits;

                    mEngine.UpdateRuleStates();
                }
            }
        }

        /// <summary>
        /// Passes a focus request of a view on to the listeners of GetFocus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AnalysisDocument_GetUserFocus(object sender, EventArgs<UserFocusInfo> e)
        {
            // The original sender is passed on, so GetFocus listeners see the view or proxy that
            // asked for focus rather than this document.
            if (this.GetFocus != null)
            {
                this.GetFocus(sender, e);
            }
        }

        /// <summary>
        /// Synchronized flag telling whether the last analysis ran out of memory
        /// </summary>
        private bool IsOutOfMemory
        {
            // Reads and writes go through mLockIsOutOfMemory because the analysis path and the UI
            // path both use the flag.
            get
            {
                lock (mLockIsOutOfMemory)
                    return mIsOutOfMemory;
            }
            set
            {
                lock (mLockIsOutOfMemory)
                    mIsOutOfMemory = value;
            }
        }

        /// <summary>
        /// Marks the document as analysing for the lifetime of a using statement.
        /// </summary>
        private class AnalysisScope : IDisposable
        {
            /// <summary>
            /// The document whose run this scope brackets.
            /// </summary>
            private readonly AnalysisDocument mDoc;

            public AnalysisScope(AnalysisDocument aDoc)
            {
                mDoc = aDoc;
                
                // Creating the scope starts the run, so it must be created at the top of the using
                // statement that contains the analysis.
                mDoc.StartAnalysis();
            }

            public void Dispose()
            {
                // The run is completed only while the engine and provider still exist. If the
                // document was disposed during the run, IsAnalysisRunning stays true and
                // AnalysisCompleted is not raised.
                if (mDoc.mEngine != null &&
                    mDoc.mDataProvider != null)
                {
                    mDoc.CompleteAnalysis();
                }

                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
