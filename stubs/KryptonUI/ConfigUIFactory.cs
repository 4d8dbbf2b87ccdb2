// Stand-in for the KryptonUI library (not available): the settings window (inspection thresholds and rule ranges),
// a non-modal singleton built in code. It saves through ConfigWrapper and DataRangeManager.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Geometry.Inspectors;
using Krypton.Rules;

namespace KryptonUI
{
    public static class ConfigUIFactory
    {
        private static ConfigForm sForm;

        /// <summary>The settings window (made again once it was closed).</summary>
        public static Form Create()
        {
            if (sForm == null || sForm.IsDisposed)
                sForm = new ConfigForm();
            return sForm;
        }

        public static void Destroy()
        {
            if (sForm != null)
            {
                sForm.Dispose();
                sForm = null;
            }
        }
    }

    internal sealed class ConfigForm : Form
    {
        /// <summary>The inspection thresholds of ConfigWrapper: caption, read, write (a write saves).</summary>
        private static readonly Tuple<string, Func<double>, Action<double>>[] sThresholds =
        {
            Tuple.Create<string, Func<double>, Action<double>>("Low draft angle (degrees)", () => ConfigWrapper.LowDraftAngle, v => ConfigWrapper.LowDraftAngle = v),
            Tuple.Create<string, Func<double>, Action<double>>("Far too thin (ratio of nominal wall)", () => ConfigWrapper.LarglyVariantLowerTolerance, v => ConfigWrapper.LarglyVariantLowerTolerance = v),
            Tuple.Create<string, Func<double>, Action<double>>("Too thin (ratio of nominal wall)", () => ConfigWrapper.VariantLowerTolerance, v => ConfigWrapper.VariantLowerTolerance = v),
            Tuple.Create<string, Func<double>, Action<double>>("Too thick (ratio of nominal wall)", () => ConfigWrapper.VariantHighTolerance, v => ConfigWrapper.VariantHighTolerance = v),
            Tuple.Create<string, Func<double>, Action<double>>("Far too thick (ratio of nominal wall)", () => ConfigWrapper.LarglyVariantHighTolerance, v => ConfigWrapper.LarglyVariantHighTolerance = v),
            Tuple.Create<string, Func<double>, Action<double>>("Knife edge thickness (m)", () => ConfigWrapper.KnifeEdgeThickness, v => ConfigWrapper.KnifeEdgeThickness = v)
        };

        private readonly TextBox[] mThresholds = new TextBox[sThresholds.Length];
        private readonly ComboBox mRule;
        private readonly TextBox mDefault;
        private readonly TextBox mRanges;
        private readonly Label mStatus;

        /// <summary>The texts being edited, per rule id: default indicator and ranges ("min max indicator" per line).</summary>
        private readonly Dictionary<string, string[]> mEdits = new Dictionary<string, string[]>();
        private string mShownRule;

        public ConfigForm()
        {
            Text = "Krypton settings";
            ClientSize = new Size(440, 560);

            TableLayoutPanel thresholds = new TableLayoutPanel();
            thresholds.ColumnCount = 2;
            thresholds.AutoSize = true;
            for (int index = 0; index < sThresholds.Length; index++)
            {
                mThresholds[index] = new TextBox();
                mThresholds[index].Width = 120;
                thresholds.Controls.Add(ViewPanel.NewLabel(sThresholds[index].Item1), 0, index);
                thresholds.Controls.Add(mThresholds[index], 1, index);
            }

            mRule = new ComboBox();
            mRule.DropDownStyle = ComboBoxStyle.DropDownList;
            mRule.Width = 200;
            mRule.SelectedIndexChanged += delegate { ShowRule(mRule.SelectedItem as string); };
            mDefault = new TextBox();
            mDefault.Width = 60;
            mRanges = new TextBox();
            mRanges.Multiline = true;
            mRanges.ScrollBars = ScrollBars.Vertical;
            mRanges.Size = new Size(400, 160);
            mStatus = ViewPanel.NewLabel(string.Empty);

            FlowLayoutPanel layout = new FlowLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.FlowDirection = FlowDirection.TopDown;
            layout.WrapContents = false;
            layout.AutoScroll = true;
            layout.Controls.AddRange(new Control[]
            {
                Title("Inspection thresholds"), thresholds,
                Title("Rule ranges"), Row(ViewPanel.NewLabel("Rule:"), mRule, ViewPanel.NewLabel("Default indicator:"), mDefault),
                ViewPanel.NewLabel("One range per line: min max indicator"), mRanges,
                Row(ViewPanel.NewButton("Save", delegate { Save(); }), ViewPanel.NewButton("Restore defaults", delegate { RestoreDefaults(); }),
                    ViewPanel.NewButton("Close", delegate { Close(); })),
                mStatus
            });
            Controls.Add(layout);

            LoadValues();
        }

        private static DataRangeManager Manager
        {
            get { return DataRangeManager.GetManager(); }
        }

        /// <summary>Fills the window from ConfigWrapper and DataRangeManager, dropping unsaved edits.</summary>
        private void LoadValues()
        {
            for (int index = 0; index < sThresholds.Length; index++)
                mThresholds[index].Text = Manager.ToString(sThresholds[index].Item2());

            mEdits.Clear();
            foreach (KeyValuePair<string, DataRanges> rule in Manager.GetAllRanges())
            {
                StringBuilder ranges = new StringBuilder();
                foreach (DataRange range in rule.Value)
                    ranges.Append(Manager.ToString(range.Min)).Append(' ').Append(Manager.ToString(range.Max)).Append(' ').Append(range.IndicatorVal).Append("\r\n");
                mEdits[rule.Key] = new[] { rule.Value.Default.ToString(), ranges.ToString() };
            }

            string shown = mShownRule;
            mShownRule = null;
            mRule.Items.Clear();
            foreach (string ruleId in mEdits.Keys)
                mRule.Items.Add(ruleId);
            if (mRule.Items.Count > 0)
                mRule.SelectedIndex = shown != null && mRule.Items.Contains(shown) ? mRule.Items.IndexOf(shown) : 0;
        }

        private void ShowRule(string aRuleId)
        {
            KeepEdits();
            mShownRule = aRuleId;
            string[] edit;
            if (aRuleId != null && mEdits.TryGetValue(aRuleId, out edit))
            {
                mDefault.Text = edit[0];
                mRanges.Text = edit[1];
            }
        }

        private void KeepEdits()
        {
            if (mShownRule != null)
                mEdits[mShownRule] = new[] { mDefault.Text, mRanges.Text };
        }

        /// <summary>Reads every field first; saves only when all of them are numbers.</summary>
        private void Save()
        {
            KeepEdits();

            double[] thresholds = new double[sThresholds.Length];
            for (int index = 0; index < sThresholds.Length; index++)
            {
                if (!Manager.TryParse(mThresholds[index].Text.Trim(), out thresholds[index]))
                {
                    mStatus.Text = "Not a number: " + sThresholds[index].Item1;
                    return;
                }
            }

            DataRangesDictionary ranges = new DataRangesDictionary();
            foreach (KeyValuePair<string, string[]> edit in mEdits)
            {
                string error;
                DataRanges rule = ParseRanges(edit.Value[0], edit.Value[1], out error);
                if (rule == null)
                {
                    mStatus.Text = edit.Key + ": " + error;
                    return;
                }
                ranges[edit.Key] = rule;
            }

            for (int index = 0; index < sThresholds.Length; index++)
                sThresholds[index].Item3(thresholds[index]);
            Manager.SetRanges(ranges);
            Manager.Init();
            LoadValues();
            mStatus.Text = "Saved.";
        }

        private static DataRanges ParseRanges(string aDefault, string aRanges, out string aError)
        {
            DataRanges result = new DataRanges();
            uint value;
            if (!uint.TryParse(aDefault.Trim(), out value))
            {
                aError = "the default indicator is not a whole number";
                return null;
            }
            result.Default = value;

            string[] lines = aRanges.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                double min, max;
                if (parts.Length != 3 || !Manager.TryParse(parts[0], out min) || !Manager.TryParse(parts[1], out max) ||
                    !uint.TryParse(parts[2], out value))
                {
                    aError = "\"" + line + "\" is not \"min max indicator\"";
                    return null;
                }
                result.Add(new DataRange(min, max, value));
            }
            aError = null;
            return result;
        }

        private void RestoreDefaults()
        {
            Manager.RestoreDefaults();
            ConfigWrapper.Reset();
            LoadValues();
            mStatus.Text = "Defaults restored.";
        }

        private static Label Title(string aText)
        {
            Label label = ViewPanel.NewLabel(aText);
            label.Font = new Font(label.Font, FontStyle.Bold);
            return label;
        }

        private static FlowLayoutPanel Row(params Control[] aControls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = true;
            row.WrapContents = false;
            row.Controls.AddRange(aControls);
            return row;
        }
    }
}
