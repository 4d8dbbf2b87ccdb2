/*
 * Runs the whole analysis end to end on box-shaped parts from BoxPartProvider and checks rule
 * values, scores, and how the document reacts to host and user changes. Open creates a document,
 * Change reports a change and waits for AnalysisCompleted, Analyse chains the two, and Scores
 * reads the engine's scores by reflection. The tests share global state: the automatic-analysis
 * setting, DocumentAnalyzer.Instance and DocumentManager. For that reason the assembly attribute
 * turns off parallel runs, and tests that switch automatic analysis off turn it back on in
 * finally.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App.Analysis;
using Geometry;
using Krypton.Rules;
using KryptonUI;
using Material;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Krypton.Tests
{
    public class AnalysisTests
    {
        /// <summary>Makes a document the way SimulationDfmService.Manage does behind the licence check.</summary>
        internal static IChangeableDocument Open(IDataProvider aProvider)
        {
            MemoryBlocks.Allocate();
            return DocumentManager.CreateDocument(aProvider.Document, aProvider);
        }

        /// <summary>
        /// Reports a change (by default a new geometry) and waits for the analysis, pumping the UI thread meanwhile;
        /// returns the rules the document hands out with AnalysisCompleted.
        /// </summary>
        internal static RuleCollection Change(IChangeableDocument aDoc, Action aReport = null)
        {
            RuleCollection rules = null;
            bool completed = false;
            // If the event args are not an EventArgs<RuleCollection>, completed still becomes true
            // but rules stays null, so the caller gets null instead of a timeout.
            EventHandler handler = (s, e) => { completed = true; rules = (e as CLRTools.EventArgs<RuleCollection>)?.Value; };
            // Subscribed before the change is reported, so a completion raised during the report
            // itself is not missed.
            aDoc.AnalysisCompleted += handler;
            try
            {
                (aReport ?? (() => aDoc.DocumentChanged()))();
                // Completion is delivered on this thread, as the thread test checks, so the wait
                // pumps the message queue rather than blocking. After two minutes it stops and the
                // assert below fails.
                Stopwatch watch = Stopwatch.StartNew();
                while (!completed && watch.Elapsed < TimeSpan.FromMinutes(2))
                    Application.DoEvents();
            }
            finally
            {
                // Unsubscribing keeps later calls on the same document from writing into this
                // call's locals.
                aDoc.AnalysisCompleted -= handler;
            }
            Assert.True(completed, "AnalysisCompleted did not fire");
            return rules;
        }

        internal static (IChangeableDocument doc, RuleCollection rules) Analyse(IDataProvider aProvider)
        {
            IChangeableDocument doc = Open(aProvider);
            return (doc, Change(doc));
        }

        internal static IndicatorModel Scores(IChangeableDocument aDoc)
        {
            // Reads the private mEngine field. The cast throws if the document is not an
            // AnalysisDocument, and renaming the field makes GetField return null so every scoring
            // test fails.
            var engine = (MouldAnalyzer)typeof(AnalysisDocument).GetField("mEngine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aDoc);
            return engine.Document;
        }

        /// <summary>
        /// GetRule returns null for an unknown id, so Value then throws a NullReferenceException.
        /// </summary>
        internal static uint Value(RuleCollection aRules, string aId) => aRules.GetRule(aId).IndicatorValue;

        /// <summary>
        /// A null Alerts list makes the lifted comparison null &gt; 0, which is false, so it counts
        /// as no alerts.
        /// </summary>
        internal static bool Alerts(RuleCollection aRules, string aId) => aRules.GetRule(aId).Alerts?.Count > 0;

        [Fact]
        public void ClosedBoxIsAnalysedAndScoredByTheRules()
        {
            // A 60 by 40 by 3 box of ABS with one gate at the centre of its top face.
            var provider = new BoxPartProvider(60, 40, 3, "ABS", new Vertex(30, 20, 3));
            var (doc, rules) = Analyse(provider);
            try
            {
                IndicatorModel scores = Scores(doc);
                Assert.NotNull(rules);
                // Fourteen rules; adding or removing a rule breaks this assertion and the one in
                // the thread test.
                Assert.Equal(14, System.Linq.Enumerable.Count(rules));
                Assert.InRange(scores.Manufacturability, 1u, 100u);
                Assert.InRange(scores.Cost, 1u, 100u);
                Assert.InRange(scores.Sustainability, 1u, 100u);
                // A cycle of about 31 s: 26 s to cool 3 mm of ABS, 5 s to open the mould.
                Assert.Equal(40u, Value(rules, RuleIds.ProductionCost));
            }
            finally
            {
                // Disposed in finally even when an assertion fails, so the document does not
                // outlive the test.
                doc.Dispose();
            }
        }

        [Fact]
        public void AnalysisRunsOnAWorkerThreadAndCompletesOnTheHostsUIThread()
        {
            IChangeableDocument doc = Open(new BoxPartProvider(60, 40, 3, "ABS", new Vertex(30, 20, 3)));
            try
            {
                // Managed thread ids are never 0, so 0 means the handler has not run yet.
                int completedOn = 0;
                doc.AnalysisCompleted += (s, e) => completedOn = System.Threading.Thread.CurrentThread.ManagedThreadId;
                // The check inside the report shows that DocumentChanged returns before the
                // analysis completes, so the work is not done synchronously on this thread.
                RuleCollection rules = Change(doc, () => { doc.DocumentChanged(); Assert.Equal(0, completedOn); });
                Assert.Equal(System.Threading.Thread.CurrentThread.ManagedThreadId, completedOn);
                Assert.Equal(14, rules.Count());
            }
            finally
            {
                doc.Dispose();
            }
        }

        [Fact]
        public void MaterialChangeRescoresThePartThroughTheUpdatePath()
        {
            // Large enough (250 cm³) for the resin to move the cost and footprint bands.
            var provider = new BoxPartProvider(100, 100, 25, "ABS", new Vertex(50, 50, 25));
            var (doc, rules) = Analyse(provider);
            using (doc)
            {
                IVoxelMesh mesh = doc.Model.Mesh;
                // Returns, in order, material cost, carbon footprint, recyclability, cost score
                // and sustainability score, after checking which resin the model now has.
                Func<string, uint[]> values = resin =>
                {
                    Assert.Equal(resin, doc.Model.Plastic.Id);
                    IndicatorModel scores = Scores(doc);
                    return new[] { Value(rules, RuleIds.MaterialCost), Value(rules, RuleIds.CarbonFootprint),
                        Value(rules, RuleIds.Recyclability), scores.Cost, scores.Sustainability };
                };
                uint[] abs = values("ABS");

                // The host: the CAD material changes and the host reports it.
                provider.Material = "PP";
                // Host path: the provider's material changes first, then the Material change is
                // reported.
                Change(doc, () => doc.DocumentChanged(DocumentChangeType.Material));
                uint[] pp = values("PP");

                // The pane: the user picks another resin; the document passes it on to the host and re-scores.
                Change(doc, () => ((AnalysisDocument)doc).MaterialSelector.Material = Plastics.GetDB().GetPlastic("PC"));
                // Picking a resin in the pane writes it back to the provider.
                Assert.Equal("PC", provider.Material);
                uint[] pc = values("PC");

                // PP is cheaper, has a smaller footprint and more recycled content than ABS; PC costs more than ABS.
                Assert.All(Enumerable.Range(0, 5), i => Assert.True(pp[i] > abs[i], $"value {i}: PP {pp[i]} <= ABS {abs[i]}"));
                // PC is compared with ABS only on material cost, index 0.
                Assert.True(pc[0] < abs[0], $"material cost: PC {pc[0]} >= ABS {abs[0]}");
                Assert.Same(mesh, doc.Model.Mesh); // re-scored without meshing again
            }
        }

        [Fact]
        public void InjectionChangeRefillsThePartThroughTheInjectionPath()
        {
            var provider = new BoxPartProvider(60, 40, 3, "ABS");
            var (doc, rules) = Analyse(provider);
            using (doc)
            {
                // Without a gate the melt reaches nothing: the fill rule's lowest band, and it dominates the score.
                Assert.Equal(20u, Value(rules, RuleIds.ShortShot));
                Assert.Equal(20u, Scores(doc).Manufacturability);
                IVoxelMesh mesh = doc.Model.Mesh;

                provider.Gates = new[] { new Vertex(30, 20, 3) };
                Change(doc, () => doc.DocumentChanged(DocumentChangeType.Inject));
                Assert.Equal(100u, Value(rules, RuleIds.ShortShot));
                Assert.False(Alerts(rules, RuleIds.Weldlines));

                // Gates at opposite ends: the fronts meet in the middle.
                provider.Gates = new[] { new Vertex(0, 20, 1.5), new Vertex(60, 20, 1.5) };
                // Both gates sit at mid-thickness, z = 1.5, on the end faces at x = 0 and x = 60.
                Change(doc, () => doc.DocumentChanged(DocumentChangeType.Inject));
                Assert.Equal(100u, Value(rules, RuleIds.ShortShot));
                Assert.True(Alerts(rules, RuleIds.Weldlines));
                Assert.Equal(2, doc.GetInjectionLocations().Count);
                Assert.Same(mesh, doc.Model.Mesh); // refilled without meshing again
            }
        }

        /// <summary>
        /// Changes reported together (DocumentChangeType is a set of flags; queued changes merge) and the user's request
        /// to analyse after changes made with automatic analysis off (it reaches the document as Removed) re-read the part.
        /// </summary>
        [Fact]
        public void CombinedChangeAndAnalysisOnRequestReadThePartAsTheHostNowHasIt()
        {
            var provider = new BoxPartProvider(60, 40, 3, "ABS", new Vertex(30, 20, 3));
            var (doc, rules) = Analyse(provider);
            try
            {
                provider.Material = "PP";
                provider.Gates = new Vertex[0];
                // The flags are combined with |, so one report carries both the material change
                // and the gate change.
                Change(doc, () => doc.DocumentChanged(DocumentChangeType.Material | DocumentChangeType.Inject));
                Assert.Equal("PP", doc.Model.Plastic.Id);
                // With the gates now empty, the fill rule drops back to its lowest band of 20.
                Assert.Equal(20u, Value(rules, RuleIds.ShortShot));

                // This setting is global; the finally block turns it back on so later tests
                // analyse automatically.
                IUIFactory.Settings.SetAutomaticAnalysis(false);
                provider.Material = "PC";
                provider.Gates = new[] { new Vertex(30, 20, 3) };
                doc.DocumentChanged(DocumentChangeType.Inject);
                Change(doc, () => DocumentAnalyzer.Instance.AnalyseNow(doc)); // what the pane's Analyse button does
                // Only Inject was reported, yet the plastic read afterwards is PC, so the request
                // re-reads more than the reported change.
                Assert.Equal("PC", doc.Model.Plastic.Id);
                Assert.Equal(100u, Value(rules, RuleIds.ShortShot));
            }
            finally
            {
                IUIFactory.Settings.SetAutomaticAnalysis(true);
                doc.Dispose();
            }
        }

        [Fact]
        public void PartInMetresIsAnalysedLikeTheSamePartInMillimetres()
        {
            var (docMm, rulesMm) = Analyse(new BoxPartProvider(60, 40, 3, "ABS", new Vertex(30, 20, 3)));
            // The same box given in metres, with Units telling the provider its scale.
            var (docM, rulesM) = Analyse(new BoxPartProvider(0.06, 0.04, 0.003, "ABS", new Vertex(0.03, 0.02, 0.003)) { Units = UnitLengthType.Metres });
            using (docMm)
            using (docM)
            {
                // Volumes agree to 12 decimal places and voxel totals agree exactly between the
                // two units.
                Assert.Equal(docMm.Model.Attribs.Volume, docM.Model.Attribs.Volume, 12);
                Assert.Equal(docMm.Model.Mesh.InternalVoxels + docMm.Model.Mesh.SurfaceVoxels, docM.Model.Mesh.InternalVoxels + docM.Model.Mesh.SurfaceVoxels);
                // Compares id=value strings in rule order, so a mismatch names the rule that
                // differs.
                Assert.Equal(rulesMm.Select(r => r.Id + "=" + r.IndicatorValue), rulesM.Select(r => r.Id + "=" + r.IndicatorValue));
                IndicatorModel mm = Scores(docMm), m = Scores(docM);
                Assert.Equal(new[] { mm.Manufacturability, mm.Cost, mm.Sustainability }, new[] { m.Manufacturability, m.Cost, m.Sustainability });
            }
        }

        [Theory]
        [InlineData("NoSuchResin", true, UnsupportedDataReason.NO_REASON, true)] // no plastic to analyse with
        [InlineData("ABS", false, UnsupportedDataReason.NO_REASON, true)] // the host gives no facets
        [InlineData("ABS", true, UnsupportedDataReason.MATERIAL_IS_NOT_SUPPORTED, true)] // the host refuses the material
        [InlineData("No material defined", true, UnsupportedDataReason.NO_REASON, false)] // nothing to analyse yet
        public void PartThatCannotBeAnalysedGetsNoScores(string aMaterial, bool aFacets, UnsupportedDataReason aReason, bool aReportedUnavailable)
        {
            // HasFacets and HasSupportedData let each case make the provider fail at a different
            // point.
            var provider = new BoxPartProvider(60, 40, 3, aMaterial, new Vertex(30, 20, 3)) { HasFacets = aFacets, HasSupportedData = aReason };
            using (IChangeableDocument doc = Open(provider))
            {
                bool unavailable = false;
                doc.DataUnavailable += (s, e) => unavailable = true;
                // Change still requires AnalysisCompleted, so completion fires even when nothing
                // can be analysed.
                Change(doc);
                IndicatorModel scores = Scores(doc);
                // Only the undefined-material case expects no DataUnavailable event.
                Assert.Equal(aReportedUnavailable, unavailable);
                Assert.Equal(aReason, scores.UnsupportedDataReason);
                Assert.Null(doc.Model);
                // Every score is 0 rather than a value in the 1 to 100 range.
                Assert.Equal(new uint[] { 0, 0, 0 }, new[] { scores.Manufacturability, scores.Cost, scores.Sustainability });
            }
        }

        [Fact]
        public void PartTooLargeForTheSolverSwitchesToManualAnalysis()
        {
            // A 10 m plate 1 mm thick: no voxel size both resolves the wall and fits the solver's blocks.
            IChangeableDocument doc = Open(new BoxPartProvider(10000, 10000, 1, "ABS", new Vertex(5000, 5000, 1)));
            try
            {
                Change(doc);
                Assert.Null(doc.Model);
                Assert.Equal(UnsupportedDataReason.FORCED_ANALYSIS, Scores(doc).UnsupportedDataReason);
                // The oversized part turns automatic analysis off globally, hence the restore in
                // finally.
                Assert.False(IUIFactory.Settings.IsAutomaticAnalysisOn(false));

                // Later changes wait for the user's request instead of being analysed.
                bool analysed = false;
                doc.AnalysisCompleted += (s, e) => analysed = true;
                // DocumentChanged returns without raising AnalysisCompleted, and the document
                // stays registered so the user's later request can still analyse it.
                doc.DocumentChanged();
                Assert.False(analysed);
                Assert.True(DocumentAnalyzer.Instance.IsRegistered(doc));
            }
            finally
            {
                IUIFactory.Settings.SetAutomaticAnalysis(true);
                doc.Dispose();
            }
        }

        [Fact]
        public void PartsOfOneAssemblyAreEachAnalysed()
        {
            var assembly = AssemblyDocHelper<object>.GetHelper(new object());
            var box = new BoxPartProvider(60, 40, 3, "ABS", new Vertex(30, 20, 3)) { ParentAssembly = assembly };
            // A 0.4 mm PP foil gated at one edge at mid-thickness; its thin wall is what the
            // wall-thickness rule flags below.
            var foil = new BoxPartProvider(100, 20, 0.4, "PP", new Vertex(0, 10, 0.2)) { ParentAssembly = assembly };
            assembly.Add(box);
            assembly.Add(foil);
            var (boxDoc, boxRules) = Analyse(box);
            var (foilDoc, foilRules) = Analyse(foil);
            using (boxDoc)
            using (foilDoc)
            {
                // Asking with the box alone returns both documents of the assembly, in the order
                // they were analysed.
                Assert.Equal(new[] { boxDoc, foilDoc }, DocumentManager.GetDocumentsForProvider(box));
                Assert.Equal(new[] { "ABS", "PP" }, new[] { boxDoc.Model.Plastic.Id, foilDoc.Model.Plastic.Id });
                Assert.False(Alerts(boxRules, RuleIds.WallThickness));
                Assert.True(Alerts(foilRules, RuleIds.WallThickness)); // each part judged on its own geometry
                Assert.InRange(Scores(boxDoc).Manufacturability, 1u, 100u);
                Assert.InRange(Scores(foilDoc).Manufacturability, 1u, 100u);
            }
            // Clear runs after the using blocks have disposed both documents.
            assembly.Clear();
        }
    }
}
