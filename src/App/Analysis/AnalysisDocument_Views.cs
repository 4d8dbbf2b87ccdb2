using System;
using Krypton;
using KryptonUI;

namespace App.Analysis
{
    internal partial class AnalysisDocument
	{
        /// <summary>
        /// Throws an ObjectDisposedException when this document has been disposed.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (mDisposed)
                throw new ObjectDisposedException(GetType().Name);
        }

        /// <summary>
        /// Adds a view of this document, the mirror of RemoveView: the view an assembly sibling
        /// already shows for this HWND is shared, otherwise KryptonUI makes one. The view is
        /// connected to this document and handed its current state.
        /// </summary>
        /// <param name="aHWnd">The HWND of the new view.</param>
        /// <param name="aBoundTo">The window the view is bound to, IntPtr.Zero for aHWnd itself.</param>
        /// <param name="aBypassNativeWindow">If Native Hosting is to take responsibility, this should be false</param>
        public void AddView(IntPtr aHWnd, IntPtr aBoundTo, bool aBypassNativeWindow)
        {
            this.EnsureNotDisposed();

            if (this.DoesViewWithHWNDExist(aHWnd))
                return;

            IKryptonUI view = null;
            if (!TryGetViewControllerForHWND(aHWnd, out view))
                view = IUIFactory.Create(aHWnd, aBoundTo, aBypassNativeWindow);

            mViewControllers.Add(aHWnd, view);

            // The document's own handlers: connected with the first view, as RemoveView disconnects them with the last
            if (mViewControllers.Count == 1)
            {
                mEngine.IndicatorsUpdated += this.Engine_IndicatorsUpdated;
                mEngine.IoProblem += this.Engine_IoProblem;
            }
            mEngine.HelpRequested += view.ShowHelp;
            mEngine.DialogRequested += view.ShowDialog;
            view.UserRequestedAnalysis += this.AnalysisDocument_OnUIRequestedAnalysis;
            view.CloseKrypton += this.AnalysisDocument_CloseKrypton;
            view.SetMaterialMapping += this.Kui_SetMaterialMappingRequested;
            view.ResetMaterialMapping += this.Kui_ResetMaterialMappingRequested;
            view.LoadMaterialMapping += this.Kui_LoadMaterialMappingRequested;
            view.RefreshMaterialMapping += this.Kui_RefreshMaterialMappingRequested;
            view.ReRunEngine += this.AnalysisDocument_ReRunEngine;

            view.GetUserFocus += this.AnalysisDocument_GetUserFocus;

            if (mViewControllers.Count == 1)
                mHighlightController.ActionRaised += KryptonUI_HighlighterUsed;
            view.HighlightWindowClosed += mHighlightController.OnHighlightReset;

            if (mViewControllers.Count == 1)
            {
                DocumentAnalyzer.Instance.Added += this.Analyzer_DocumentRegistered;
                DocumentAnalyzer.Instance.Ignored += this.Analyzer_DocumentRegistered;
            }

            this.UpdateAssemblyPartsOfViews();

            // Assembly stuff: connected with the first view, as RemoveView disconnects it with the last
            if (view.AssemblyParts != null)
            {
                if (mViewControllers.Count == 1)
                    view.AssemblyParts.CurrentChanged += this.AssemblyParts_CurrentChanged;
            }

            this.SynchronizeInjectionLocationWindowsDisplay(aHWnd);

            view.ExportOptions = mExportOptions;
            view.AddPartMaterial(mEngine.Document.DocumentName, mMaterialSelector.Material);
            view.SetRunResults(mEngine.Document);
        }
    }
}
