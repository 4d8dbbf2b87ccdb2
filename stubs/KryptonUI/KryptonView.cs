// Stand-in for the KryptonUI library (not available): the pane of one host view. It keeps what the engine tells it
// and raises the user's commands; the WinForms controls (ViewPanel) exist only when the UI is visible.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using CLRTools;
using Krypton;
using Krypton.Rules;
using Material;

namespace KryptonUI
{
    internal sealed class KryptonView : IKryptonUI, IPostEventExecuter
    {
        private const string kInstructions =
            "Krypton judges the part for injection moulding. Pick a material, then press Analyse. " +
            "Each score runs from 0 (poor) to 100 (good); the rules below it show their values and alerts. " +
            "Double-click a rule or an alert to run its action.";

        private readonly IntPtr mHandle;
        private readonly bool mBypassNativeWindow;
        private readonly InjectionLocationsProxy mInjection;
        private readonly AnimateProxy mAnimate;
        private readonly FinishedPartViewProxy mFinishedPartView;
        private readonly Dictionary<string, IMaterial> mPartMaterials = new Dictionary<string, IMaterial>();
        private readonly HashSet<IIndicatorData> mBusy = new HashSet<IIndicatorData>();
        private readonly HashSet<IIndicatorData> mUnavailable = new HashSet<IIndicatorData>();
        private readonly HashSet<IIndicatorData> mDisabled = new HashSet<IIndicatorData>();

        private ViewPanel mPanel;
        private Form mForm;
        private IIndicatorData mData;
        private IAssemblyData mAssemblyParts;
        private IList<IExternalMenuItem> mExportOptions;
        private int mExportVersion;
        private string mMessage;
        private string mHighlight;
        private bool mVisible;
        private int mModalCount;
        private bool mDestroyed;

        public KryptonView(IntPtr aHWnd, IntPtr aBoundTo, bool aBypassNativeWindow, bool aVisible)
        {
            mHandle = aHWnd;
            mBypassNativeWindow = aBypassNativeWindow;
            mInjection = new InjectionLocationsProxy(this);
            mAnimate = new AnimateProxy(this);
            mFinishedPartView = new FinishedPartViewProxy(this);
            if (IUIFactory.CurrentSettings.ShowsInstructions)
                mMessage = kInstructions;

            if (!aVisible)
                return;

            mPanel = new ViewPanel(this);
            Control host = Control.FromHandle(aBoundTo) ?? Control.FromHandle(aHWnd);
            if (host != null)
            {
                mPanel.Dock = DockStyle.Right;
                mPanel.Visible = false;
                host.Controls.Add(mPanel);
            }
            else
            {
                mForm = new Form();
                mForm.Text = string.IsNullOrEmpty(GeneralConfig.HostName) ? "Krypton" : "Krypton - " + GeneralConfig.HostName;
                mForm.FormBorderStyle = FormBorderStyle.SizableToolWindow;
                mForm.ShowInTaskbar = false;
                mForm.ClientSize = new System.Drawing.Size(mPanel.Width, 700);
                mPanel.Dock = DockStyle.Fill;
                mForm.Controls.Add(mPanel);
                mForm.FormClosing += Form_FormClosing;
            }
            mPanel.Render();
        }

        #region State read by the panel

        /// <summary>The host window handle of the view.</summary>
        internal IntPtr Handle
        {
            get { return mHandle; }
        }

        /// <summary>The part shown: the assembly's selected part, else the last one the engine reported.</summary>
        internal IIndicatorData Current
        {
            get
            {
                IIndicatorData current = mAssemblyParts != null ? mAssemblyParts.Current : null;
                return current ?? mData;
            }
        }

        internal IMaterial CurrentMaterial
        {
            get
            {
                IIndicatorData data = Current;
                if (data == null)
                    return null;

                IMaterial material;
                if (data.DocumentName != null && mPartMaterials.TryGetValue(data.DocumentName, out material))
                    return material;
                return data.MaterialSelector != null ? data.MaterialSelector.Material : null;
            }
        }

        internal string StatusText
        {
            get
            {
                IIndicatorData data = Current;
                if (data == null)
                    return "Not analysed";
                if (mBusy.Contains(data))
                    return "Analysing...";
                if (mUnavailable.Contains(data))
                    return data.UnsupportedDataReason == UnsupportedDataReason.NO_REASON ?
                        "Results unavailable" : "Results unavailable: " + data.UnsupportedDataReason;
                if (mDisabled.Contains(data))
                    return "Select a material to analyse the part";
                if (data.RefreshRequired)
                    return "Out of date: press Analyse";
                return "Up to date";
            }
        }

        /// <summary>True when the current part cannot be analysed now (being analysed, or without material).</summary>
        internal bool CommandsBlocked
        {
            get
            {
                IIndicatorData data = Current;
                return data != null && (mBusy.Contains(data) || mDisabled.Contains(data));
            }
        }

        internal string Message
        {
            get { return mMessage; }
        }

        internal string Highlight
        {
            get { return mHighlight; }
        }

        internal IList<IExternalMenuItem> Exports
        {
            get { return mExportOptions; }
        }

        internal int ExportVersion
        {
            get { return mExportVersion; }
        }

        internal InjectionLocationsProxy Injection
        {
            get { return mInjection; }
        }

        internal AnimateProxy Animate
        {
            get { return mAnimate; }
        }

        internal FinishedPartViewProxy FinishedPartView
        {
            get { return mFinishedPartView; }
        }

        #endregion

        #region IKryptonUI

        public event Action<AnalysisRequestInfo, bool> UserRequestedAnalysis;
        public event EventHandler<EventArgs<IntPtr>> CloseKrypton;
        public event EventHandler<MaterialChangedEventArgs> SetMaterialMapping;
        public event EventHandler ResetMaterialMapping;
        public event EventHandler<string> LoadMaterialMapping;
        public event EventHandler RefreshMaterialMapping;
        public event EventHandler ReRunEngine;
        public event EventHandler<EventArgs<UserFocusInfo>> GetUserFocus;
        public event EventHandler HighlightWindowClosed;

        public bool IsVisible
        {
            get { return mPanel != null && mVisible; }
        }

        public bool HasModalDialogOpen
        {
            get { return mModalCount > 0; }
        }

        public IAssemblyData AssemblyParts
        {
            get { return mAssemblyParts; }
            set
            {
                if (mAssemblyParts == value)
                    return;
                if (mAssemblyParts != null)
                    mAssemblyParts.CurrentChanged -= AssemblyParts_CurrentChanged;
                mAssemblyParts = value;
                if (mAssemblyParts != null)
                    mAssemblyParts.CurrentChanged += AssemblyParts_CurrentChanged;
                UpdateDisplay();
            }
        }

        public IList<IExternalMenuItem> ExportOptions
        {
            set
            {
                mExportOptions = value;
                mExportVersion++;
                UpdateDisplay();
            }
        }

        public MaterialSelector CurrentMaterialSelector
        {
            get
            {
                IIndicatorData data = Current;
                return data != null ? data.MaterialSelector : null;
            }
        }

        public IInjectionLocationsProxyHelper InjectionLocationsProxy
        {
            get { return mInjection; }
        }

        public IAnimateProxy AnimateProxy
        {
            get { return mAnimate; }
        }

        public IFinishedPartViewProxy FinishedPartViewProxy
        {
            get { return mFinishedPartView; }
        }

        public void ShowUI()
        {
            mVisible = true;
            if (mPanel == null)
                return;

            if (mForm != null)
            {
                if (!mForm.Visible)
                {
                    if (mBypassNativeWindow)
                        mForm.Show();
                    else
                        mForm.Show(new OwnerWindow(mHandle));
                }
            }
            else
                mPanel.Visible = true;
            UpdateDisplay();
        }

        public void HideUI()
        {
            mVisible = false;
            if (mPanel == null)
                return;

            if (mForm != null)
                mForm.Hide();
            else
                mPanel.Visible = false;
        }

        public void Destroy()
        {
            if (mDestroyed)
                return;
            mDestroyed = true;

            IUIFactory.Forget(this);
            AssemblyParts = null;

            ViewPanel panel = mPanel;
            if (panel == null)
                return;

            if (panel.InvokeRequired)
                panel.Invoke(new MethodInvoker(DisposeControls));
            else
                DisposeControls();
        }

        public void DisableUI(IIndicatorData aData)
        {
            if (aData != null)
                mDisabled.Add(aData);
            UpdateDisplay();
        }

        public void EnableUI(IIndicatorData aData)
        {
            if (aData != null)
                mDisabled.Remove(aData);
            UpdateDisplay();
        }

        public void AddPartMaterial(string aDocumentName, IMaterial aMaterial)
        {
            mPartMaterials[aDocumentName ?? string.Empty] = aMaterial;
            UpdateDisplay();
        }

        public void ShowInjectionLocationsToolbar(RuleActionEventArgs aArgs)
        {
            mInjection.Open();
        }

        public void ToggleAnimationToolbarVisibility(CommandSource aSource)
        {
            mAnimate.ToolbarVisible = !mAnimate.ToolbarVisible;
        }

        public void HighlighterUsed(IIndicatorData aData, ActionId aAction)
        {
            mHighlight = aAction != null && aAction.IsValid() ? aAction.RuleId + ": " + aAction.UserText : null;
            UpdateDisplay();
        }

        public void ConfigIOProblem(string aMessage)
        {
            SetMessage("Configuration problem: " + aMessage);
        }

        public void SetRunResults(IIndicatorData aData)
        {
            if (aData == null)
                return;
            mData = aData;
            mUnavailable.Remove(aData);
            UpdateDisplay();
        }

        public void DataUnavailble(IIndicatorData aData)
        {
            if (aData != null)
                mUnavailable.Add(aData);
            UpdateDisplay();
        }

        public void DataOutofDate(IIndicatorData aData)
        {
            // The document has set aData.RefreshRequired; the status line reads it.
            UpdateDisplay();
        }

        public void RefreshUI(IIndicatorData aData)
        {
            if (aData != null)
                mData = aData;
            UpdateDisplay();
        }

        /// <summary>Makes aData the shown part and brings up the pane's material list (no window when headless).</summary>
        public void SelectMaterial(IIndicatorData aData, CommandSource aSource)
        {
            if (aData != null)
            {
                mData = aData;
                if (mAssemblyParts != null && mAssemblyParts.Contains(aData))
                    mAssemblyParts.Current = aData;
            }
            if (mPanel == null)
                return;

            ShowUI();
            mPanel.FocusMaterials();
        }

        public void ShowAsBusy(IIndicatorData aData, bool aBusy)
        {
            if (aData == null)
                return;
            if (aBusy)
                mBusy.Add(aData);
            else
                mBusy.Remove(aData);
            UpdateDisplay();
        }

        public void ShowMessageBox(string aText, MessageBoxButtons aButtons, MessageBoxIcon aIcon)
        {
            SetMessage(aIcon == MessageBoxIcon.None ? aText : aIcon + ": " + aText);
        }

        public void ShowHelp(IRuleBase aRule)
        {
            StringBuilder text = new StringBuilder(aRule.Name);
            text.Append("\r\n").Append(aRule.Description);
            if (!string.IsNullOrEmpty(aRule.KeyFactor))
                text.Append("\r\nKey factor: ").Append(aRule.KeyFactor);
            SetMessage(text.ToString());
        }

        public void ShowDialog(ShowDialogAction aAction)
        {
            DialogActionDetails details = aAction.Details;
            StringBuilder text = new StringBuilder(details.Title);
            if (details.Values != null)
            {
                foreach (KeyValuePair<string, string> value in details.Values)
                    text.Append("\r\n").Append(value.Key).Append(": ").Append(value.Value);
            }
            text.Append("\r\nIndicator: ").Append(details.IndicatorValue);
            SetMessage(text.ToString());
        }

        #endregion

        /// <summary>Called by an export's handler, the view being the sender of its click, once aFileName is written.</summary>
        public void ExecutePostEvent(PostEventName aEvent, string aFileName)
        {
            SetMessage("Saved " + aFileName);
        }

        #region Commands raised by the panel

        internal void RequestAnalysis(bool aAllParts)
        {
            UserRequestedAnalysis?.Invoke(new AnalysisRequestInfo(this, null), aAllParts);
        }

        internal void RequestReRun()
        {
            ReRunEngine?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Asks the host to close Krypton for this view; hides the pane if the host keeps it.</summary>
        internal void RequestClose()
        {
            CloseKrypton?.Invoke(this, new EventArgs<IntPtr>(mHandle));
            if (!mDestroyed)
                HideUI();
        }

        /// <summary>Gives the shown part this material (the document then analyses it again).</summary>
        internal void ApplyMaterial(Plastic aPlastic)
        {
            MaterialSelector selector = CurrentMaterialSelector;
            if (selector != null)
                selector.Material = aPlastic;
        }

        internal void RequestSetMapping(IMaterial aMaterial)
        {
            SetMaterialMapping?.Invoke(this, new MaterialChangedEventArgs(aMaterial));
        }

        internal void RequestResetMapping()
        {
            ResetMaterialMapping?.Invoke(this, EventArgs.Empty);
        }

        internal void RequestLoadMapping(string aFileName)
        {
            LoadMaterialMapping?.Invoke(this, aFileName);
        }

        internal void RequestRefreshMaterial()
        {
            RefreshMaterialMapping?.Invoke(this, EventArgs.Empty);
        }

        internal void RequestFocus()
        {
            GetUserFocus?.Invoke(this, new EventArgs<UserFocusInfo>(new UserFocusInfo(mHandle)));
        }

        internal void RequestHighlightClosed()
        {
            mHighlight = null;
            HighlightWindowClosed?.Invoke(this, EventArgs.Empty);
            UpdateDisplay();
        }

        internal void SelectPart(IIndicatorData aData)
        {
            if (mAssemblyParts != null && aData != null)
                mAssemblyParts.Current = aData;
        }

        internal void RunAction(RuleAction aAction)
        {
            if (aAction != null && aAction.Execute != null)
                aAction.Execute(new RuleActionEventArgs(aAction));
        }

        internal DialogResult RunModal(CommonDialog aDialog)
        {
            mModalCount++;
            try
            {
                return aDialog.ShowDialog(mPanel);
            }
            finally
            {
                mModalCount--;
            }
        }

        #endregion

        /// <summary>Redraws the panel on its own thread; nothing to do when headless.</summary>
        internal void UpdateDisplay()
        {
            ViewPanel panel = mPanel;
            if (panel == null || panel.IsDisposed)
                return;

            if (panel.InvokeRequired)
                panel.BeginInvoke(new MethodInvoker(panel.Render));
            else
                panel.Render();
        }

        private void SetMessage(string aText)
        {
            mMessage = aText;
            Trace.WriteLine(aText, "KryptonUI");
            UpdateDisplay();
        }

        private void AssemblyParts_CurrentChanged(IAssemblyData aParts)
        {
            UpdateDisplay();
        }

        private void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.UserClosing)
                return;
            e.Cancel = true;
            RequestClose();
        }

        private void DisposeControls()
        {
            UserControl scene = mFinishedPartView.Scene;
            if (scene != null && scene.Parent != null)
                scene.Parent.Controls.Remove(scene);

            if (mPanel.Parent != null)
                mPanel.Parent.Controls.Remove(mPanel);
            mPanel.Dispose();
            mPanel = null;
            if (mForm != null)
            {
                mForm.FormClosing -= Form_FormClosing;
                mForm.Dispose();
                mForm = null;
            }
        }

        /// <summary>The host's view window as the owner of the pane's tool window.</summary>
        private sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr aHandle)
            {
                Handle = aHandle;
            }

            public IntPtr Handle { get; }
        }
    }
}
