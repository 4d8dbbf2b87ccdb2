/*
 * Builds an analysis document for one part and wires its collaborators together. It keeps the host
 * data and picks the data provider, wrapping it in a HiddenProxyForm when
 * GeneralConfig.UseAnalysisThread is set. It then creates the MouldAnalyzer engine and the
 * HighlightController and connects their events, fills the MaterialSelector from the provider, and
 * hooks the provider's transaction manager when there is one. Dispose removes each subscription
 * made here.
 */
using System;
using System.Collections.Generic;
using CLRTools;
using Krypton;
using KryptonUI;
using Material;

namespace App.Analysis
{
    /// <summary>
    /// A class representing a part document. It drives the analysis of the part and
    /// stores model and view specific information, allowing the views to be re-used for
    /// Multi-Part documents.
    /// </summary>
	internal partial class AnalysisDocument : IChangeableDocument, IKryptonDoc, IDisposableEx, IDisposable
	{
		#region Constructors and Destructors

        public AnalysisDocument(object aData, IDataProvider aDataProvider)
		{
            mViewControllers = new Dictionary<IntPtr, IKryptonUI>();

            mData = aData;

            // With the proxy in place, every later use of mDataProvider goes through the
            // HiddenProxyForm, and InvokeOnUIThread can marshal work to that form's thread.
            if (KryptonUI.GeneralConfig.UseAnalysisThread)
                mDataProvider = new HiddenProxyForm(aDataProvider);
            else
                mDataProvider = aDataProvider;

            mEngine = new MouldAnalyzer(this);
            mEngine.DocumentName = mDataProvider.DocumentName;

            mHighlightController = new HighlightController(mDataProvider);
            mEngine.HighlightRequested += mHighlightController.HandleRuleAction;
            mEngine.ResultsRequested += mHighlightController.HandleRuleAction;
            this.AnalysisStarted += mHighlightController.OnResumeRequested;
            this.DataUnavailable += mHighlightController.OnPartChanged;

            mMaterialSelector = new MaterialSelector();
            // MaterialFromDataProvider reads mDataProvider, so this must follow its assignment.
            // The handler is attached only afterwards, so this first assignment does not run
            // MaterialSelector_MaterialChanged and write the material back to the provider.
            mMaterialSelector.Material = MaterialFromDataProvider();
            mMaterialSelector.MaterialChanged += MaterialSelector_MaterialChanged;

            ITransactionManager transactionManager = mDataProvider.GetTransactionManager();
            if (transactionManager != null)
            {
                transactionManager.TransactionApplied += mHighlightController.OnRuleSelected;
                transactionManager.AutoApplyHighlightersChanged += mHighlightController.OnSuspendChanged;
                mHighlightController.ActionCompleted += transactionManager.CommandActioned;
                mHighlightController.ActionRaised += transactionManager.HighlightApplied;
            }

            // One adapter is built per menu item, in index order, and these become the views'
            // ExportOptions.
            mExportOptions = new List<IExternalMenuItem>();
            MenuItemCollection menuItems = new MenuItemCollection(this);
            uint menuItemCount = menuItems.Count;
            for (uint i = 0; i < menuItemCount; i++)
                mExportOptions.Add(new MenuItemAdapter(menuItems[i]));
        }
		#endregion
    }
}
