/*
 * Checks that the plug-in's per-user XML config file is read, written and reset correctly, each
 * test redirecting it into a throw-away folder through TempConfig. The tests write XML into that
 * file, then make the code re-read it. Rule settings are re-read through Analyse or
 * Manager.LoadConfig, ranges and processing values by DataRangeManager.Release followed by
 * GetManager, and inspector thresholds by ConfigWrapper.Reset. The tests that touch
 * DataRangeManager or ConfigWrapper release or reset them in finally, so later tests read afresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Analysis;
using CLRTools;
using Geometry;
using Geometry.Inspectors;
using Krypton.Rules;
using Xunit;

namespace Krypton.Tests
{
    /// <summary>The per-user config file (root "krypton") shared by the rule settings, the data ranges and the inspector thresholds.</summary>
    public class ConfigTests
    {
        /// <summary>Points ApplicationData (Mono reads XDG_CONFIG_HOME on each call) at a temporary folder, deleted afterwards.</summary>
        internal sealed class TempConfig : IDisposable
        {
            /// <summary>
            /// Captured in a field initialiser, so before the constructor changes the variable;
            /// Dispose puts it back, even when it was unset (null).
            /// </summary>
            private readonly string mOld = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            /// <summary>
            /// A new folder name per instance, so no two tests share a config file.
            /// </summary>
            private readonly string mDir = Path.Combine(Path.GetTempPath(), "krypton-config-" + Guid.NewGuid().ToString("N"));

            public TempConfig()
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mDir);
                File = AssemblyUtils.GetAppDataConfigFile(typeof(Manager));
                Assert.StartsWith(mDir, File); // never touch the user's real file
            }

            public string File { get; }

            public void Write(string aXml)
            {
                // The folder does not exist until the first write, so it is created here.
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                System.IO.File.WriteAllText(File, aXml);
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mOld);
                // A test that never wrote leaves no folder to delete.
                if (Directory.Exists(mDir))
                    Directory.Delete(mDir, true);
            }
        }

        [Fact]
        public void RuleSettingsFromTheFileAreAppliedAndUnreadableOnesReported()
        {
            using (var config = new TempConfig())
            {
                // DraftAngle is switched off, WallThickness reweighted and SinkMarks given an
                // enabled value that is not a boolean.
                config.Write("<krypton><rule ruleId=\"DraftAngle\" enabled=\"false\"/><rule ruleId=\"WallThickness\" weight=\"0.5\"/>" +
                             "<rule ruleId=\"SinkMarks\" enabled=\"maybe\"/></krypton>");
                var (doc, rules) = AnalysisTests.Analyse(new BoxPartProvider(60, 40, 3, "ABS", new Vertex(30, 20, 3)));
                doc.Dispose();
                Assert.False(rules.GetRule(RuleIds.DraftAngle).ShouldRun);
                Assert.Equal(0.5, rules.GetRule(RuleIds.WallThickness).Weight);
                // The unreadable enabled value leaves SinkMarks running rather than turning it
                // off.
                Assert.True(rules.GetRule(RuleIds.SinkMarks).ShouldRun);

                var problems = new List<string>();
                // A fresh Manager on the same rules, with the handler attached before either load
                // so both problems are caught.
                var manager = new Manager(rules);
                manager.LoadProblem += (s, message) => problems.Add(message);
                manager.LoadConfig(); // the unreadable value
                // Cut-off XML, so the next load fails on the file as a whole rather than on one
                // value.
                config.Write("<krypton><rule ruleId=");
                manager.LoadConfig(); // the unreadable file
                // One message per load: the first names the rule, the second starts with the
                // file's path.
                Assert.Equal(2, problems.Count);
                Assert.Contains("SinkMarks", problems[0]);
                Assert.StartsWith(config.File, problems[1]);
            }
        }

        [Fact]
        public void RangesAndThresholdsAreSavedInTheSharedFileAndRestoredToDefaults()
        {
            using (var config = new TempConfig())
            {
                try
                {
                    // Two bands, 0–2 and 2–10, with indicator values 90 and 40, plus a Default of
                    // 30.
                    var draft = new DataRanges { new DataRange(0, 2, 90), new DataRange(2, 10, 40) };
                    draft.Default = 30;
                    DataRangeManager.GetManager().SetRanges(new DataRangesDictionary { { RuleIds.DraftAngle, draft } });
                    ConfigWrapper.VariantLowerTolerance = 0.7;
                    ConfigWrapper.LowDraftAngle = 1.5;

                    // Read back as at the next start.
                    DataRangeManager.GetManager().Release();
                    // Release and Reset drop what is held in memory, so the following reads come
                    // from the file just written.
                    ConfigWrapper.Reset();
                    Assert.True(DataRangeManager.GetManager().TryGetRange(RuleIds.DraftAngle, out DataRanges read));
                    Assert.Equal(new[] { (0.0, 2.0, 90u), (2.0, 10.0, 40u) }, read.Select(r => (r.Min, r.Max, r.IndicatorVal)));
                    Assert.Equal(30u, read.Default);
                    // VariantHighTolerance was never set and keeps its 1.2 default.
                    Assert.Equal(new[] { 0.7, 1.2, 1.5 }, new[] { ConfigWrapper.VariantLowerTolerance, ConfigWrapper.VariantHighTolerance, ConfigWrapper.LowDraftAngle });

                    // Restoring defaults removes the shared file outright, as the next asserts
                    // show, and the defaults come back on the next read.
                    DataRangeManager.GetManager().RestoreDefaults();
                    ConfigWrapper.Reset();
                    Assert.False(File.Exists(config.File));
                    DataRangeManager.GetManager().TryGetRange(RuleIds.DraftAngle, out read);
                    Assert.Equal(DraftAngleRule.CreateDraftRanges().Select(r => (r.Min, r.Max, r.IndicatorVal)), read.Select(r => (r.Min, r.Max, r.IndicatorVal)));
                    Assert.Equal(new[] { 0.8, 1.2, 0.5 }, new[] { ConfigWrapper.VariantLowerTolerance, ConfigWrapper.VariantHighTolerance, ConfigWrapper.LowDraftAngle });
                }
                finally
                {
                    // Runs even after a failed assert, so no later test sees ranges or thresholds
                    // cached from this folder.
                    DataRangeManager.GetManager().Release();
                    ConfigWrapper.Reset();
                }
            }
        }

        [Fact]
        public void DraftThresholdFromTheFileAppliesToTheFirstAnalysis()
        {
            using (var config = new TempConfig())
            {
                try
                {
                    // The draft threshold is in the file before the first analysis, not changed
                    // afterwards.
                    config.Write("<krypton><draftInspector sin=\"6\"/></krypton>");
                    ConfigWrapper.Reset(); // as at the start
                    // A 10 mm deep box whose sides lean 5°, gated at the centre of its bottom
                    // face.
                    var (doc, rules) = AnalysisTests.Analyse(new BoxPartProvider(60, 40, 10, "ABS", new Vertex(30, 20, 0)) { Draft = 5 });
                    doc.Dispose();
                    Assert.True(AnalysisTests.Alerts(rules, RuleIds.DraftAngle), "5° of draft is less than the 6° asked for");
                }
                finally
                {
                    ConfigWrapper.Reset();
                }
            }
        }

        [Fact]
        public void ProcessingValuesAreReadInTheFilesFormatUnderAnyCulture()
        {
            // The caller's culture, put back in finally since CurrentCulture affects everything
            // else run on this thread.
            CultureInfo culture = CultureInfo.CurrentCulture;
            using (var config = new TempConfig())
            {
                try
                {
                    CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // decimal comma
                    // Values use '.' decimals; a parse under de-DE treats '.' as a group separator
                    // and would read 2.5 as 25.
                    config.Write("<krypton><ruleAncillary><ait val=\"50000000.5\"/>" +
                                 "<processingWeight veryLow=\"2.5\" low=\"7.5\" medium=\"12.5\" high=\"17.5\" veryHigh=\"22.5\"/></ruleAncillary></krypton>");
                    // Drops the held manager so GetManager builds one that reads this file.
                    DataRangeManager.GetManager().Release();
                    DataRangeManager manager = DataRangeManager.GetManager();
                    Assert.Equal(new[] { 50000000.5, 2.5, 7.5, 12.5, 17.5, 22.5 }, new[] { manager.MaxPressureDrop, manager.EnergyWeightVeryLow,
                        manager.EnergyWeightLow, manager.EnergyWeightMedium, manager.EnergyWeightHigh, manager.EnergyWeightVeryHigh });
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                    DataRangeManager.GetManager().Release();
                }
            }
        }
    }
}
