// Stand-in for the KryptonUI library (not available): the WinForms panel of a view, built in code. It shows
// the scores, the rules with their values and alerts, the material and the state, and turns clicks into commands.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CLRTools;
using Krypton;
using Krypton.Rules;
using Material;

namespace KryptonUI
{
    internal sealed class ViewPanel : UserControl
    {
        private const int kWidth = 400;
        private const int kInnerWidth = kWidth - 30;

        private readonly KryptonView mView;
        private readonly Label mStatus;
        private readonly Label mScores;
        private readonly Label mMaterial;
        private readonly ComboBox mMaterials;
        private readonly Button mMapMaterial;
        private readonly Button mAnalyse;
        private readonly Button mAnalyseAll;
        private readonly Button mReRun;
        private readonly Control mAssemblyRow;
        private readonly ComboBox mParts;
        private readonly TreeView mRules;
        private readonly Label mHighlight;
        private readonly TextBox mMessage;
        private readonly Control mInjectionSection;
        private readonly CheckBox mShowLocations;
        private readonly Label mLocations;
        private readonly Control mAnimationSection;
        private readonly Label mFrame;
        private readonly Panel mScene;
        private readonly FlowLayoutPanel mExports;
        private int mExportVersion = -1;
        private bool mRendering;

        public ViewPanel(KryptonView aView)
        {
            mView = aView;
            Width = kWidth;

            mStatus = NewLabel();
            mStatus.Font = new Font(Font, FontStyle.Bold);
            mScores = NewLabel();
            mMaterial = NewLabel();

            mMaterials = new ComboBox();
            mMaterials.DropDownStyle = ComboBoxStyle.DropDownList;
            mMaterials.Width = kInnerWidth;
            foreach (Plastic plastic in Plastics.GetDB().All)
                mMaterials.Items.Add(new Item(plastic, Describe(plastic)));
            mMaterials.SelectionChangeCommitted += delegate
            {
                Item item = mMaterials.SelectedItem as Item;
                if (!mRendering && item != null)
                    mView.ApplyMaterial((Plastic)item.Value);
            };

            mMapMaterial = NewButton("Map CAD material", delegate { mView.RequestSetMapping(mView.CurrentMaterial); });
            Control materialRow = Row(
                mMapMaterial,
                NewButton("Reset mapping", delegate { mView.RequestResetMapping(); }),
                NewButton("Load mapping...", delegate { LoadMapping(); }),
                NewButton("Refresh material", delegate { mView.RequestRefreshMaterial(); }));

            mAnalyse = NewButton("Analyse", delegate { mView.RequestAnalysis(false); });
            mAnalyseAll = NewButton("Analyse all parts", delegate { mView.RequestAnalysis(true); });
            mReRun = NewButton("Re-run", delegate { mView.RequestReRun(); });
            Control commandRow = Row(mAnalyse, mAnalyseAll, mReRun, NewButton("Close", delegate { mView.RequestClose(); }));

            mParts = new ComboBox();
            mParts.DropDownStyle = ComboBoxStyle.DropDownList;
            mParts.Width = kInnerWidth - 60;
            mParts.SelectionChangeCommitted += delegate
            {
                Item item = mParts.SelectedItem as Item;
                if (!mRendering && item != null)
                    mView.SelectPart((IIndicatorData)item.Value);
            };
            mAssemblyRow = Row(NewLabel("Part:"), mParts);

            mRules = new TreeView();
            mRules.Size = new Size(kInnerWidth, 240);
            mRules.ShowNodeToolTips = true;
            mRules.NodeMouseDoubleClick += (sender, e) => mView.RunAction(e.Node.Tag as RuleAction);
            mHighlight = NewLabel();
            Control ruleRow = Row(
                NewButton("Run action", delegate { if (mRules.SelectedNode != null) mView.RunAction(mRules.SelectedNode.Tag as RuleAction); }),
                NewButton("Clear highlight", delegate { mView.RequestHighlightClosed(); }),
                mHighlight);

            mMessage = new TextBox();
            mMessage.Multiline = true;
            mMessage.ReadOnly = true;
            mMessage.ScrollBars = ScrollBars.Vertical;
            mMessage.Size = new Size(kInnerWidth, 90);

            InjectionLocationsProxy injection = mView.Injection;
            mShowLocations = NewToggle("Show", on => injection.RequestShow(on));
            mLocations = NewLabel();
            mInjectionSection = Section("Injection locations", injection.RequestFocus, Row(
                mShowLocations,
                NewButton("Add", delegate { injection.RequestAdd(); }),
                NewButton("Remove", delegate { injection.RequestRemove(); }),
                NewButton("Move", delegate { injection.RequestMove(); }),
                NewButton("Done", delegate { injection.RaiseDone(); }),
                mLocations));

            AnimateProxy animate = mView.Animate;
            mFrame = NewLabel();
            mAnimationSection = Section("Animation", animate.RequestFocus, Row(
                NewButton("Play", delegate { animate.RequestPlay(-1); }),
                NewButton("Pause", delegate { animate.RequestPause(); }),
                NewButton("Stop", delegate { animate.RequestStop(); }),
                NewToggle("Loop", on => animate.RequestLoop(on)),
                NewButton("Done", delegate { animate.RequestDone(); }),
                mFrame));

            FinishedPartViewProxy finishedPart = mView.FinishedPartView;
            mScene = new Panel();
            mScene.Size = new Size(kInnerWidth, 220);
            mScene.BorderStyle = BorderStyle.FixedSingle;
            Control finishedPartSection = Section("Finished part view", null, Row(
                NewToggle("Show", on => finishedPart.RequestShow(on)),
                NewButton("Save image", delegate { finishedPart.RequestSaveImage(); }),
                NewButton("Material properties", delegate { finishedPart.RequestMaterialProperties(); }),
                NewToggle("Defects", on => finishedPart.RequestDefects(on)),
                NewToggle("Environment", on => finishedPart.RequestEnvironment(on)),
                NewButton("Refresh", delegate { finishedPart.RequestRefresh(); })), mScene);

            mExports = Row();
            mExports.WrapContents = false; // filled later: a wrapping row would keep the width it had for fewer buttons
            Control exportSection = Section("Export", null, mExports);

            FlowLayoutPanel layout = new FlowLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.FlowDirection = FlowDirection.TopDown;
            layout.WrapContents = false;
            layout.AutoScroll = true;
            layout.Controls.AddRange(new Control[]
            {
                mStatus, mScores, mMaterial, mMaterials, materialRow, commandRow, mAssemblyRow, mRules, ruleRow,
                mMessage, mInjectionSection, mAnimationSection, finishedPartSection, exportSection
            });
            Controls.Add(layout);

            Enter += delegate { mView.RequestFocus(); };
        }

        internal void FocusMaterials()
        {
            mMaterials.Focus();
        }

        /// <summary>Shows the view's state; called on the panel's thread.</summary>
        internal void Render()
        {
            if (IsDisposed)
                return;

            mRendering = true;
            try
            {
                IIndicatorData data = mView.Current;
                mStatus.Text = mView.StatusText;
                mScores.Text = data == null ? "Manufacturability -   Cost -   Sustainability -" :
                    string.Format("Manufacturability {0}   Cost {1}   Sustainability {2}", data.Manufacturability, data.Cost, data.Sustainability);

                IMaterial material = mView.CurrentMaterial;
                mMaterial.Text = "Material: " + Describe(material);
                mMaterials.SelectedIndex = IndexOf(mMaterials, item => material != null && ((IMaterial)item).Id == material.Id);
                mMaterials.Enabled = mView.CurrentMaterialSelector != null;
                mMapMaterial.Enabled = material != null;

                IAssemblyData parts = mView.AssemblyParts;
                mAssemblyRow.Visible = parts != null;
                mAnalyseAll.Visible = parts != null;
                mParts.Items.Clear();
                if (parts != null)
                {
                    foreach (IIndicatorData part in parts)
                        mParts.Items.Add(new Item(part, part.DocumentName));
                    mParts.SelectedIndex = IndexOf(mParts, item => item == parts.Current);
                }

                bool blocked = mView.CommandsBlocked;
                mAnalyse.Enabled = !blocked;
                mAnalyseAll.Enabled = !blocked;
                mReRun.Enabled = !blocked;

                ShowRules(data);
                mHighlight.Text = mView.Highlight ?? string.Empty;
                mMessage.Text = mView.Message ?? string.Empty;

                InjectionLocationsProxy injection = mView.Injection;
                mInjectionSection.Visible = injection.ToolbarVisible;
                mShowLocations.Checked = injection.Showing;
                mLocations.Text = "Locations: " + injection.Count;

                AnimateProxy animate = mView.Animate;
                mAnimationSection.Visible = animate.ToolbarVisible;
                mFrame.Text = (animate.Playing ? "Playing, frame " : "Frame ") + animate.LastFrame;

                UserControl scene = mView.FinishedPartView.Scene;
                if (scene != null && scene.Parent != mScene)
                {
                    mScene.Controls.Clear();
                    scene.Dock = DockStyle.Fill;
                    mScene.Controls.Add(scene);
                }
                mScene.Visible = scene != null;

                if (mExportVersion != mView.ExportVersion)
                {
                    mExportVersion = mView.ExportVersion;
                    ShowExports(mView.Exports);
                }
                foreach (Control button in mExports.Controls)
                    button.Enabled = ((IExternalMenuItem)button.Tag).Enabled;
            }
            finally
            {
                mRendering = false;
            }
        }

        /// <summary>One branch per score, holding its rules; under a rule its alerts and their further actions.</summary>
        private void ShowRules(IIndicatorData aData)
        {
            mRules.BeginUpdate();
            mRules.Nodes.Clear();
            if (aData != null && aData.Rules != null)
            {
                SortedDictionary<IndicatorType, TreeNode> groups = new SortedDictionary<IndicatorType, TreeNode>();
                foreach (IRuleBase rule in aData.Rules)
                {
                    IndicatorType type = aData.Rules.GetType(rule);
                    TreeNode group;
                    if (!groups.TryGetValue(type, out group))
                    {
                        group = new TreeNode(Heading(type, aData));
                        groups.Add(type, group);
                    }

                    TreeNode ruleNode = new TreeNode(rule.Name + ": " + rule.IndicatorValue + (rule.ShouldRun ? string.Empty : " (not run)"));
                    ruleNode.Tag = rule.DefaultAction;
                    ruleNode.ToolTipText = rule.Description;
                    if (rule.Alerts != null)
                    {
                        foreach (Alert alert in rule.Alerts)
                        {
                            if (alert.ActionCount == 0)
                                continue;
                            TreeNode alertNode = ActionNode("Alert: ", alert.GetAction(0));
                            for (uint index = 1; index < alert.ActionCount; index++)
                                alertNode.Nodes.Add(ActionNode(string.Empty, alert.GetAction(index)));
                            ruleNode.Nodes.Add(alertNode);
                        }
                    }
                    group.Nodes.Add(ruleNode);
                }
                foreach (TreeNode group in groups.Values)
                {
                    mRules.Nodes.Add(group);
                    group.ExpandAll();
                }
            }
            mRules.EndUpdate();
        }

        private void ShowExports(IList<IExternalMenuItem> aItems)
        {
            mExports.Controls.Clear();
            if (aItems == null)
                return;

            foreach (IExternalMenuItem item in aItems)
            {
                if (item.SaveMenuItem)
                {
                    AddExport(item, "Save", PostEventName.Save);
                    AddExport(item, "Save as...", PostEventName.SaveAs);
                }
                else
                    AddExport(item, item.Text, PostEventName.Save);
            }
        }

        /// <summary>A button that sends aEvent to the item's handler, with the view (an IPostEventExecuter) as the sender.</summary>
        private void AddExport(IExternalMenuItem aItem, string aText, PostEventName aEvent)
        {
            Button button = NewButton(aText, delegate { aItem.Click?.Invoke(mView, new EventArgs<PostEventName>(aEvent)); });
            button.Tag = aItem;
            mExports.Controls.Add(button);
        }

        private void LoadMapping()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Load material mapping";
                dialog.Filter = "All files (*.*)|*.*";
                if (mView.RunModal(dialog) == DialogResult.OK)
                    mView.RequestLoadMapping(dialog.FileName);
            }
        }

        private static string Heading(IndicatorType aType, IIndicatorData aData)
        {
            switch (aType)
            {
                case IndicatorType.Manufacturability:
                    return "Manufacturability " + aData.Manufacturability;
                case IndicatorType.Cost:
                    return "Cost " + aData.Cost;
                case IndicatorType.Sustainability:
                    return "Sustainability " + aData.Sustainability;
                default:
                    return aType.ToString();
            }
        }

        private static TreeNode ActionNode(string aPrefix, RuleAction aAction)
        {
            TreeNode node = new TreeNode(aPrefix + aAction.Name);
            node.Tag = aAction;
            node.ToolTipText = aAction.Description;
            return node;
        }

        private static string Describe(IMaterial aMaterial)
        {
            if (aMaterial == null)
                return "(none)";
            Plastic plastic = aMaterial as Plastic;
            return plastic != null && !string.IsNullOrEmpty(plastic.TradeName) ? plastic.TradeName + " (" + plastic.Id + ")" : aMaterial.Id;
        }

        private static int IndexOf(ComboBox aBox, Predicate<object> aMatch)
        {
            for (int index = 0; index < aBox.Items.Count; index++)
            {
                if (aMatch(((Item)aBox.Items[index]).Value))
                    return index;
            }
            return -1;
        }

        internal static Label NewLabel(string aText = "")
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Text = aText;
            label.Margin = new Padding(3, 6, 3, 3);
            return label;
        }

        internal static Button NewButton(string aText, EventHandler aClick)
        {
            Button button = new Button();
            button.Text = aText;
            button.AutoSize = true;
            button.Click += aClick;
            return button;
        }

        private CheckBox NewToggle(string aText, Action<bool> aChanged)
        {
            CheckBox toggle = new CheckBox();
            toggle.Text = aText;
            toggle.Appearance = Appearance.Button;
            toggle.AutoSize = true;
            toggle.CheckedChanged += delegate
            {
                if (!mRendering)
                    aChanged(toggle.Checked);
            };
            return toggle;
        }

        private static FlowLayoutPanel Row(params Control[] aControls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.FlowDirection = FlowDirection.LeftToRight;
            row.WrapContents = true;
            row.AutoSize = true;
            row.MaximumSize = new Size(kInnerWidth, 0);
            row.Controls.AddRange(aControls);
            return row;
        }

        /// <summary>A titled block; aFocus (when given) runs when the user enters it.</summary>
        private static Control Section(string aTitle, Action aFocus, params Control[] aControls)
        {
            FlowLayoutPanel section = new FlowLayoutPanel();
            section.FlowDirection = FlowDirection.TopDown;
            section.WrapContents = false;
            section.AutoSize = true;
            Label title = NewLabel(aTitle);
            title.Font = new Font(title.Font, FontStyle.Bold);
            section.Controls.Add(title);
            section.Controls.AddRange(aControls);
            if (aFocus != null)
                section.Enter += delegate { aFocus(); };
            return section;
        }

        /// <summary>A list entry that shows a text for its value.</summary>
        private sealed class Item
        {
            private readonly string mText;

            public Item(object aValue, string aText)
            {
                Value = aValue;
                mText = aText;
            }

            public object Value { get; }

            public override string ToString()
            {
                return mText;
            }
        }
    }
}
