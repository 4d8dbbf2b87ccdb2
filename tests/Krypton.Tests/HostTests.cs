/*
 * These xUnit tests drive the plug-in through the calls a host makes: the factory's licence check,
 * Sandbox managing a document, rule actions reaching the provider's highlighter, the panel's
 * controls inside a WinForms Form, and the export buttons. They change process-wide settings:
 * GeneralConfig.HostName, the RUNNING_DMS variable, the pull-direction factory product and the
 * current directory. Each test puts these back in its finally block so the next test starts from
 * the same state. The private helpers find the panel's controls through ViewPanel's non-public
 * fields. AnalysisTests supplies opening, analysing, changing and reading scores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App.Analysis;
using Geometry;
using Geometry.Inspectors;
using Krypton.Rules;
using KryptonUI;
using Xunit;

namespace Krypton.Tests
{
    /// <summary>The host's side of the plug-in: its start, the Sandbox preview, rule actions on the host's highlighter, export.</summary>
    public class HostTests
    {
        /// <summary>
        /// A 60 by 40 by 3 ABS box gated at (30, 20, 3), the middle of its top face at z = 3; the
        /// export test expects this gate and the normal 0 0 1 in the file.
        /// </summary>
        private static BoxPartProvider Box() => new BoxPartProvider(60, 40, 3, "ABS", new Vertex(30, 20, 3));

        [Fact]
        public void StartRefusesWithoutALicenceAndWithoutAHostName()
        {
            // Saved so the finally block can put back whatever value the attempts below leave
            // behind.
            string hostName = GeneralConfig.HostName;
            try
            {
                for (int attempt = 0; attempt < 2; attempt++) // nothing is kept from a refused start
                {
                    // With both extra arguments null, the test expects the refusal's message to
                    // equal the NoLicense resource text word for word.
                    var refusal = Assert.Throws<LicenseException>(() => ISimulationDFMFactory.GetInstance("ExampleHost", null, null));
                    Assert.Equal(KryptonRes.Properties.Resources.NoLicense, refusal.Message);
                }
                // An empty host name is rejected as a bad argument, before any licence check can
                // raise LicenseException.
                Assert.Throws<ArgumentException>(() => ISimulationDFMFactory.GetInstance("", null, null));
            }
            finally
            {
                GeneralConfig.HostName = hostName;
            }
        }

        [Fact]
        public void SandboxShowsTheFillingPreviewOnTheHostsHighlighterWithoutScoring()
        {
            string hostName = GeneralConfig.HostName;
            var highlighter = new RecordingHighlighter();
            BoxPartProvider provider = Box();
            provider.Highlighter = highlighter;
            // The test expects "Sandbox" to start with both extra arguments null, where
            // "ExampleHost" was refused.
            ISimulationDFM sim = ISimulationDFMFactory.GetInstance("Sandbox", null, null);
            try
            {
                // While Sandbox holds the factory, the plug-in's own UI is reported hidden;
                // Release below is expected to turn it back on.
                Assert.False(IUIFactory.VisibleUI);
                IKryptonDoc doc = sim.Manage(provider.Document, provider);
                bool completed = false;
                // The handler is subscribed before DocumentChanged so a completion raised during
                // or right after that call is still seen.
                doc.AnalysisCompleted += (s, e) => completed = true;
                doc.DocumentChanged();
                // Pumps the message loop so work posted to this UI thread can run; after one
                // minute it gives up and the assert reports the timeout.
                for (Stopwatch watch = Stopwatch.StartNew(); !completed && watch.Elapsed < TimeSpan.FromMinutes(1);)
                    Application.DoEvents();
                Assert.True(completed, "AnalysisCompleted did not fire");

                // The preview must reach the host as exactly one highlight, of facet type, whose
                // details reference the document's own FacetRep, Mesh and Results objects rather
                // than copies.
                var (details, type) = Assert.Single(highlighter.Highlights);
                Assert.Equal(VoxelResultType.Facet, type);
                Assert.Same(doc.Model.FacetRep, details.FacetRep);
                Assert.Same(doc.Model.Mesh, details.Mesh);
                Assert.Same(doc.Model.Results, details.Results);
                Assert.Equal("ABS", details.Plastic.Id);
                IndicatorModel scores = AnalysisTests.Scores((IChangeableDocument)doc);
                // All three indicators stay at zero: the preview runs without the document being
                // scored.
                Assert.Equal(new uint[] { 0, 0, 0 }, new[] { scores.Manufacturability, scores.Cost, scores.Sustainability });

                // Releasing makes the UI visible again, unmanages the part, and leaves no licence
                // behind, so ExampleHost is refused as before.
                sim.Release();
                Assert.True(IUIFactory.VisibleUI);
                Assert.False(sim.IsManaged(provider.Document));
                Assert.Throws<LicenseException>(() => ISimulationDFMFactory.GetInstance("ExampleHost", null, null));
            }
            finally
            {
                // Runs even when the try block already released, so the test expects a second
                // Release not to throw.
                sim.Release();
                Environment.SetEnvironmentVariable("RUNNING_DMS", null);
                GeneralConfig.HostName = hostName;
            }
        }

        [Fact]
        public void RuleActionsShowAndClearHighlightsOnTheHostsHighlighter()
        {
            var highlighter = new RecordingHighlighter();
            BoxPartProvider provider = Box();
            provider.Highlighter = highlighter;
            var (doc, rules) = AnalysisTests.Analyse(provider);
            try
            {
                // Analysing alone puts nothing on the host's highlighter; only executed actions
                // do.
                Assert.Empty(highlighter.Highlights);
                // The panel runs a picked action as KryptonView.RunAction does.
                var draft = (HighlightAction)rules.GetRule(RuleIds.DraftAngle).Alerts[0].GetAction(0);
                // The wall-thickness rule's default action; it is executed twice below to check
                // that picking it again clears it.
                var wall = (ShowAnalysisResultsAction)rules.GetRule(RuleIds.WallThickness).DefaultAction;
                // Runs draft, then wall, then wall again, each with its own event args, as the
                // panel does on a pick.
                foreach (RuleAction action in new RuleAction[] { draft, wall, wall })
                    action.Execute(new RuleActionEventArgs(action));

                Assert.NotEmpty(draft.Details.Triangles); // the box's walls have no draft
                // Only two highlights arrive: the second wall run adds none, and it shows up only
                // as the second stop.
                Assert.Equal(new[] { (draft.Details, draft.ResultType), (wall.Details, VoxelResultType.WallThickness) }, highlighter.Highlights);
                Assert.Equal(new[] { false, true }, highlighter.Stops); // replaced by the next highlight, then cleared by picking it again
            }
            finally
            {
                doc.Dispose();
            }
        }

        /// <summary>The host's interactor, built on the plug-in's helper: Add lets the user put one gate in the middle of the top face and reports it.</summary>
        private sealed class GateInteractor : IInjectionLocationsInteractorHelper
        {
            /// <summary>
            /// The provider whose Gates are replaced by Add and whose gate count backs
            /// InjectionLocationsCount.
            /// </summary>
            private readonly BoxPartProvider mProvider;
            /// <summary>
            /// Records Add and Show calls in the order they arrive; the injection test checks the
            /// exact sequence.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public GateInteractor(BoxPartProvider aProvider) { mProvider = aProvider; }

            public override void ShowInjectionLocations(bool aShow) => Calls.Add("Show " + aShow);
            /// <summary>
            /// Gates are set before OnLocationsChanged is raised, so anything reacting to the event
            /// already reads the single new gate.
            /// </summary>
            public override void AddInjectionLocations() { Calls.Add("Add"); mProvider.Gates = new[] { new Vertex(30, 20, 3) }; OnLocationsChanged(); }
            public override void RemoveInjectionLocations() { }
            public override void MoveInjectionLocations() { }
            public override void Finish() { }
            public override bool TakesUIResponsibility => false;
            public override void UpdateInjectLocations(object aSender, EventArgs aArgs) { }
            /// <summary>
            /// Read live from the provider, so after Add it reports 1.
            /// </summary>
            public override int InjectionLocationsCount => mProvider.Gates.Length;
        }

        private sealed class HostAnimation : IAnimationActionHelper
        {
            /// <summary>
            /// Finish and Terminate raise the helper's events, standing in for the host ending or
            /// stopping its animation.
            /// </summary>
            public void Finish() => OnFinished();
            public void Terminate() => OnTerminated();
        }

        /// <summary>Shows the plug-in's panel in the host window; returns the panel's view.</summary>
        private static KryptonView ShowPanel(IChangeableDocument aDoc, Form aHost)
        {
            aHost.Show();
            // The form's handle is the key for AddView, ShowUI and GetUI alike; the object GetUI
            // returns is cast to KryptonView.
            aDoc.AddView(aHost.Handle);
            aDoc.ShowUI(aHost.Handle);
            return (KryptonView)aDoc.GetUI(aHost.Handle);
        }

        /// <summary>The control the host's panel holds in its field aName.</summary>
        private static Control PanelField(Form aHost, string aName)
        {
            // Reads a non-public instance field of the form's only ViewPanel; Single throws if the
            // form holds none or more than one.
            return (Control)typeof(ViewPanel).GetField(aName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aHost.Controls.OfType<ViewPanel>().Single());
        }

        /// <summary>The button (or toggle) aText in the panel's section aSection.</summary>
        private static T Button<T>(Form aHost, string aSection, string aText) where T : ButtonBase
        {
            // Searches one level below the section, among its child containers' controls of type
            // T, and demands exactly one with that text.
            return PanelField(aHost, aSection).Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<T>()).Single(b => b.Text == aText);
        }

        /// <summary>The weld-line alert's action of type T, as the panel lists it.</summary>
        private static RuleAction WeldLineAction<T>(RuleCollection aRules) where T : RuleAction
        {
            Alert alert = aRules.GetRule(RuleIds.Weldlines).Alerts[0];
            // ActionCount is unsigned, hence the casts; exactly one of the alert's actions must be
            // of type T.
            return Enumerable.Range(0, (int)alert.ActionCount).Select(i => alert.GetAction((uint)i)).OfType<T>().Single();
        }

        [Fact]
        public void InjectionLocationsGoThroughTheHostsInteractorInTheHostsUnits()
        {
            // Gates at both ends, x = 0 and x = 60, at mid-thickness z = 1.5; two opposing gates
            // give the weld-line alert its actions.
            var provider = new BoxPartProvider(60, 40, 3, "ABS", new Vertex(0, 20, 1.5), new Vertex(60, 20, 1.5));
            var interactor = new GateInteractor(provider);
            provider.Interactor = interactor;
            var (doc, rules) = AnalysisTests.Analyse(provider);
            var host = new Form();
            try
            {
                ShowPanel(doc, host);
                RuleAction improve = WeldLineAction<AdjustInjectionLocationsAction>(rules); // gated at both ends
                improve.Execute(new RuleActionEventArgs(improve));
                // Executing the improve action makes the injection section's Add button visible.
                Assert.True(Button<Button>(host, "mInjectionSection", "Add").Visible);

                // The click runs GateInteractor.AddInjectionLocations, which leaves the single
                // top-centre gate in place of the two end gates.
                AnalysisTests.Change(doc, () => Button<Button>(host, "mInjectionSection", "Add").PerformClick());
                // With that single gate the weld-line rule raises no alert.
                Assert.False(AnalysisTests.Alerts(rules, RuleIds.Weldlines));

                Button<CheckBox>(host, "mInjectionSection", "Show").Checked = true;
                provider.Material = "PP";
                AnalysisTests.Change(doc, () => doc.DocumentChanged(DocumentChangeType.Material));
                // The material change makes no interactor call: only the Add click and the Show
                // toggle are recorded.
                Assert.Equal(new[] { "Add", "Show True" }, interactor.Calls);
                Assert.Equal(1, doc.Model.Results.InjectionVoxels.Count); // the gate is still on the part
                // With the material now PP, the test expects the short-shot value to read exactly
                // 100.
                Assert.Equal(100u, AnalysisTests.Value(rules, RuleIds.ShortShot));
                Vertex gate = Assert.Single(doc.GetInjectionLocations());
                // Coordinates are rounded to nine decimals so floating-point error from unit
                // conversion does not fail the exact compare.
                Assert.Equal(new[] { 30.0, 20, 3 }, new[] { gate.X, gate.Y, gate.Z }.Select(c => Math.Round(c, 9)));
            }
            finally
            {
                doc.Dispose();
                host.Dispose();
            }
        }

        [Fact]
        public void HostsAnimationActionAndPullDirectionProductAreUsed()
        {
            // The host supplies its own animation helper; the test later raises its Finish and
            // Terminate events by hand.
            var highlighter = new RecordingHighlighter { AnimationAction = new HostAnimation() };
            // Thin along X: pulled along X by default. Gated at both ends: the weld line offers its animation.
            var provider = new BoxPartProvider(3, 40, 60, "ABS", new Vertex(1.5, 20, 0), new Vertex(1.5, 20, 60)) { Highlighter = highlighter };
            var (doc, rules) = AnalysisTests.Analyse(provider);
            var host = new Form();
            try
            {
                KryptonView view = ShowPanel(doc, host);
                RuleAction animation = WeldLineAction<AnimationAction>(rules);
                animation.Execute(new RuleActionEventArgs(animation));
                // Play starts the animation prepared by the executed weld-line action.
                Button<Button>(host, "mAnimationSection", "Play").PerformClick();
                Assert.True(view.Animate.Playing);
                ((HostAnimation)highlighter.AnimationAction).Finish();
                // The host's Finish alone is enough to stop the panel's playback.
                Assert.False(view.Animate.Playing);
                Button<Button>(host, "mAnimationSection", "Play").PerformClick();
                ((HostAnimation)highlighter.AnimationAction).Terminate();
                Assert.False(view.Animate.Playing);
                Assert.Contains("Stop", highlighter.Animations); // the host's termination stops the animation

                // The draft value under the default pull direction, the baseline for the Z-axis
                // run.
                uint draftAlongX = AnalysisTests.Value(rules, RuleIds.DraftAngle);
                // The factory product is process-wide, so the finally block puts back
                // PullDirectionInspector.
                PullDirectionInspectorFactory.SetFactoryProduct(typeof(PullDirectionInspectorZAxis));
                AnalysisTests.Change(doc);
                Assert.True(AnalysisTests.Value(rules, RuleIds.DraftAngle) < draftAlongX, "the large sides lack draft along Z");
            }
            finally
            {
                PullDirectionInspectorFactory.SetFactoryProduct(typeof(PullDirectionInspector));
                doc.Dispose();
                host.Dispose();
            }
        }

        [Fact]
        public void ViewsAreAddedToTheHostWindowShownHiddenAndRemoved()
        {
            IChangeableDocument doc = AnalysisTests.Open(Box());
            var host = new Form();
            var second = new Form();
            try
            {
                ShowPanel(doc, host);
                Assert.Single(host.Controls.OfType<ViewPanel>());
                // Showing the panel both adds a ViewPanel to the form and makes the document
                // report its UI visible for that handle.
                Assert.True(doc.IsKryptonUIVisible(host.Handle));
                ShowPanel(doc, second); // the same part in a second host window
                int updates = 0;
                // Counts DataOutOfDate events while two views of the same document are open.
                doc.DataOutOfDate += (s, e) => updates++;
                AnalysisTests.Change(doc);
                Assert.Equal(1, updates); // the document hears the analysis queue once, however many views it has
                // Hiding one window's UI leaves its view registered; only RemoveView takes the
                // panel out of the form.
                doc.HideUI(host.Handle);
                Assert.False(doc.IsKryptonUIVisible(host.Handle));

                doc.RemoveView(host.Handle);
                doc.RemoveView(second.Handle);
                // GetViews fills an out list; after both removals it must be empty.
                doc.GetViews(out var views);
                Assert.Empty(views);
                Assert.Empty(host.Controls.OfType<ViewPanel>());
            }
            finally
            {
                doc.Dispose();
                host.Dispose();
                second.Dispose();
            }
        }

        [Fact]
        public void FinishedPartViewReachesTheHighlighterOnceAfterTheUserSwitchesAssemblyParts()
        {
            string hostName = GeneralConfig.HostName;
            ISimulationDFM sim = ISimulationDFMFactory.GetInstance("Sandbox", null, null); // the assembly's documents are the managed ones
            // The assembly helper is keyed by a new object, so this test's assembly shares no
            // parts with other tests.
            var assembly = AssemblyDocHelper<object>.GetHelper(new object());
            var highlighter = new RecordingHighlighter();
            var host = new Form();
            try
            {
                // The second part is a thin 100 by 20 by 0.4 PP foil gated at one end at
                // mid-thickness, giving the assembly two different parts.
                var providers = new[] { Box(), new BoxPartProvider(100, 20, 0.4, "PP", new Vertex(0, 10, 0.2)) };
                foreach (BoxPartProvider provider in providers)
                {
                    provider.ParentAssembly = assembly;
                    provider.Highlighter = highlighter;
                    assembly.Add(provider);
                    sim.Manage(provider.Document, provider);
                }
                // Fetches the managed document for the first box provider, which becomes the
                // panel's document.
                var doc = (IChangeableDocument)sim.GetManagedDoc(providers[0].Document, providers[0]);
                KryptonView view = ShowPanel(doc, host);
                // The two assembly entries are told apart by whether their data is the shown
                // document.
                IIndicatorData box = view.AssemblyParts.Single(p => p.Data == doc), foil = view.AssemblyParts.Single(p => p.Data != doc);
                // Switches box, foil, box; the image request below must still reach the
                // highlighter only once.
                foreach (IIndicatorData part in new[] { box, foil, box })
                    view.SelectPart(part);
                view.FinishedPartView.RequestSaveImage();
                Assert.Equal(new[] { "SaveImage" }, highlighter.PartView);
            }
            finally
            {
                sim.Release();
                Environment.SetEnvironmentVariable("RUNNING_DMS", null);
                GeneralConfig.HostName = hostName;
                // Empties the assembly so its parts do not stay registered after the test.
                assembly.Clear();
                host.Dispose();
            }
        }

        [Fact]
        public void ExportButtonWritesTheModelFile()
        {
            string cwd = Environment.CurrentDirectory;
            // A fresh folder per run, named with a GUID so runs never collide.
            string dir = Path.Combine(Path.GetTempPath(), "krypton-export-" + Guid.NewGuid().ToString("N"));
            IChangeableDocument doc = AnalysisTests.Open(Box());
            var host = new Form();
            try
            {
                Directory.CreateDirectory(dir);
                Environment.CurrentDirectory = dir; // the provider's CTMFileName "Box.ctm" is relative
                KryptonView view = ShowPanel(doc, host); // the host's order: its view first, then the change
                AnalysisTests.Change(doc);
                Assert.All(view.Exports, item => Assert.Null(item.Icon)); // a host's menu reads each item's icon: none has one
                Button[] exports = PanelField(host, "mExports").Controls.OfType<Button>().ToArray();
                // The report launcher has no analyser here; the document's save command is live once analysed.
                Assert.Equal(new[] { ("Krypton.Simulator", false), ("Save", true), ("Save as...", true) }, exports.Select(b => (b.Text, b.Enabled)));
                foreach (Button button in exports) // each shown whole inside the Export section, none over another
                {
                    // The buttons sit in an inner container, so the section is two parents up.
                    Control section = button.Parent.Parent;
                    // Maps the button's bounds through screen coordinates into the section's
                    // client coordinates for the containment check.
                    var shown = section.RectangleToClient(button.Parent.RectangleToScreen(button.Bounds));
                    Assert.True(section.ClientRectangle.Contains(shown), button.Text + " at " + shown + " outside " + section.ClientRectangle);
                    // A width below the preferred size would clip the button's text.
                    Assert.True(button.Width >= button.PreferredSize.Width, button.Text + " " + button.Width + " < " + button.PreferredSize.Width);
                    // Bounds are compared in their shared parent's coordinates; no two buttons may
                    // overlap.
                    Assert.DoesNotContain(exports, other => other != button && other.Bounds.IntersectsWith(button.Bounds));
                }
                Directory.CreateDirectory(Path.Combine(dir, "Box.ctm")); // a folder stands where the file goes: the save fails
                exports[1].PerformClick();
                // A failed save puts an error message in the panel, prefixed by the icon enum's
                // name and a colon.
                Assert.StartsWith(MessageBoxIcon.Error + ": ", PanelField(host, "mMessage").Text);
                Directory.Delete(Path.Combine(dir, "Box.ctm"));
                exports[1].PerformClick();
                // Once the blocking folder is gone, the same click succeeds and the message ends
                // with the written file's name.
                Assert.EndsWith("Box.ctm", PanelField(host, "mMessage").Text);

                // Runs of whitespace are collapsed to single spaces, so the checks ignore the
                // file's indentation and spacing.
                string[] lines = File.ReadAllLines(Path.Combine(dir, "Box.ctm"))
                    .Select(l => string.Join(" ", l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))).ToArray();
                Assert.Equal(new[]
                {
                    "property", "file_version 1.0", "cad_name Krypton Simulator", "cad_file_path Box", "ctrl_name SimDFM", "model_name Box",
                    "model_type stl", "model_units Millimeter", "injection_location 30 20 3", "injection_location_normal 0 0 1",
                    "krypton_material ABS", "endproperty", "solid part"
                }, lines.Take(13));
                // Collects every number on the vertex lines, parsed with the invariant culture.
                double[] coordinates = lines.Where(l => l.StartsWith("vertex ")).SelectMany(l => l.Split(' ').Skip(1)).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                // A box has 12 triangles of 3 vertices: 36 vertices of 3 coordinates each, 108
                // numbers.
                Assert.Equal(36 * 3, coordinates.Length);
                // The largest coordinate is the box's 60 mm length, matching the millimetre units
                // and gate declared in the header.
                Assert.Equal(60, coordinates.Max(), 9); // in the millimetres the file declares, as the injection location
            }
            finally
            {
                doc.Dispose();
                host.Dispose();
                // Restored before the delete, because the folder stays the current directory until
                // then.
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }
        }
    }
}
