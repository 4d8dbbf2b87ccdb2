using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using App.Analysis;
using Geometry;
using Krypton.Rules;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Krypton.Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// Makes a document the way SimulationDfmService.Manage does behind the licence check,
        /// reports a change and waits for the analysis, pumping the UI thread meanwhile.
        /// </summary>
        internal static (IChangeableDocument doc, RuleCollection rules) Analyse(IDataProvider aProvider)
        {
            MemoryBlocks.Allocate();
            IChangeableDocument doc = DocumentManager.CreateDocument(aProvider.Document, aProvider);
            RuleCollection rules = null;
            bool completed = false;
            doc.AnalysisCompleted += (s, e) => { completed = true; rules = (e as CLRTools.EventArgs<RuleCollection>)?.Value; };
            doc.DocumentChanged();
            Stopwatch watch = Stopwatch.StartNew();
            while (!completed && watch.Elapsed < TimeSpan.FromMinutes(2))
                Application.DoEvents();
            Assert.True(completed, "AnalysisCompleted did not fire");
            return (doc, rules);
        }

        internal static IndicatorModel Scores(IChangeableDocument aDoc)
        {
            var engine = (MouldAnalyzer)typeof(AnalysisDocument).GetField("mEngine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aDoc);
            return engine.Document;
        }

        [Fact]
        public void ClosedBoxIsAnalysedAndScoredByTheRules()
        {
            var provider = new BoxPartProvider(60, 40, 3, "ABS", new Vertex(30, 20, 3));
            var (doc, rules) = Analyse(provider);
            try
            {
                IndicatorModel scores = Scores(doc);
                Assert.NotNull(rules);
                Assert.Equal(14, System.Linq.Enumerable.Count(rules));
                Assert.InRange(scores.Manufacturability, 1u, 100u);
                Assert.InRange(scores.Cost, 1u, 100u);
                Assert.InRange(scores.Sustainability, 1u, 100u);
            }
            finally
            {
                doc.Dispose();
            }
        }
    }
}
