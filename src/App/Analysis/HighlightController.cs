/*
 * Drives part highlighting and animation for one data provider. Rule actions, rule updates and UI
 * requests (play, loop, pause, stop, finished-part views) arrive through public handlers, are
 * moved onto the HiddenProxyForm's thread when needed, and end in calls on the provider's
 * IHighlighter. The CurrentState setter moves between four HighlightState values, does the
 * teardown between modes and raises StateChanged. currentAction holds the highlighted rule action
 * and its NeedResume flag, which lets Resume and ApplyRules restore a highlight after rules
 * change. Defining TRACE keeps WriteTrace output regardless of build settings.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Windows.Forms;

using CLRTools;

using Geometry;

using Krypton;
using Krypton.Rules;


namespace App.Analysis
{
    internal class HighlightController
    {
        /// <summary>
        /// Supplies the IHighlighter and, when it is a HiddenProxyForm, the thread that handlers
        /// are marshalled to.
        /// </summary>
        private readonly Krypton.IDataProvider dataProvider;
        private Krypton.IModel model;
        /// <summary>
        /// Normally changed through CurrentState so teardown and StateChanged happen; Resume,
        /// ClearPartState and OnRuleSelected write it directly to set a starting point without
        /// those side effects.
        /// </summary>
        private HighlightState state;
        /// <summary>
        /// Only stored here and passed on to IHighlighter.StopHighlighting.
        /// </summary>
        private bool transactionInProgress;

        private EventHandler<CLRTools.EventArgs<System.Windows.Forms.UserControl>> viewCreated;
        private EventHandler<CLRTools.EventArgs<HighlightState>> stateChanged;
        private EventHandler<CLRTools.EventArgs<uint>> frameChanged;
        private EventHandler<CLRTools.EventArgs<Krypton.Rules.ActionId>> actionRaised;
        private EventHandler<CLRTools.EventArgs<Krypton.Rules.ActionId>> actionCompleted;

        private EventHandler animationFinished;

        /// <summary>
        /// Cleared with Store(null) during normal use; only Release sets the field itself to null.
        /// </summary>
        private ActionId currentAction = new ActionId();
        /// <summary>
        /// Set by OnSuspendChanged; while true, ApplyRules only drops a pending resume and Resume
        /// does not return to Idle.
        /// </summary>
        private bool suspended;

        public HighlightController(Krypton.IDataProvider provider)
        {
            dataProvider = provider;

            currentAction.Store(null);

            // Every controller stays in the static list until Release removes it.
            instances.Add(this);

            TransactionInProgress = false;
        }

        /// <summary>
        /// Shared by all controllers; a controller never released stays referenced here.
        /// </summary>
        private static List<HighlightController> instances = new List<HighlightController>();

        public bool TransactionInProgress
        {
            get { return transactionInProgress; }
            set { transactionInProgress = value; }
        }

        public event EventHandler<CLRTools.EventArgs<System.Windows.Forms.UserControl>> ViewCreated
        {
            // Lock-free subscribe: the combined delegate is swapped in only if the field still
            // holds the delegate it was built from; otherwise the loop retries with the newer
            // value, so concurrent subscribers are not lost.
            add
            {
                EventHandler<CLRTools.EventArgs<UserControl>> previous;
                EventHandler<CLRTools.EventArgs<UserControl>> current = viewCreated;
                do
                {
                    previous = current;
                    EventHandler<CLRTools.EventArgs<UserControl>> updated = previous + value;
                    current = System.Threading.Interlocked.CompareExchange(ref viewCreated,
                                                                           updated,
                                                                           previous);
                } while( current != previous );
            }

            // Removal uses the same retry loop, so a concurrent subscribe or unsubscribe is not
            // overwritten.
            remove
            {
                EventHandler<CLRTools.EventArgs<UserControl>> previous;
                EventHandler<CLRTools.EventArgs<UserControl>> current = viewCreated;
                do
                {
                    previous = current;
                    EventHandler<CLRTools.EventArgs<UserControl>> updated = previous - value;
                    current = System.Threading.Interlocked.CompareExchange(ref viewCreated,
                                                                           updated,
                                                                           previous);
                } while( current != previous );
            }
        }

        public Krypton.IModel Model
        {
            get
            {
                // A missing model is only traced; the caller still gets null.
                if( model == null )
                {
                    WriteTrace( StringResources.DecryptString( 1650 ) );
                }

                return model;
            }

            set { model = value; }
        }

        private HighlightState CurrentState
        {
            get { return state; }
            set
            {
                bool changed = true;

                // Setting the current value only skips the StateChanged event; for any state but
                // Idle the teardown below still runs, e.g. Active to Active stops the current
                // highlight before a new one is applied.
                if( state == value )
                {
                    changed = false;

                    if( state == HighlightState.Idle )
                    {
                        return;
                    }
                }

                // From Idle there is nothing to tear down, so entering any state from Idle only
                // records it and raises StateChanged.
                if( state != HighlightState.Idle )
                {
                    // Leaving or re-entering Animating stops the highlighter's animation, detaches
                    // frame forwarding and raises AnimationFinished before highlights are handled.
                    if( state == HighlightState.Animating )
                    {
                        IHighlighter highlighter = GetHighlighter( false );

                        if( highlighter != null )
                        {
                            highlighter.StopAnimation();
                            highlighter.FrameChanged -= RaiseFrameChanged;
                        }

                        RaiseAnimationFinished( this, null );
                    }

                    // Idle and Paused clear the highlight. Active and Animating keep it uncleared
                    // unless the previous state was Paused: Active to Animating passes false,
                    // Paused to Active passes true.
                    switch( value )
                    {
                        case HighlightState.Idle:
                        case HighlightState.Paused:
                            StopHighlighting( true );
                            break;

                        default:
                            {
                                if( state != HighlightState.Paused )
                                {
                                    StopHighlighting( false );
                                    break;
                                }
                            }

                            StopHighlighting( true );

                            break;
                    }
                }

                // state is assigned only after the teardown, so OnActionRaised, reached through
                // StopHighlighting, still sees the old state when it checks for Animating.
                if( changed )
                {
                    state = value;

                    OnStateChanged();
                }
            }
        }

        public event EventHandler<CLRTools.EventArgs<HighlightState>> StateChanged
        {
            // Same compare-exchange subscription loop as ViewCreated.
            add
            {
                EventHandler<CLRTools.EventArgs<HighlightState>> previous;
                EventHandler<CLRTools.EventArgs<HighlightState>> current = stateChanged;
                do
                {
                    previous = current;
                    EventHandler<CLRTools.EventArgs<HighlightState>> updated = previous + value;
                    current = System.Threading.Interlocked.CompareExchange(ref stateChanged,
                                                                           updated,
                                                                           previous);
                } while( current != previous );
            }

            remove
            {
                EventHandler<CLRTools.EventArgs<HighlightState>> previous;
                EventHandler<CLRTools.EventArgs<HighlightState>> current = stateChanged;
                do
                {
                    previous = current;
                    EventHandler<CLRTools.EventArgs<HighlightState>> updated = previous - value;
                    current = System.Threading.Interlocked.CompareExchange(ref stateChanged,
                                                                           updated,
                                                                           previous);
                } while( current != previous );
            }
        }

        public event EventHandler<CLRTools.EventArgs<uint>> FrameChanged
        {
            add
            {
                EventHandler<CLRTools.EventArgs<uint>> previous;
                EventHandler<CLRTools.EventArgs<uint>> current = frameChanged;
                do
                {
                    previous = current;
                    EventHandler<CLRTools.EventArgs<uint>> updated = previous + value;
                    current = System.Threading.Interlocked.CompareExchange(ref frameChanged,
                                                                           updated,
                                                                           previous);
                } while( current != previous );
            }

            remove
            {
                EventHandler<CLRTools.EventArgs<uint>> previous;
                EventHandler<CLRTools.EventArgs<uint>> current = frameChanged;
                do
                {
                    previous = current;
                    EventHandler<CLRTools.EventArgs<uint>> updated = previous - value;
                    current = System.Threading.Interlocked.CompareExchange(ref frameChanged,
                                                                           updated,
                                                                           previous);
                } while( current != previous );
            }
        }

        protected virtual void OnStateChanged()
        {
            if( stateChanged != null )
            {
                // Reports CurrentState, which by now holds the new value.
                stateChanged( this, new CLRTools.EventArgs<HighlightState>( CurrentState ) );
            }
        }

        public event EventHandler<CLRTools.EventArgs<Krypton.Rules.ActionId>> ActionRaised
        {
            add
            {
                EventHandler<CLRTools.EventArgs<ActionId>> previous;
                EventHandler<CLRTools.EventArgs<ActionId>> current = actionRaised;
                do
                {
                    previous = current;
                    EventHandler<CLRTools.EventArgs<ActionId>> updated = previous + value;
                    current = System.Threading.Interlocked.CompareExchange(ref actionRaised,
                                                                           updated,
                                                                           previous);
                } while( current != previous );
            }

            remove
            {
                EventHandler<CLRTools.EventArgs<ActionId>> previous;
                EventHandler<CLRTools.EventArgs<ActionId>> current = actionRaised;
                do
                {
                    previous = current;
                    EventHandler<CLRTools.EventArgs<ActionId>> updated = previous - value;
                    current = System.Threading.Interlocked.CompareExchange(ref actionRaised,
                                                                           updated,
                                                                           previous);
                } while( current != previous );
            }
        }

        public event EventHandler<CLRTools.EventArgs<Krypton.Rules.ActionId>> ActionCompleted
        {
            add
            {
                EventHandler<CLRTools.EventArgs<ActionId>> previous;
                EventHandler<CLRTools.EventArgs<ActionId>> current = actionCompleted;
                do
                {
                    previous = current;
                    EventHandler<CLRTools.EventArgs<ActionId>> updated = previous + value;
                    current = System.Threading.Interlocked.CompareExchange(ref actionCompleted,
                                                                           updated,
                                                                           previous);
                } while( current != previous );
            }

            remove
            {
                EventHandler<CLRTools.EventArgs<ActionId>> previous;
                EventHandler<CLRTools.EventArgs<ActionId>> current = actionCompleted;
                do
                {
                    previous = current;
                    EventHandler<CLRTools.EventArgs<ActionId>> updated = previous - value;
                    current = System.Threading.Interlocked.CompareExchange(ref actionCompleted,
                                                                           updated,
                                                                           previous);
                } while( current != previous );
            }
        }

        protected virtual void OnActionRaised( HighlightAction action )
        {
            if( actionRaised != null )
            {
                actionRaised( this, new CLRTools.EventArgs<ActionId>( currentAction ) );
            }

            // With no resume pending, completion is announced unless an animation is running;
            // ActionCompleted receives a fresh ActionId carrying only RuleId and UserText.
            if( !currentAction.NeedResume )
            {
                if( state == HighlightState.Animating )
                {
                    return;
                }

                ActionId action_id = new ActionId();
                action_id.RuleId = currentAction.RuleId;
                action_id.UserText = currentAction.UserText;

                if( actionCompleted != null )
                {
                    actionCompleted( this, new CLRTools.EventArgs<ActionId>( action_id ) );
                }

                action_id = null;
            }
        }

        private IHighlighter GetHighlighter( bool create )
        {
            if( dataProvider == null )
            {
                // Every highlighter access goes through here; a null result is traced and each
                // caller returns early on it.
                WriteTrace( StringResources.DecryptString( 1703 ) );
                return null;
            }

            // create decides whether the provider may build a highlighter; paths that only stop,
            // pause or query an existing view pass false so they never create one.
            IHighlighter highlighter = dataProvider.GetHighlighter( false,
                                                                    create );

            if( highlighter == null )
            {
                WriteTrace( StringResources.DecryptString( 1835 ) );
            }

            return highlighter;
        }

        private bool InvokeRequired
        {
            get
            {
                // True only when the provider is a HiddenProxyForm and the caller is off that
                // form's thread; any other provider runs handlers on the calling thread.
                if( dataProvider == null )
                {
                    return false;
                }

                HiddenProxyForm proxyForm = dataProvider as HiddenProxyForm;

                if( proxyForm == null )
                {
                    return false;
                }

                return proxyForm.InvokeRequired;
            }
        }

        /// <summary>
        /// Control.Invoke blocks until the delegate has run on the form's thread. When no invoke is
        /// required nothing runs here, which is why each public handler checks InvokeRequired
        /// itself and otherwise calls directly.
        /// </summary>
        private void InvokeOnOwner( System.Delegate method )
        {
            if( dataProvider != null )
            {
                if( dataProvider is HiddenProxyForm )
                {
                    HiddenProxyForm proxyForm = dataProvider as HiddenProxyForm;

                    if( proxyForm.InvokeRequired )
                    {
                        proxyForm.Invoke( method );
                    }
                }
            }
        }

        public void HandleRuleAction( RuleActionEventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    ApplyRuleAction( args );
                }
                ) );
            }
            else
            {
                ApplyRuleAction( args );
            }
        }

        private void ApplyRuleAction( RuleActionEventArgs args )
        {
            try
            {
                // Anything other than a HighlightAction with details turns highlighting off.
                HighlightAction action = args.Value as HighlightAction;

                if( action == null || action.Details == null )
                {
                    WriteTrace( StringResources.DecryptString( 1934 ) );

                    CurrentState = HighlightState.Idle;
                    return;
                }

                // Receiving the action already stored acts as a toggle and switches the highlight
                // off, unless a resume is pending; then the flag is cleared and the action is
                // highlighted again.
                if( currentAction.IsSameAction( action ) )
                {
                    if( currentAction.NeedResume )
                    {
                        currentAction.NeedResume = false;
                    }
                    else
                    {
                        WriteTrace( StringResources.DecryptString( 1934 ) );

                        CurrentState = HighlightState.Idle;
                        return;
                    }
                }

                WriteTrace( StringResources.DecryptString( 1991 ) );

                // Going to Active tears down the previous highlight first; through
                // StopHighlighting this also clears currentAction unless a resume is pending, so
                // the new action is stored afterwards.
                CurrentState = HighlightState.Active;

                IHighlighter highlighter = GetHighlighter( true );

                if( highlighter == null )
                {
                    return;
                }

                // Stored before Highlight and OnActionRaised so that the raised events report the
                // new action.
                currentAction.Store( action );

                highlighter.Highlight( action.Details,
                                       action.ResultType );

                OnActionRaised( action );
            }
            catch( System.Exception exception )
            {
                // Exceptions are traced and swallowed; whatever state was set above stays.
                WriteTrace( StringResources.DecryptString( 2054 ) + exception.Message );
            }
        }

        private void CancelOtherHighlights()
        {
            foreach( HighlightController controller in instances )
            {
                if( controller != this )
                {
                    if( controller.CurrentState != HighlightState.Idle )
                    {
                        controller.CancelHighlight();
                    }
                }
            }
        }

        private void StopHighlighting( bool clear )
        {
            try
            {
                WriteTrace( StringResources.DecryptString( 2175 ) );

                // With no highlighter, nothing is stopped and currentAction is kept.
                IHighlighter highlighter = GetHighlighter( false );

                if( highlighter == null )
                {
                    return;
                }

                // finished is 0 while a resume is pending and 1 otherwise.
                int finished = currentAction.NeedResume ? 0 : 1;

                highlighter.StopHighlighting( clear, finished, TransactionInProgress );

                // A pending resume keeps the stored action so ApplyRuleAction can recognise and
                // restore it; otherwise the action is cleared and the events report an empty
                // action.
                if( !currentAction.NeedResume )
                {
                    currentAction.Store( null );
                    OnActionRaised( null );
                }
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 2240 ) + exception.Message );
            }
        }

        public void CancelHighlight( object sender,
                                     System.EventArgs args )
        {
            CancelHighlight();
        }

        /// <summary>
        /// Returns to Idle on the owner thread, which stops any animation and clears the highlight
        /// through the CurrentState setter.
        /// </summary>
        public void CancelHighlight()
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    ResetHighlight();
                }
                ) );
            }
            else
            {
                ResetHighlight();
            }
        }

        private void ResetHighlight()
        {
            WriteTrace( StringResources.DecryptString( 2386 ) );
            CurrentState = HighlightState.Idle;
        }

        public void OnResumeRequested( object sender, System.EventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    Resume( sender, args );
                }
                ) );
            }
            else
            {
                Resume( sender, args );
            }
        }

        private void Resume( object sender, System.EventArgs args )
        {
            // Records whether a highlight was showing; StopHighlighting, reached below through the
            // setter, then keeps currentAction for it.
            currentAction.NeedResume = ( CurrentState == HighlightState.Active );

            MouldAnalyzer.AnalysisMode analyzerMode = MouldAnalyzer.AnalysisMode.None;

            if( sender is MouldAnalyzer )
            {
                analyzerMode = ( sender as MouldAnalyzer ).Mode;
            }

            // In filling preview, when analyzerMode equals default(AnalysisMode), the enum's zero
            // value, state is forced to Active without events so that the Idle assignment below
            // runs the teardown even if the controller was Idle.
            if( SimulationDfmService.FillingPreview &&
                analyzerMode == default( MouldAnalyzer.AnalysisMode ) )
            {
                state = HighlightState.Active;
            }

            // While suspended, the current state and its highlight are left alone.
            if( !suspended )
            {
                CurrentState = HighlightState.Idle;
            }

            // state returns to Active without an event, so the next ApplyRules call finds an
            // Active controller with a stored action and re-applies it.
            if( currentAction.NeedResume )
            {
                state = HighlightState.Active;
            }
        }

        public void OnRulesUpdated( object sender, CLRTools.EventArgs<RuleCollection> args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    ApplyRules( sender, args );
                }
                ) );
            }
            else
            {
                ApplyRules( sender, args );
            }
        }

        private void ApplyRules( object sender, CLRTools.EventArgs<RuleCollection> args )
        {
            // In filling preview, a complete model with at least one injection location gets its
            // facet results highlighted. The method then returns, skipping the per-rule lookup and
            // leaving state unchanged.
            if( SimulationDfmService.FillingPreview )
            {
                if( model != null )
                {
                    if( model.FacetRep != null && model.Mesh != null )
                    {
                        if( model.Results != null && model.Plastic != null
                            && model.InjectionLocations != null )
                        {
                            if( model.InjectionLocations.Count > 0 )
                            {
                                HighlightDetails details = new HighlightDetails( model.FacetRep,
                                                                                 model.Mesh,
                                                                                 model.Results,
                                                                                 model.Plastic );

                                IHighlighter highlighter = GetHighlighter( true );

                                if( highlighter != null )
                                {
                                    highlighter.Highlight( details,
                                                           VoxelResultType.Facet );
                                }

                                return;
                            }
                        }
                    }
                }
            }

            // Each failing condition below clears this flag; only an Active, unsuspended
            // controller with a valid stored action, a rule collection and a runnable rule that
            // still contains that action is re-highlighted.
            bool shouldHighlight = true;

            if( suspended )
            {
                currentAction.NeedResume = false;

                return;
            }
            else if( CurrentState == HighlightState.Idle )
            {
                shouldHighlight = false;
            }
            else if( CurrentState != HighlightState.Active )
            {
                shouldHighlight = false;
            }
            else if( !currentAction.IsValid() )
            {
                shouldHighlight = false;
            }

            // With the animation tree disabled will not have a RuleCollection.
            // Also stop the highlight when files are unloaded.
            //
            if( args == null ||
                args.Value == null )
            {
                shouldHighlight = false;
            }

            HighlightAction action = null;

            if( args != null && args.Value != null )
            {
                // The stored RuleId picks the rule out of the new collection.
                IRuleBase rule = args.Value.GetRule( currentAction.RuleId );

                if( rule == null )
                {
                    shouldHighlight = false;
                }

                if( rule != null )
                {
                    if( !rule.ShouldRun )
                    {
                        shouldHighlight = false;
                    }
                }

                // The action is looked for first as the rule's DefaultAction, then through every
                // action of every alert, stopping at the first match.
                if( shouldHighlight )
                {
                    if( currentAction.IsSameAction( rule.DefaultAction ) )
                    {
                        action = rule.DefaultAction as HighlightAction;
                    }
                    else if( rule.Alerts != null )
                    {
                        if( rule.Alerts.Count > 0 )
                        {
                            foreach( Alert alert in rule.Alerts )
                            {
                                for( uint index = 0;
                                         index < alert.ActionCount;
                                         ++index )
                                {
                                    if( currentAction.IsSameAction( alert.GetAction( index ) ) )
                                    {
                                        action = alert.GetAction( index ) as HighlightAction;
                                        break;
                                    }
                                }

                                if( action != null )
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // With no match the stored action is cleared and the controller goes Idle, which
            // removes the highlight.
            if( !shouldHighlight || action == null )
            {
                currentAction.Store( null );
                CurrentState = HighlightState.Idle;
                return;
            }

            // Re-entering through HandleRuleAction passes the same action again. ApplyRuleAction
            // highlights it only while NeedResume is set, as Resume leaves it; otherwise it treats
            // the call as a repeat and turns highlighting off.
            HandleRuleAction( new RuleActionEventArgs( action ) );
        }

        public void OnPartChanged( object sender, System.EventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    ClearPartState( sender, args );
                }
                ) );
            }
            else
            {
                ClearPartState( sender, args );
            }
        }

        private void ClearPartState( object sender, System.EventArgs args )
        {
            WriteTrace( StringResources.DecryptString( 2505 ) );

            // In filling preview, state is forced to Active so the Idle assignment runs the
            // teardown even if the controller was already Idle.
            if( SimulationDfmService.FillingPreview )
            {
                state = HighlightState.Active;
            }

            CurrentState = HighlightState.Idle;

            // The model is dropped after the teardown; play, loop and part-view requests then
            // trace and go Idle until a new Model is set.
            model = null;
        }

        private void WriteTrace( string text )
        {
            // Every message is written under the same category string from StringResources.
            System.Diagnostics.Trace.WriteLine( text,
                                                StringResources.DecryptString( 2586 ) );
        }

        /// <summary>
        /// Raised by the CurrentState setter when Animating is left, and through the animation
        /// action's Finished event.
        /// </summary>
        public event System.EventHandler AnimationFinished
        {
            add
            {
                animationFinished += value;
            }
            remove
            {
                animationFinished -= value;
            }
        }

        private void RaiseAnimationFinished( object sender, System.EventArgs args )
        {
            if( animationFinished != null )
            {
                animationFinished.Invoke( sender, args );
            }
        }

        public void OnAnimationRequested( object sender,
                                          CLRTools.AnimationEventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    PlayAnimation( sender, args );
                }
                ) );
            }
            else
            {
                PlayAnimation( sender, args );
            }
        }

        private void PlayAnimation( object sender,
                                    CLRTools.AnimationEventArgs args )
        {
            try
            {
                WriteTrace( StringResources.DecryptString( 2621 ) );

                // Mesh, Results and FacetRep are required; Plastic is not among the checks and is
                // passed on as it is.
                if( model == null ||
                    model.Mesh == null ||
                    model.Results == null ||
                    model.FacetRep == null )
                {
                    WriteTrace( StringResources.DecryptString( 2668 ) );
                    CurrentState = HighlightState.Idle;
                    return;
                }

                // Entering Animating ends any static highlight through the setter: from Active the
                // highlight is stopped without clearing, from Paused it is cleared.
                if( CurrentState != HighlightState.Animating )
                {
                    CurrentState = HighlightState.Animating;
                }

                // create highlight details
                //
                HighlightDetails details = new HighlightDetails( model.FacetRep,
                                                                 model.Mesh,
                                                                 model.Results,
                                                                 model.Plastic );

                // The animation is drawn into the canvas collections and view handle supplied with
                // the request.
                details.DefaultCanvas = args.Collections;
                details.ViewHandle = args.ViewHandle;

                IHighlighter highlighter = GetHighlighter( true );

                if( highlighter == null )
                {
                    return;
                }

                IAnimationAction animationAction = highlighter.GetAnimationAction();

                // Removing before adding leaves exactly one subscription of each handler however
                // often playback is started.
                if( animationAction != null )
                {
                    animationAction.Finished -= new System.EventHandler( RaiseAnimationFinished );
                    animationAction.Terminated -= new System.EventHandler( StopAnimation );
                    animationAction.Finished += new System.EventHandler( RaiseAnimationFinished );
                    animationAction.Terminated += new System.EventHandler( StopAnimation );
                }

                // A frame number of 0 or more shows only that frame, cast to uint; a negative
                // number plays the whole animation and forwards frame changes to FrameChanged.
                if( args.AnimationFrame >= 0 )
                {
                    // Only show the single frame.
                    //
                    highlighter.ShowAnimationFrame( details,
                                                    ( uint )args.AnimationFrame );
                }
                else
                {
                    highlighter.FrameChanged -= new EventHandler<CLRTools.EventArgs<uint>>( RaiseFrameChanged );
                    highlighter.FrameChanged += new EventHandler<CLRTools.EventArgs<uint>>( RaiseFrameChanged );

                    highlighter.PlayAnimation( details );
                }
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 2769 ) + exception.Message );
            }
        }

        private void RaiseFrameChanged( object sender,
                                        CLRTools.EventArgs<uint> args )
        {
            if( frameChanged != null )
            {
                // Passes the original sender through rather than this controller.
                frameChanged( sender, args );
            }
        }

        public void OnPauseRequested( object sender,
                                      System.EventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    PauseAnimation( sender, args );
                }
                ) );
            }
            else
            {
                PauseAnimation( sender, args );
            }
        }

        private void PauseAnimation( object sender,
                                     System.EventArgs args )
        {
            try
            {
                WriteTrace( StringResources.DecryptString( 2884 ) );

                IHighlighter highlighter = GetHighlighter( false );

                if( highlighter == null )
                {
                    return;
                }

                // Only the highlighter is paused; CurrentState stays Animating.
                highlighter.PauseAnimation();
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 2925 ) + exception.Message );
            }
        }

        public void OnStopRequested( object sender,
                                     System.EventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    StopAnimation( sender, args );
                }
                ) );
            }
            else
            {
                StopAnimation( sender, args );
            }
        }

        /// <summary>
        /// Undoes the Finished and Terminated subscriptions made by PlayAnimation and
        /// LoopAnimation, and never creates a highlighter.
        /// </summary>
        public void DetachAnimation( object sender, System.EventArgs args )
        {
            IHighlighter highlighter = GetHighlighter( false );

            if( highlighter == null )
            {
                return;
            }

            IAnimationAction animationAction = highlighter.GetAnimationAction();

            if( animationAction != null )
            {
                animationAction.Finished -= new System.EventHandler( RaiseAnimationFinished );
                animationAction.Terminated -= new System.EventHandler( StopAnimation );
            }
        }

        private void StopAnimation( object sender,
                                    System.EventArgs args )
        {
            // Also wired to the animation's Terminated event; outside Animating it does nothing.
            if( CurrentState != HighlightState.Animating )
            {
                return;
            }

            try
            {
                WriteTrace( StringResources.DecryptString( 3042 ) );

                IHighlighter highlighter = GetHighlighter( false );

                if( highlighter == null )
                {
                    return;
                }

                highlighter.StopAnimation();
                highlighter.FrameChanged -= new EventHandler<CLRTools.EventArgs<uint>>(RaiseFrameChanged);

                DetachAnimation( this, null );
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 3085 ) + exception.Message );
            }

            // Reached after a caught exception, but not when no highlighter was found, since that
            // return leaves the method first. From Animating, the setter stops the animation
            // again, raises AnimationFinished and clears the highlight.
            CurrentState = HighlightState.Idle;
        }

        public void OnLoopRequested( object sender,
                                     CLRTools.ControlColEventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    LoopAnimation( sender, args );
                }
                ) );
            }
            else
            {
                LoopAnimation( sender, args );
            }
        }

        private void LoopAnimation( object sender,
                                    CLRTools.ControlColEventArgs args )
        {
            try
            {
                WriteTrace( StringResources.DecryptString( 3204 ) );

                if( model == null ||
                    model.FacetRep == null ||
                    model.Mesh == null ||
                    model.Results == null )
                {
                    WriteTrace( StringResources.DecryptString( 3245 ) );
                    CurrentState = HighlightState.Idle;
                    return;
                }

                // Prepared like PlayAnimation; args.BtnChecked is handed to the highlighter's
                // LoopAnimation with frame forwarding attached.
                if( CurrentState != HighlightState.Animating )
                {
                    CurrentState = HighlightState.Animating;
                }

                HighlightDetails details = new HighlightDetails( model.FacetRep,
                                                                 model.Mesh,
                                                                 model.Results,
                                                                 model.Plastic );

                details.DefaultCanvas = args.Collections;
                details.ViewHandle = args.ViewHandle;

                IHighlighter highlighter = GetHighlighter( true );

                if( highlighter == null )
                {
                    return;
                }

                IAnimationAction animationAction = highlighter.GetAnimationAction();

                if( animationAction != null )
                {
                    animationAction.Finished -= new System.EventHandler( RaiseAnimationFinished );
                    animationAction.Terminated -= new System.EventHandler( StopAnimation );
                    animationAction.Finished += new System.EventHandler( RaiseAnimationFinished );
                    animationAction.Terminated += new System.EventHandler( StopAnimation );
                }

                highlighter.FrameChanged -= new EventHandler<CLRTools.EventArgs<uint>>(RaiseFrameChanged);
                highlighter.FrameChanged += new EventHandler<CLRTools.EventArgs<uint>>(RaiseFrameChanged);

                highlighter.LoopAnimation( details,
                                           args.BtnChecked );
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 3318 ) + exception.Message );
            }
        }

        public void OnHaltRequested( object sender,
                                     System.EventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    HaltAnimation( sender, args );
                }
                ) );
            }
            else
            {
                HaltAnimation( sender, args );
            }
        }

        private void HaltAnimation( object sender,
                                    System.EventArgs args )
        {
            // Behaves like StopAnimation apart from its trace text; Release also calls it.
            if( CurrentState != HighlightState.Animating )
            {
                return;
            }

            try
            {
                IHighlighter highlighter = GetHighlighter( false );

                if( highlighter == null )
                {
                    return;
                }

                highlighter.StopAnimation();
                highlighter.FrameChanged -= new EventHandler<CLRTools.EventArgs<uint>>(RaiseFrameChanged);

                DetachAnimation( this, null );
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 3450 ) + exception.Message );
            }

            // As in StopAnimation, a missing highlighter returns before this line and leaves the
            // state as it was.
            CurrentState = HighlightState.Idle;
        }

        public void OnRefreshRequested( object sender,
                                        System.EventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    RefreshPartView();
                }
                ) );
            }
            else
            {
                RefreshPartView();
            }
        }

        private void RefreshPartView()
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    // Shows the finished-part view as a standalone control; the null arguments are
                    // never read because inScene is false.
                    ShowFinishedPartView( null, null, false );
                }
                ) );
            }
            else
            {
                ShowFinishedPartView( null, null, false );
            }
        }

        public void OnSceneRequested( object sender,
                                      CLRTools.ControlColEventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    ShowFinishedPartView( sender, args, true );
                }
                ) );
            }
            else
            {
                ShowFinishedPartView( sender, args, true );
            }
        }

        public bool PartViewAllowed
        {
            get
            {
                // May create the highlighter just to ask whether the finished-part view is
                // allowed; returns false when none is available.
                IHighlighter highlighter = GetHighlighter( true );

                if( highlighter != null )
                {
                    return highlighter.FPVAllowed;
                }

                return false;
            }
        }

        private void ShowFinishedPartView( object sender,
                                           CLRTools.ControlColEventArgs args,
                                           bool inScene )
        {
            try
            {
                WriteTrace( StringResources.DecryptString( 3580 ) );

                // Note the part could have been removed
                //
                if( model == null ||
                    model.Mesh == null ||
                    model.Results == null ||
                    model.FacetRep == null )
                {
                    WriteTrace( StringResources.DecryptString( 3645 ) );
                    CurrentState = HighlightState.Idle;
                    return;
                }

                // Entering Paused clears highlights and, coming from Animating, stops the
                // animation first.
                if( CurrentState != HighlightState.Paused )
                {
                    CurrentState = HighlightState.Paused;
                }

                // create highlight details
                //
                HighlightDetails details = new HighlightDetails( model.FacetRep,
                                                                 model.Mesh,
                                                                 model.Results,
                                                                 model.Plastic );

                // Only a scene request supplies a canvas and view handle; the standalone path
                // leaves them unset.
                if( inScene )
                {
                    details.DefaultCanvas = args.Collections;
                    details.ViewHandle = args.ViewHandle;
                }

                IHighlighter highlighter = GetHighlighter( true );

                if( highlighter == null )
                {
                    return;
                }

                if( inScene )
                {
                    highlighter.CreateFinishedPartViewScene( details,
                                                             true );
                }
                else
                {
                    // The standalone view comes back as a UserControl and is published through
                    // ViewCreated.
                    UserControl control = highlighter.CreateFinishedPartViewScene( details,
                                                                                   false );

                    if( viewCreated != null )
                    {
                        viewCreated( this,
                                     new CLRTools.EventArgs<UserControl>( control ) );
                    }
                }
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 3764 ) + exception.Message );
            }
        }

        public void OnMaterialRequested( object sender,
                                         System.EventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    ShowMaterial( sender, args );
                }
                ) );
            }
            else
            {
                ShowMaterial( sender, args );
            }
        }

        private void ShowMaterial( object sender,
                                   System.EventArgs args )
        {
            try
            {
                // These finished-part commands pass false, so they act only on a highlighter that
                // already exists, and any exception is traced and swallowed.
                IHighlighter highlighter = GetHighlighter( false );

                if( highlighter != null )
                {
                    highlighter.ShowMaterialProperties();
                }
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 3898 ) + exception.Message );
            }
        }

        public void OnSaveImageRequested( object sender,
                                          System.EventArgs args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    SaveImage( sender, args );
                }
                ) );
            }
            else
            {
                SaveImage( sender, args );
            }
        }

        private void SaveImage( object sender,
                                System.EventArgs args )
        {
            try
            {
                IHighlighter highlighter = GetHighlighter( false );

                if( highlighter != null )
                {
                    highlighter.SaveFinishedPartImage();
                }
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 4044 ) + exception.Message );
            }
        }

        public void OnDefectsRequested( object sender,
                                        CLRTools.EventArgs<bool> args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    ShowDefects( sender, args );
                }
                ) );
            }
            else
            {
                ShowDefects( sender, args );
            }
        }

        private void ShowDefects( object sender,
                                  CLRTools.EventArgs<bool> args )
        {
            try
            {
                IHighlighter highlighter = GetHighlighter( false );

                if( highlighter != null )
                {
                    highlighter.HighlightFinishedPartDefects( args.Value );
                }
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 4174 ) + exception.Message );
            }
        }

        public void OnEnvironmentRequested( object sender,
                                            CLRTools.EventArgs<bool> args )
        {
            if( InvokeRequired )
            {
                InvokeOnOwner( new MethodInvoker( delegate ()
                {
                    ShowEnvironment( sender, args );
                }
                ) );
            }
            else
            {
                ShowEnvironment( sender, args );
            }
        }

        private void ShowEnvironment( object sender,
                                      CLRTools.EventArgs<bool> args )
        {
            try
            {
                IHighlighter highlighter = GetHighlighter( false );

                if( highlighter != null )
                {
                    highlighter.ShowFinishedPartEnvironment( args.Value );
                }
            }
            catch( System.Exception exception )
            {
                WriteTrace( StringResources.DecryptString( 4320 ) + exception.Message );
            }
        }

        internal void OnHighlightReset( object sender,
                                        System.EventArgs args )
        {
            // A pending resume keeps the stored action across the reset.
            if( !currentAction.NeedResume )
            {
                currentAction.Store( null );
            }

            CurrentState = HighlightState.Idle;
        }

        public void OnRuleSelected( object sender,
                                    CLRTools.EventArgs<ActionId> args )
        {
            // args.Value must be non-null; only RuleId and UserText are copied into currentAction.
            currentAction.RuleId = args.Value.RuleId;
            currentAction.UserText = args.Value.UserText;

            if( currentAction.RuleId == null ||
                currentAction.RuleId == "" )
            {
                // state is written directly, so no teardown runs and StateChanged is not raised;
                // only ActionRaised reports the selection.
                state = HighlightState.Idle;
            }
            else
            {
                state = HighlightState.Active;
            }

            if( actionRaised != null )
            {
                actionRaised( this, new CLRTools.EventArgs<ActionId>( currentAction ) );
            }
        }

        public void OnSuspendChanged( object sender,
                                      CLRTools.EventArgs<bool> args )
        {
            // Read by ApplyRules and Resume.
            suspended = args.Value;
        }

        public void Release()
        {
            // The halt only acts while Animating; StopHighlighting then stops the highlight and
            // clears it.
            HaltAnimation( this, null );
            StopHighlighting( true );

            // The controller then drops its model, action and all subscribers; currentAction is
            // null afterwards, so no further calls may be made on it.
            instances.Remove( this );

            model = null;
            currentAction = null;

            actionCompleted = null;
            animationFinished = null;
            actionRaised = null;
            stateChanged = null;
            frameChanged = null;
        }

        /// <summary>
        /// Stored as a byte; Idle is 0, so a new controller's state field starts as Idle.
        /// </summary>
        public enum HighlightState : byte
        {
            Idle = 0,
            Active = 1,
            Animating = 2,
            Paused = 3,
        }
    }
}
