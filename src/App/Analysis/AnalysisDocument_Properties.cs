using System;
using System.Collections.Generic;
using CLRTools;
using Krypton;
using KryptonUI;
using Material;

namespace App.Analysis
{
    internal partial class AnalysisDocument
	{
        #region Fields

        object mData;
        IDataProvider mDataProvider = null;
        MaterialSelector mMaterialSelector;
        private readonly HighlightController mHighlightController;
        MouldAnalyzer mEngine;

        /// <summary>
        /// Dictionary which maps HWNDs to their views.
        /// </summary>
        Dictionary<IntPtr, IKryptonUI> mViewControllers;

        IntPtr mAnimateHWND = IntPtr.Zero;

        bool mRunning = false;
        object mLockRunning = new object();

        bool mDisposed = false;

        bool mIsOutOfMemory = false;

        /// <summary>
        /// Object to use as the synchronization object for updating variables
        /// which should only be allowed to read and write by one thread at a time.
        /// </summary>
        private object mLockIsOutOfMemory = new object();

        /// <summary>
        /// Export options handed to the views.
        /// </summary>
        List<IExternalMenuItem> mExportOptions;

        #endregion

        #region Events

        public event EventHandler AnalysisCompleted;
        public event EventHandler AnalysisStarted;

        /// <summary>
        /// Raised after the views have been told that the data of this document is unavailable.
        /// </summary>
        public event EventHandler DataUnavailable;

        /// <summary>
        /// Raised after the views have been told that the data of this document is out of date.
        /// </summary>
        public event EventHandler DataOutOfDate;

        public event EventHandler<EventArgs<UserFocusInfo>> GetFocus;

        /// <summary>
        /// An event which will be raised after this document has called and returned from 
        /// Dispose.
        /// </summary>
        public event EventHandler PostDisposed;

        #endregion
    }
}
