// Stand-in for the KryptonUI library (not available): the per-view task pane interface and its small payload types.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CLRTools;
using Krypton.Rules;
using Material;

namespace KryptonUI
{
    /// <summary>
    /// Tells the UI where a command came from: the host's API.
    /// </summary>
    public enum CommandSource
    {
        API,
    }

    /// <summary>
    /// Payload of the user's "Analyse" command: the view it came from and the part's document
    /// (null for the view's current part).
    /// </summary>
    public class AnalysisRequestInfo
    {
        public AnalysisRequestInfo(IKryptonUI aUI, object aData)
        {
            UI = aUI;
            Data = aData;
        }

        public IKryptonUI UI { get; }

        public object Data { get; }
    }

    /// <summary>
    /// Says which view (by its host window handle) wants the user's focus; handed on to the host unchanged.
    /// </summary>
    public class UserFocusInfo
    {
        public UserFocusInfo(IntPtr aViewHandle)
        {
            ViewHandle = aViewHandle;
        }

        public IntPtr ViewHandle { get; }
    }

    /// <summary>
    /// The task pane of one host view: shows scores, rules and material, and raises the user's commands.
    /// </summary>
    public interface IKryptonUI
    {
        void Destroy();
        void ShowUI();
        void HideUI();
        void DisableUI(IIndicatorData aData);
        void EnableUI(IIndicatorData aData);
        void AddPartMaterial(string aDocumentName, IMaterial aMaterial);
        void ShowInjectionLocationsToolbar(RuleActionEventArgs aArgs);
        void ToggleAnimationToolbarVisibility(CommandSource aSource);
        void HighlighterUsed(IIndicatorData aData, ActionId aAction);
        void ConfigIOProblem(string aMessage);
        void SetRunResults(IIndicatorData aData);
        void DataUnavailble(IIndicatorData aData);
        void DataOutofDate(IIndicatorData aData);
        void RefreshUI(IIndicatorData aData);
        void SelectMaterial(IIndicatorData aData, CommandSource aSource);
        void ShowAsBusy(IIndicatorData aData, bool aBusy);
        void ShowMessageBox(string aText, MessageBoxButtons aButtons, MessageBoxIcon aIcon);
        void ShowHelp(IRuleBase aRule);
        void ShowDialog(ShowDialogAction aAction);

        bool IsVisible { get; }
        bool HasModalDialogOpen { get; }
        IAssemblyData AssemblyParts { get; set; }
        IList<IExternalMenuItem> ExportOptions { set; }
        MaterialSelector CurrentMaterialSelector { get; }
        IInjectionLocationsProxyHelper InjectionLocationsProxy { get; }
        IAnimateProxy AnimateProxy { get; }
        IFinishedPartViewProxy FinishedPartViewProxy { get; }

        /// <summary>The user asked for an analysis; the bool is true for all parts of the assembly.</summary>
        event Action<AnalysisRequestInfo, bool> UserRequestedAnalysis;
        /// <summary>The user closed the pane; carries the view's host window handle.</summary>
        event EventHandler<EventArgs<IntPtr>> CloseKrypton;
        event EventHandler<MaterialChangedEventArgs> SetMaterialMapping;
        event EventHandler ResetMaterialMapping;
        /// <summary>Carries the name of the mapping file to load.</summary>
        event EventHandler<string> LoadMaterialMapping;
        event EventHandler RefreshMaterialMapping;
        event EventHandler ReRunEngine;
        event EventHandler<EventArgs<UserFocusInfo>> GetUserFocus;
        event EventHandler HighlightWindowClosed;
    }
}
