/*
 * Runs a moulding analysis over a model and writes the resulting indicator scores into an
 * IndicatorModel document. Analyze builds the rule set once, then PrepareModel converts units,
 * builds the mesh if needed, runs the mould inspectors, builds the voxel strip and hands the model
 * to the rules. After that, CalculateScores averages the rule results per indicator and caps each
 * average by any dominant rule. While Analyze runs, Document.Running is held true by a
 * RunningScope. Rule actions, injection-location requests and animation requests are re-raised as
 * events with this analyzer as sender. Reset drops the model, the rule manager and every
 * subscriber, so the next Analyze rebuilds the rules from scratch.
 */
using System;

namespace App.Analysis
{
    internal class MouldAnalyzer
    {
        /// <summary>
        /// Set by the caller through Model and cleared by Reset; Analyze reports Failed while it is
        /// null.
        /// </summary>
        private Krypton.IModel model;
        private readonly IndicatorModel document;
        /// <summary>
        /// Null until InitializeRules first runs, and null again after Reset; its null state is
        /// what tells InitializeRules to build the rules and tells ReloadConfig to do nothing.
        /// </summary>
        private Krypton.Rules.Manager ruleManager;
        /// <summary>
        /// Holds the mode of the latest Analyze call; it stays None until Analyze is first called.
        /// </summary>
        private MouldAnalyzer.AnalysisMode mode = MouldAnalyzer.AnalysisMode.None;
        /// <summary>
        /// Axis along which UpdateVoxelStrip builds the strip; a Full run replaces it with the
        /// direction InspectMould picks, and other modes reuse the last value or the Z default.
        /// </summary>
        private Geometry.Axis pullDirection = Geometry.Axis.Z;
        /// <summary>
        /// Length estimate passed to the strip builder, kept between runs; it starts at 1 and is
        /// replaced by the measured length after each strip build.
        /// </summary>
        private double totalLength = 1;

        /// <summary>
        /// The wrapped IndicatorModel later receives the rule collection and the three scores.
        /// </summary>
        public MouldAnalyzer(IChangeableDocument changeableDocument)
        {
            document = new IndicatorModel(changeableDocument);
        }

        public Krypton.IModel Model
        {
            get { return model; }
            set { model = value; }
        }

        public IndicatorModel Document
        {
            get { return document; }
        }

        public Geometry.Axis PullDirection
        {
            get { return pullDirection; }
            set { pullDirection = value; }
        }

        /// <summary>
        /// Write-only; it forwards the name straight to the wrapped document.
        /// </summary>
        public string DocumentName
        {
            set { document.DocumentName = value; }
        }

        public MouldAnalyzer.AnalysisMode Mode
        {
            get { return mode; }
        }

        /// <summary>
        /// Detaches this analyzer from the manager's load and save problems before dropping the
        /// manager, then nulls every event so no earlier listener is called after a reset.
        /// </summary>
        public void Reset()
        {
            model = null;
            if (ruleManager != null)
            {
                ruleManager.SaveProblem -= OnIoProblem;
                ruleManager.LoadProblem -= OnIoProblem;
                ruleManager = null;
            }
            RuleEvaluated = null;
            IoProblem = null;
            HighlightRequested = null;
            ResultsRequested = null;
            HelpRequested = null;
            InjectionAdjustRequested = null;
            ShowInjectionLocationsRequested = null;
            AddInjectionLocationsRequested = null;
            RemoveInjectionLocationsRequested = null;
            MoveInjectionLocationsRequested = null;
            InjectionLocationsDone = null;
            AnimationRequested = null;
            AnimationPlayRequested = null;
            AnimationPauseRequested = null;
            AnimationStopRequested = null;
            AnimationLoopRequested = null;
            AnimationHaltRequested = null;
            DialogRequested = null;
            ProcessStarting = null;
            StatusChanged = null;
            IndicatorsUpdated = null;
            Preparing = null;
            Skipped = null;
            Prepared = null;
            Scoring = null;
            Scored = null;
        }

        /// <summary>
        /// Adds rules from the factory for four indicator types, in a fixed order, into one
        /// collection. Rules of the Processability type are added and run during scoring, but
        /// CalculateScores has no case that adds them to a score.
        /// </summary>
        private void InitializeRules()
        {
            if (ruleManager != null)
                return;

            var rules = new Krypton.Rules.RuleCollection();

            foreach (var rule in Krypton.Rules.RuleFactory.CreateAllRules(Krypton.IndicatorType.Manufacturability))
            {
                rules.Add(rule, Krypton.IndicatorType.Manufacturability);
            }

            foreach (var rule in Krypton.Rules.RuleFactory.CreateAllRules(Krypton.IndicatorType.Cost))
            {
                rules.Add(rule, Krypton.IndicatorType.Cost);
            }

            foreach (var rule in Krypton.Rules.RuleFactory.CreateAllRules(Krypton.IndicatorType.Sustainability))
            {
                rules.Add(rule, Krypton.IndicatorType.Sustainability);
            }

            foreach (var rule in Krypton.Rules.RuleFactory.CreateAllRules(Krypton.IndicatorType.Processability))
            {
                rules.Add(rule, Krypton.IndicatorType.Processability);
            }

            // Each rule gets a help action as its default, and every action's Execute goes through
            // HandleRuleAction, which turns it into one of this class's events.
            foreach (Krypton.Rules.IRuleBase rule in rules)
            {
                rule.DefaultAction = new Krypton.Rules.ShowHelpAction(rule, rule.Name, rule.Description);
                rule.DefaultAction.Execute = HandleRuleAction;
            }

            ruleManager = new Krypton.Rules.Manager(rules);
            // The problem handlers are attached before ReloadConfig so that a failure while
            // loading the configuration already reaches IoProblem.
            ruleManager.LoadProblem += OnIoProblem;
            ruleManager.SaveProblem += OnIoProblem;
            ReloadConfig();
            document.Rules = rules;
        }

        /// <summary>
        /// Does nothing before the rules exist; otherwise it reloads the rule configuration and
        /// reinitialises the shared data-range manager.
        /// </summary>
        public void ReloadConfig()
        {
            if (ruleManager == null)
                return;

            ruleManager.LoadConfig();
            Krypton.Rules.DataRangeManager.GetManager().Init();
        }

        public MouldAnalyzer.AnalysisStatus Analyze(MouldAnalyzer.AnalysisMode analysisMode)
        {
            // The scope sets Document.Running for the whole body and clears it on exit, including
            // when an exception leaves the method.
            using (new RunningScope(this))
            {
                // ProcessStarting fires before the mode is stored and before the rules are built,
                // so listeners see the previous Mode value.
                Raise(ProcessStarting);
                mode = analysisMode;

                // Initialize Rules
                InitializeRules();

                // No model, nothing to do.
                if (Model == null)
                {
                    // Failed is raised inside the running scope, so listeners still see
                    // Document.Running as true, unlike Success further down.
                    Raise(StatusChanged, AnalysisStatus.Failed);
                    return AnalysisStatus.Failed;
                }

                // Only InvalidOperationException counts as a cancellation, and PrepareModel throws
                // it when mesh creation gives no mesh; any other exception propagates out of
                // Analyze with no StatusChanged.
                try
                {
                    // Convert units and/or create mesh
                    Raise(Preparing);
                    PrepareModel(analysisMode);
                    Raise(Prepared);
                }
                catch (InvalidOperationException)
                {
                    Raise(StatusChanged, AnalysisStatus.Cancelled);
                    return AnalysisStatus.Cancelled;
                }

                // In filling-preview mode no rule is run or scored, Skipped fires in place of
                // Scoring and Scored, and IndicatorsUpdated is not raised below.
                if (!SimulationDfmService.FillingPreview)
                {
                    Raise(Scoring);
                    CalculateScores();
                    Raise(Scored);
                }
                else
                {
                    Raise(Skipped);
                }
            }


            // Success fires after the scope is disposed, so Document.Running is already false for
            // its listeners.
            Raise(StatusChanged, AnalysisStatus.Success);

            if (!SimulationDfmService.FillingPreview)
            {
                Raise(IndicatorsUpdated, document);
            }

            return AnalysisStatus.Success;
        }

        /// <summary>
        /// The order of steps matters: units come first, the mesh is needed by the inspectors and
        /// the strip, and InspectMould picks the pull direction that UpdateVoxelStrip then uses.
        /// </summary>
        protected void PrepareModel(MouldAnalyzer.AnalysisMode analysisMode)
        {
            // Convert model to mm
            ConvertUnits(analysisMode);

            // Create Mesh
            if (analysisMode == MouldAnalyzer.AnalysisMode.Full || model.Mesh == null)
            {
                // Full mode always rebuilds the mesh; Update, Injection and None reuse the
                // existing mesh and build one only when none is present.
                if (!CreateMesh())
                    throw new InvalidOperationException();
            }

            // Inspection runs only in Full mode outside filling preview; in other modes each rule
            // keeps whatever AnalysisInput the last Full run gave it, if any.
            if (!SimulationDfmService.FillingPreview && analysisMode == MouldAnalyzer.AnalysisMode.Full)
            {
                // Rules
                InspectMould();
            }

            // Injection, Plastic and VoxelStrip
            UpdateVoxelStrip();

            // Hand the model to the rules
            if (!SimulationDfmService.FillingPreview)
            {
                // Every rule receives the current model, and injection rules also receive the
                // results that UpdateVoxelStrip has just replaced.
                foreach (IModelRule rule in ruleManager)
                {
                    rule.Model = model;
                    Krypton.Rules.IInjectionRule injectionRule = rule as Krypton.Rules.IInjectionRule;
                    if (injectionRule != null)
                    {
                        injectionRule.VoxelMeshResults = model.Results;
                    }
                }
            }
        }

        /// <summary>
        /// Maps each injection location to a surface voxel, builds the voxel strip along
        /// PullDirection, measures it, and rebuilds it once if the measured length is far from the
        /// estimate.
        /// </summary>
        private void UpdateVoxelStrip()
        {
            // Injection location
            System.Collections.Generic.IList<Geometry.MeshCoord> injectionVoxels = new CLRTools.Collections.PagedList<Geometry.MeshCoord>();

            if (model.InjectionLocations != null && model.InjectionLocations.Count > 0)
            {
                // Find a proper surface voxel, user input data might not be good.
                for (int i = 0; i < model.InjectionLocations.Count; i++)
                {
                    Geometry.MeshCoord meshCoord = new Geometry.MeshCoord();
                    // A location that GetMeshCoord cannot place on the mesh is dropped without
                    // notice, so injectionVoxels can be shorter than InjectionLocations.
                    if (model.Mesh.GetMeshCoord(model.InjectionLocations[i], ref meshCoord))
                    {
                        // The found coordinate is moved to a surface voxel, because the coordinate
                        // the user gave may lie off the part surface.
                        meshCoord = model.Mesh.FindSurfaceCoord(meshCoord);
                        injectionVoxels.Add(meshCoord);
                    }
                }
            }


            CLRTools.DebugJobTimer timer = new CLRTools.DebugJobTimer(@"Create Voxel Strip");
            timer.Start(@" Construct Voxel Strip");
            var stripBuilder = new StripBuilder(model.Mesh, model.Plastic);
            // The first build uses the length kept from the previous run, or 1 on the first run,
            // as its estimate.
            var voxelStrip = stripBuilder.BuildVoxelStrip(PullDirection, injectionVoxels, totalLength);
            timer.Stop();
            // Rebuild the strip when its measured length differs by more than 10%
            using (var measurement = new VolumeMeasurement(model))
            {
                measurement.Measure(voxelStrip);
                double newTotalLength = measurement.TotalLength;
                // The difference is taken relative to the sum of both lengths. For example, old 1
                // and new 1.5 give 0.5 / 2.5 = 0.2, so the strip is rebuilt; old 100 and new 120
                // give 20 / 220 ≈ 0.09, so it is kept. If both lengths are 0, the ratio is NaN,
                // the test is false and no rebuild happens.
                if (Math.Abs((newTotalLength - totalLength) / (newTotalLength + totalLength)) > 0.1)
                {
                    timer.Start(@" Construct Voxel Strip");
                    voxelStrip = stripBuilder.BuildVoxelStrip(PullDirection, injectionVoxels, newTotalLength);
                    measurement.Measure(voxelStrip);
                    timer.Stop();
                }
                // Only one rebuild is tried; the latest measurement becomes the estimate for the
                // next run whether or not it is now close.
                totalLength = measurement.TotalLength;
            }

            // Copy results to Krypton Data.
            model.Results = voxelStrip.Results;
            // The strip results replace model.Results, and both the raw locations and the voxels
            // they were mapped to are attached so rules can use either.
            model.Results.InjectionLocations = model.InjectionLocations;
            model.Results.InjectionVoxels = injectionVoxels;
        }

        /// <summary>
        /// Returns false when the factory gives no mesh, which PrepareModel turns into a
        /// cancellation.
        /// </summary>
        private bool CreateMesh()
        {
            Model.Mesh = new Geometry.MeshFactory().CreateMesh(Model.FacetRep);
            return Model.Mesh != null;
        }

        /// <summary>
        /// Runs the undercut, draft, thickness and optional knife-edge inspectors plus a
        /// cooling-time calculation, collects the outputs in one MeshModel, and gives that
        /// MeshModel to every rule that consumes mesh sources.
        /// </summary>
        private void InspectMould()
        {
            // Evaluate rules
            var measurements = new MeshModel();

            var ruleTimer = new CLRTools.DebugJobTimer(@"Rule Timer");

            // Set UseKnifeEdge stage
            bool useKnifeEdge = true;
            foreach (IModelRule rule in ruleManager)
                if (rule.Id == Krypton.Rules.RuleIds.KnifeEdge)
                {
                    useKnifeEdge = rule.ShouldRun;
                    break;
                }

            ruleTimer.Start(@" Inspectors");
            // initialize all for proper error reporting...
            using (var mouldInspect = Geometry.Inspectors.MouldingInspectorsFactory.Create(Model.Mesh, Model.FacetRep))
            {
                // Undercut
                mouldInspect.InspectUndercuts();
                // Undercut percentages are kept for all three axes because the pull-direction
                // inspector chooses its direction from them.
                measurements.XUndercutPercent = mouldInspect.UndercutPercent(Geometry.Axis.X);
                measurements.YUndercutPercent = mouldInspect.UndercutPercent(Geometry.Axis.Y);
                measurements.ZUndercutPercent = mouldInspect.UndercutPercent(Geometry.Axis.Z);

                var pullInspector = Geometry.Inspectors.PullDirectionInspectorFactory.Create(Model.Mesh, measurements.XUndercutPercent, measurements.YUndercutPercent, measurements.ZUndercutPercent);
                // This overwrites the PullDirection property, which UpdateVoxelStrip reads later
                // in the same PrepareModel call.
                PullDirection = pullInspector.GetPullDirection();
                measurements.PullDirection = PullDirection;

                // Undercut voxels and low-draft triangles are collected only for the chosen
                // direction, while percentages are kept for every axis.
                measurements.UndercutVoxels = mouldInspect.GetUndercutVoxels(measurements.PullDirection);

                // Draft
                mouldInspect.InspectDraftAngle();
                measurements.XLowDraftPercent = mouldInspect.GetLowDraftAnglePrecentage(Geometry.Axis.X);
                measurements.YLowDraftPercent = mouldInspect.GetLowDraftAnglePrecentage(Geometry.Axis.Y);
                measurements.ZLowDraftPercent = mouldInspect.GetLowDraftAnglePrecentage(Geometry.Axis.Z);

                measurements.LowDraftTriangles = mouldInspect.GetLowDraftTriangles(PullDirection);

                // Thickness
                mouldInspect.InspectThickness();
                measurements.ExtremeThinVoxels = mouldInspect.GetExtermeThinVoxels();
                measurements.ExtremeThickVoxels = mouldInspect.GetExtremeThickVoxels();
                measurements.TooThinVoxels = mouldInspect.GetTooThinVoxels();
                measurements.TooThickVoxels = mouldInspect.GetTooThickVoxels();
                measurements.FarTooThinVoxels = mouldInspect.GetFarTooThinVoxels();
                measurements.FarTooThickVoxels = mouldInspect.GetFarTooThickVoxels();

                // Knife Edge - if used.
                if (useKnifeEdge)
                {
                    // When the knife-edge step is skipped, KnifeEdgeVoxels is left unset on the
                    // measurements.
                    mouldInspect.InspectKnifeEdges();
                    measurements.KnifeEdgeVoxels = mouldInspect.GetKnifeEdges();
                }
            }

            // Cooling time
            var coolingTimeCalculator = new CoolingTimeCalculator(Model.Mesh, Model.Plastic);
            coolingTimeCalculator.UpdateThickness();
            measurements.MaximumCoolingTime = coolingTimeCalculator.MaximumCoolingTime;
            // Stop timer
            ruleTimer.Stop();

            // Process rules
            foreach (IModelRule rule in ruleManager)
            {
                // Only rules that implement IMeshSourcesConsumer receive the measurements; all
                // other rules are left as they are.
                IMeshSourcesConsumer consumer;
                if ((consumer = rule as IMeshSourcesConsumer) != null)
                    consumer.AnalysisInput = measurements;
            }
        }

        /// <summary>
        /// Units set to Metres or NotSet leave the model untouched. Full converts the model and the
        /// injection locations, Injection converts only the injection locations, and Update or None
        /// convert nothing. After any conversion Units reads Metres, so later runs return early;
        /// after an Injection run, a later Full run therefore leaves the model geometry as it is.
        /// </summary>
        private void ConvertUnits(MouldAnalyzer.AnalysisMode analysisMode)
        {
            if (model.Units == Geometry.UnitLengthType.Metres)
                return;   // already metres...


            if (model.Units != Geometry.UnitLengthType.NotSet)
            {
                if (analysisMode == MouldAnalyzer.AnalysisMode.Full)
                {
                    model.ConvertModelUnits();
                    model.ConvertInjectionUnits();
                    model.Units = Geometry.UnitLengthType.Metres;
                }

                else if (analysisMode == MouldAnalyzer.AnalysisMode.Injection)
                {
                    model.ConvertInjectionUnits();
                    model.Units = Geometry.UnitLengthType.Metres;
                }
            }
        }

        /// <summary>
        /// Calls IsValid on each rule that implements IValidatable and discards the returned
        /// values. It iterates the rule manager, so it must only be called once Analyze has built
        /// the rules.
        /// </summary>
        public void UpdateRuleStates()
        {
            foreach (IModelRule rule in ruleManager)
            {
                IValidatable ruleWrapper;
                if ((ruleWrapper = rule as IValidatable) != null)
                {
                    ruleWrapper.IsValid();
                }
            }
        }

        /// <summary>
        /// For each of Cost, Manufacturability and Sustainability, this averages the weighted value
        /// of every rule that runs with a positive weight, using integer division. The average is
        /// then capped by the smallest weighted value of any dominant rule. For example, Cost
        /// values 80, 60 (dominant) and 90 give 230 / 3 = 76, which is capped to 60. A type with no
        /// counted rule scores 0.
        /// </summary>
        protected void CalculateScores()
        {
            // The scores are zeroed first because they are built by addition below.
            document.Cost = document.Manufacturability = document.Sustainability = 0;

            uint countCost = 0, countManufacturability = 0, countSustain = 0;
            // UInt32.MaxValue marks that no dominant rule of that type has run, so no cap is
            // applied.
            uint minCost = UInt32.MaxValue, minManufacturability = UInt32.MaxValue, minSustain = UInt32.MaxValue;

            uint total = 0, ran = 0;

            foreach (IModelRule rule in ruleManager)
            {
                total++;
                // A rule that is set not to run, or whose Run returns false, is reported through
                // RuleEvaluated and adds nothing to the scores.
                if (rule.ShouldRun && rule.Run())
                {
                    if (rule.Weight > 0)
                    {
                        switch (ruleManager.Rules.GetType(rule))
                        {
                            case Krypton.IndicatorType.Cost:
                                countCost++;
                                // The product is truncated to uint; the same truncated value is
                                // added to the sum and compared for the dominant minimum.
                                document.Cost += (uint)(rule.IndicatorValue * rule.Weight);
                                if (rule.DominantValue)
                                    minCost = Math.Min(minCost, (uint)(rule.IndicatorValue * rule.Weight));
                                break;
                            case Krypton.IndicatorType.Manufacturability:
                                countManufacturability++;
                                document.Manufacturability += (uint)(rule.IndicatorValue * rule.Weight);
                                if (rule.DominantValue)
                                    minManufacturability = Math.Min(minManufacturability, (uint)(rule.IndicatorValue * rule.Weight));
                                break;
                            case Krypton.IndicatorType.Sustainability:
                                countSustain++;
                                document.Sustainability += (uint)(rule.IndicatorValue * rule.Weight);
                                if (rule.DominantValue)
                                    minSustain = Math.Min(minSustain, (uint)(rule.IndicatorValue * rule.Weight));
                                break;
                        }
                    }
                    ran++;
                }
                else
                    OnRuleEvaluated(rule);
            }

            if (countCost > 0)
            {
                document.Cost /= countCost;
                if (minCost < UInt32.MaxValue)
                    document.Cost = Math.Min(minCost, document.Cost);
            }
            if (countManufacturability > 0)
            {
                document.Manufacturability /= countManufacturability;
                if (minManufacturability < UInt32.MaxValue)
                    document.Manufacturability = Math.Min(minManufacturability, document.Manufacturability);
            }
            if (countSustain > 0)
            {
                document.Sustainability /= countSustain;
                if (minSustain < UInt32.MaxValue)
                    document.Sustainability = Math.Min(minSustain, document.Sustainability);
            }
        }

        #region Events

        /// <summary>
        /// Fires for each rule that is skipped or fails to run while scoring.
        /// </summary>
        public event Action<Krypton.Rules.IRuleBase> RuleEvaluated;

        /// <summary>
        /// Fires whenever the rule configuration cannot be loaded or saved.
        /// </summary>
        public event Krypton.Rules.Manager.IOProblemHandler IoProblem;

        /// <summary>
        /// Fires when a rule action requests a highlight.
        /// </summary>
        public event Krypton.Rules.RuleActionHandler HighlightRequested;

        /// <summary>
        /// Fires when a rule action requests its analysis results to be shown.
        /// </summary>
        public event Krypton.Rules.RuleActionHandler ResultsRequested;

        /// <summary>
        /// Fires when a rule action requests help for its rule.
        /// </summary>
        public event Action<Krypton.Rules.IRuleBase> HelpRequested;

        /// <summary>
        /// Fires when a rule wants to Adjust the Injection Locations.
        /// </summary>
        public event Krypton.Rules.RuleActionHandler InjectionAdjustRequested;

        /// <summary>
        /// Raised by HandleShowInjectionLocations with the incoming event arguments passed on
        /// unchanged.
        /// </summary>
        public event EventHandler<CLRTools.EventArgs<bool>> ShowInjectionLocationsRequested;

        public event EventHandler AddInjectionLocationsRequested;

        public event EventHandler RemoveInjectionLocationsRequested;

        public event EventHandler MoveInjectionLocationsRequested;

        public event EventHandler InjectionLocationsDone;

        public event Krypton.Rules.RuleActionHandler AnimationRequested;

        public event EventHandler<CLRTools.AnimationEventArgs> AnimationPlayRequested;

        public event EventHandler AnimationPauseRequested;

        public event EventHandler AnimationStopRequested;

        public event EventHandler<CLRTools.ControlColEventArgs> AnimationLoopRequested;

        public event EventHandler AnimationHaltRequested;

        public event Action<Krypton.Rules.ShowDialogAction> DialogRequested;

        /// <summary>
        /// Raised as the first thing Analyze does, before any check on the model.
        /// </summary>
        public event EventHandler ProcessStarting;

        /// <summary>
        /// Carries Failed when there is no model, Cancelled when the mesh cannot be built, and
        /// Success otherwise.
        /// </summary>
        public event Action<MouldAnalyzer, MouldAnalyzer.AnalysisStatus> StatusChanged;

        /// <summary>
        /// Carries the wrapped document, and only after a successful run outside filling preview.
        /// </summary>
        public event Action<MouldAnalyzer, KryptonUI.IIndicatorData> IndicatorsUpdated;

        /// <summary>
        /// During Analyze the lifecycle events fire in this order: Preparing, then Prepared, then
        /// either Scoring and Scored or Skipped.
        /// </summary>
        public event EventHandler Preparing;

        public event EventHandler Skipped;

        public event EventHandler Prepared;

        public event EventHandler Scoring;

        public event EventHandler Scored;
        #endregion

        #region Protected Methods

        /// <summary>
        /// Passes null as the EventArgs, so handlers must not read their second argument.
        /// </summary>
        private void Raise(System.EventHandler handler)
        {
            if (handler != null)
                handler(this, null);
        }

        private void Raise(System.Action<MouldAnalyzer, AnalysisStatus> handler, AnalysisStatus status)
        {
            if (handler != null)
                handler(this, status);
        }

        private void Raise(System.Action<MouldAnalyzer, KryptonUI.IIndicatorData> handler, KryptonUI.IIndicatorData indicators)
        {
            if (handler != null)
                handler(this, indicators);
        }

        /// <summary>
        /// Fires for a rule that is skipped or fails to run while scoring.
        /// </summary>
        protected virtual void OnRuleEvaluated(IModelRule rule)
        {
            if (RuleEvaluated != null)
                RuleEvaluated(rule);
        }

        /// <summary>
        /// Fires whenever the rule configuration cannot be loaded or saved.
        /// </summary>
        protected virtual void OnIoProblem(object sender, string message)
        {
            if (IoProblem != null)
                IoProblem(this, message);
        }

        /// <summary>
        /// The type checks run in order, so the first type that matches decides the event. Help
        /// passes only the rule, a dialog passes the action itself, and an action of any other type
        /// raises nothing.
        /// </summary>
        private void HandleRuleAction(Krypton.Rules.RuleActionEventArgs e)
        {
            if (e.Value is Krypton.Rules.ShowHelpAction)
                OnHelpRequested(e.Value.Rule);

            else if (e.Value is Krypton.Rules.ShowAnalysisResultsAction)
                OnResultsRequested(e);

            else if (e.Value is Krypton.Rules.AnimationAction)
                OnAnimationRequested(e);

            else if (e.Value is Krypton.Rules.HighlightAction)
                OnHighlightRequested(e);

            else if (e.Value is Krypton.Rules.AdjustInjectionLocationsAction)
                OnInjectionAdjustRequested(e);

            else if (e.Value is Krypton.Rules.ShowDialogAction)
                OnDialogRequested(e.Value as Krypton.Rules.ShowDialogAction);
        }
        /// <summary>
        /// Fires when a rule action requests help for its rule.
        /// </summary>
        protected virtual void OnHelpRequested(Krypton.Rules.IRuleBase rule)
        {
            if (HelpRequested != null)
                HelpRequested(rule);
        }

        /// <summary>
        /// Fires when a rule action requests a highlight.
        /// </summary>
        protected virtual void OnHighlightRequested(Krypton.Rules.RuleActionEventArgs e)
        {
            if (HighlightRequested != null)
                HighlightRequested(e);
        }

        /// <summary>
        /// Fires when a rule about to change the Injection Locations.
        /// </summary>
        protected virtual void OnInjectionAdjustRequested(Krypton.Rules.RuleActionEventArgs e)
        {
            if (InjectionAdjustRequested != null)
                InjectionAdjustRequested(e);
        }

        /// <summary>
        /// Fires when a rule action requests its analysis results to be shown.
        /// </summary>
        protected virtual void OnResultsRequested(Krypton.Rules.RuleActionEventArgs e)
        {
            if (ResultsRequested != null)
                ResultsRequested(e);
        }

        protected virtual void OnShowInjectionLocationsRequested(CLRTools.EventArgs<bool> e)
        {
            if (ShowInjectionLocationsRequested != null)
                ShowInjectionLocationsRequested(this, e);
        }
        protected virtual void OnAddInjectionLocationsRequested()
        {
            if (AddInjectionLocationsRequested != null)
                AddInjectionLocationsRequested(this, null);
        }

        protected virtual void OnRemoveInjectionLocationsRequested()
        {
            if (RemoveInjectionLocationsRequested != null)
                RemoveInjectionLocationsRequested(this, null);
        }

        protected virtual void OnMoveInjectionLocationsRequested()
        {
            if (MoveInjectionLocationsRequested != null)
                MoveInjectionLocationsRequested(this, null);
        }

        protected virtual void OnInjectionLocationsDone()
        {
            if (InjectionLocationsDone != null)
                InjectionLocationsDone(this, null);
        }


        /// <summary>
        /// These public handlers let this analyzer subscribe to other objects' events; each
        /// re-raises the request with the analyzer as sender and drops the incoming sender and
        /// arguments.
        /// </summary>
        public void HandleAddInjectionLocations(object sender, System.EventArgs e)
        {
            OnAddInjectionLocationsRequested();
        }

        public void HandleRemoveInjectionLocations(object sender, System.EventArgs e)
        {
            OnRemoveInjectionLocationsRequested();
        }

        public void HandleMoveInjectionLocations(object sender, System.EventArgs e)
        {
            OnMoveInjectionLocationsRequested();
        }

        public void HandleInjectionLocationsDone(object sender, System.EventArgs e)
        {
            OnInjectionLocationsDone();
        }

        public void HandleShowInjectionLocations(object sender, CLRTools.EventArgs<bool> e)
        {
            OnShowInjectionLocationsRequested(e);
        }
        protected virtual void OnAnimationRequested(Krypton.Rules.RuleActionEventArgs e)
        {
            if (AnimationRequested != null)
                AnimationRequested(e);
        }

        protected virtual void OnAnimationPlayRequested(CLRTools.AnimationEventArgs e)
        {
            if (AnimationPlayRequested != null)
                AnimationPlayRequested(this, e);
        }

        protected virtual void OnAnimationPauseRequested()
        {
            if (AnimationPauseRequested != null)
                AnimationPauseRequested(this, null);
        }

        protected virtual void OnAnimationStopRequested()
        {
            if (AnimationStopRequested != null)
                AnimationStopRequested(this, null);
        }

        protected virtual void OnAnimationLoopRequested(CLRTools.ControlColEventArgs e)
        {
            if (AnimationLoopRequested != null)
                AnimationLoopRequested(this, e);
        }

        protected virtual void OnAnimationHaltRequested()
        {
            if (AnimationHaltRequested != null)
                AnimationHaltRequested(this, null);
        }


        /// <summary>
        /// The play and loop handlers pass their arguments through unchanged, while pause, stop and
        /// halt raise their events with null arguments.
        /// </summary>
        public void HandleAnimationPlay(object sender, CLRTools.AnimationEventArgs args)
        {
            OnAnimationPlayRequested(args);
        }

        public void HandleAnimationPause(object sender, System.EventArgs args)
        {
            OnAnimationPauseRequested();
        }

        public void HandleAnimationStop(object sender, System.EventArgs args)
        {
            OnAnimationStopRequested();
        }

        public void HandleAnimationLoop(object sender, CLRTools.ControlColEventArgs args)
        {
            OnAnimationLoopRequested(args);
        }

        public void HandleAnimationHalt(object sender, System.EventArgs args)
        {
            OnAnimationHaltRequested();
        }

        protected virtual void OnDialogRequested(Krypton.Rules.ShowDialogAction action)
        {
            if (DialogRequested != null)
                DialogRequested(action);
        }
        #endregion
        #region Nested
        /// <summary>
        /// Ties Document.Running to a using block so the flag is cleared however Analyze exits.
        /// </summary>
        private class RunningScope : System.IDisposable
        {
            private readonly MouldAnalyzer analyzer;
            public RunningScope(MouldAnalyzer owner)
            {
                analyzer = owner;
                analyzer.Document.Running = true;
            }
            public void Dispose()
            {
                analyzer.Document.Running = false;
                GC.SuppressFinalize(this);
            }
        }
        /// <summary>
        /// Full converts units, rebuilds the mesh and runs the inspectors. Update and None convert
        /// nothing and build a mesh only if none exists. Injection converts only the injection
        /// locations and otherwise acts like Update.
        /// </summary>
        public enum AnalysisMode : byte
        {
            Full,
            Update,
            Injection,
            None,
        }
        /// <summary>
        /// Analyze returns Failed when Model is null, Cancelled when mesh creation gives no mesh,
        /// and Success otherwise.
        /// </summary>
        public enum AnalysisStatus : byte
        {
            Success,
            Failed,
            Cancelled,
        }

        #endregion
    }
}
