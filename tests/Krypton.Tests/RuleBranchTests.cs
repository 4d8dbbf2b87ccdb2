using App.Analysis;
using Geometry;
using Krypton.Rules;
using Xunit;
using static Krypton.Tests.AnalysisTests;

namespace Krypton.Tests
{
    /// <summary>The manufacturability rules' verdicts on parts made to trigger them.</summary>
    public class RuleBranchTests
    {
        /// <summary>
        /// A 100 x 20 mm plate gated at one end. Below 0.49 mm the wall is too thin and the melt freezes before it
        /// reaches the far end; above 8.01 mm the wall is too thick; 3 mm is fine and fills.
        /// </summary>
        [Theory]
        [InlineData(0.4, false, false)]
        [InlineData(3.0, true, true)]
        [InlineData(10.0, false, true)]
        public void WallThicknessAndFill(double aThickness, bool aWallOk, bool aFilled)
        {
            var (doc, rules) = Analyse(new BoxPartProvider(100, 20, aThickness, "ABS", new Vertex(0, 10, aThickness / 2)));
            using (doc)
            {
                Assert.Equal(aWallOk ? 100u : 20u, Value(rules, RuleIds.WallThickness));
                Assert.Equal(!aWallOk, Alerts(rules, RuleIds.WallThickness));
                if (aFilled)
                    Assert.Equal(100u, Value(rules, RuleIds.ShortShot));
                else
                    Assert.True(Value(rules, RuleIds.ShortShot) <= 40u && Alerts(rules, RuleIds.ShortShot), "short shot not reported");
            }
        }

        /// <summary>
        /// A 60 x 40 x 10 mm block pulled along Z: vertical sides lack draft, 5° of draft releases them; a sealed void
        /// cannot be released by either mould half along any axis (its vertical inner walls also lack draft).
        /// </summary>
        [Theory]
        [InlineData(0.0, 0.0, true, false)]
        [InlineData(5.0, 0.0, false, false)]
        [InlineData(5.0, 2.0, true, true)]
        public void DraftAndUndercuts(double aDraft, double aCavityWall, bool aDraftAlert, bool aUndercutAlert)
        {
            var provider = new BoxPartProvider(60, 40, 10, "ABS", new Vertex(30, 20, 0)) { Draft = aDraft, CavityWall = aCavityWall };
            var (doc, rules) = Analyse(provider);
            using (doc)
            {
                Assert.Equal(aDraftAlert, Value(rules, RuleIds.DraftAngle) < 100);
                Assert.Equal(aDraftAlert, Alerts(rules, RuleIds.DraftAngle));
                Assert.Equal(aUndercutAlert, Value(rules, RuleIds.Undercuts) < 100);
                Assert.Equal(aUndercutAlert, Alerts(rules, RuleIds.Undercuts));
            }
        }

        /// <summary>
        /// The knife-edge rule, switched on in the settings, scores the share of the surface that is sharp-edged by its
        /// own bands: the rims of the 60 x 40 x 10 mm block with 5° of draft are about 0.6 % of it, with 20° about 4 %.
        /// </summary>
        [Theory]
        [InlineData(5.0, 100u)]
        [InlineData(20.0, 80u)]
        public void KnifeEdges(double aDraft, uint aValue)
        {
            using (var config = new ConfigTests.TempConfig())
            {
                config.Write("<krypton><rule ruleId=\"KnifeEdge\" enabled=\"true\"/></krypton>");
                var (doc, rules) = Analyse(new BoxPartProvider(60, 40, 10, "ABS", new Vertex(30, 20, 0)) { Draft = aDraft });
                using (doc)
                {
                    Assert.Equal(aValue, Value(rules, RuleIds.KnifeEdge));
                    Assert.Equal(aValue < 100, Alerts(rules, RuleIds.KnifeEdge));
                }
            }
        }
    }
}
