using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App.Analysis;
using Geometry;
using Krypton.Rules;
using KryptonUI;
using Xunit;

namespace Krypton.Tests
{
    /// <summary>The host's side of the plug-in: its start, the Sandbox preview, rule actions on the host's highlighter, export.</summary>
    public class HostTests
    {
        private static BoxPartProvider Box() => new BoxPartProvider(60, 40, 3, "ABS", new Vertex(30, 20, 3));

        [Fact]
        public void StartRefusesWithoutALicenceAndWithoutAHostName()
        {
            string hostName = GeneralConfig.HostName;
            try
            {
                for (int attempt = 0; attempt < 2; attempt++) // nothing is kept from a refused start
                {
                    var refusal = Assert.Throws<LicenseException>(() => ISimulationDFMFactory.GetInstance("ExampleHost", null, null));
                    Assert.Equal(KryptonRes.Properties.Resources.NoLicense, refusal.Message);
                }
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
            ISimulationDFM sim = ISimulationDFMFactory.GetInstance("Sandbox", null, null);
            try
            {
                Assert.False(IUIFactory.VisibleUI);
                IKryptonDoc doc = sim.Manage(provider.Document, provider);
                bool completed = false;
                doc.AnalysisCompleted += (s, e) => completed = true;
                doc.DocumentChanged();
                for (Stopwatch watch = Stopwatch.StartNew(); !completed && watch.Elapsed < TimeSpan.FromMinutes(1);)
                    Application.DoEvents();
                Assert.True(completed, "AnalysisCompleted did not fire");

                var (details, type) = Assert.Single(highlighter.Highlights);
                Assert.Equal(VoxelResultType.Facet, type);
                Assert.Same(doc.Model.FacetRep, details.FacetRep);
                Assert.Same(doc.Model.Mesh, details.Mesh);
                Assert.Same(doc.Model.Results, details.Results);
                Assert.Equal("ABS", details.Plastic.Id);
                IndicatorModel scores = AnalysisTests.Scores((IChangeableDocument)doc);
                Assert.Equal(new uint[] { 0, 0, 0 }, new[] { scores.Manufacturability, scores.Cost, scores.Sustainability });

                sim.Release();
                Assert.True(IUIFactory.VisibleUI);
                Assert.False(sim.IsManaged(provider.Document));
                Assert.Throws<LicenseException>(() => ISimulationDFMFactory.GetInstance("ExampleHost", null, null));
            }
            finally
            {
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
                Assert.Empty(highlighter.Highlights);
                // The panel runs a picked action as KryptonView.RunAction does.
                var draft = (HighlightAction)rules.GetRule(RuleIds.DraftAngle).Alerts[0].GetAction(0);
                var wall = (ShowAnalysisResultsAction)rules.GetRule(RuleIds.WallThickness).DefaultAction;
                foreach (RuleAction action in new RuleAction[] { draft, wall, wall })
                    action.Execute(new RuleActionEventArgs(action));

                Assert.NotEmpty(draft.Details.Triangles); // the box's walls have no draft
                Assert.Equal(new[] { (draft.Details, draft.ResultType), (wall.Details, VoxelResultType.WallThickness) }, highlighter.Highlights);
                Assert.Equal(new[] { false, true }, highlighter.Stops); // replaced by the next highlight, then cleared by picking it again
            }
            finally
            {
                doc.Dispose();
            }
        }

        [Fact]
        public void ViewsAreAddedToTheHostWindowShownHiddenAndRemoved()
        {
            IChangeableDocument doc = AnalysisTests.Open(Box());
            var host = new Form();
            try
            {
                host.Show();
                doc.AddView(host.Handle);
                Assert.Single(host.Controls.OfType<ViewPanel>());
                doc.ShowUI(host.Handle);
                Assert.True(doc.IsKryptonUIVisible(host.Handle));
                doc.HideUI(host.Handle);
                Assert.False(doc.IsKryptonUIVisible(host.Handle));

                doc.RemoveView(host.Handle);
                doc.GetViews(out var views);
                Assert.Empty(views);
                Assert.Empty(host.Controls.OfType<ViewPanel>());
            }
            finally
            {
                doc.Dispose();
                host.Dispose();
            }
        }

        [Fact]
        public void ExportButtonWritesTheModelFile()
        {
            string cwd = Environment.CurrentDirectory;
            string dir = Path.Combine(Path.GetTempPath(), "krypton-export-" + Guid.NewGuid().ToString("N"));
            IChangeableDocument doc = AnalysisTests.Open(Box());
            var host = new Form();
            try
            {
                Directory.CreateDirectory(dir);
                Environment.CurrentDirectory = dir; // the provider's CTMFileName "Box.ctm" is relative
                host.Show();
                doc.AddView(host.Handle); // the host's order: its view first, then the change
                doc.ShowUI(host.Handle);
                AnalysisTests.Change(doc);
                ViewPanel panel = host.Controls.OfType<ViewPanel>().Single();
                Control Field(string aName) => (Control)typeof(ViewPanel).GetField(aName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
                Button[] exports = Field("mExports").Controls.OfType<Button>().ToArray();
                // The report launcher has no analyser here; the document's save command is live once analysed.
                Assert.Equal(new[] { ("Krypton.Simulator", false), ("Save", true), ("Save as...", true) }, exports.Select(b => (b.Text, b.Enabled)));
                exports[1].PerformClick();
                Assert.EndsWith("Box.ctm", Field("mMessage").Text);

                string[] lines = File.ReadAllLines(Path.Combine(dir, "Box.ctm"))
                    .Select(l => string.Join(" ", l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))).ToArray();
                Assert.Equal(new[]
                {
                    "property", "file_version 1.0", "cad_name Krypton Simulator", "cad_file_path Box", "ctrl_name SimDFM", "model_name Box",
                    "model_type stl", "model_units Millimeter", "injection_location 30 20 3", "injection_location_normal 0 0 1",
                    "krypton_material ABS", "endproperty", "solid part"
                }, lines.Take(13));
                double[] coordinates = lines.Where(l => l.StartsWith("vertex ")).SelectMany(l => l.Split(' ').Skip(1)).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                Assert.Equal(36 * 3, coordinates.Length);
                Assert.Equal(60, coordinates.Max(), 9); // in the millimetres the file declares, as the injection location
            }
            finally
            {
                doc.Dispose();
                host.Dispose();
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }
        }
    }
}
