/*
 * Contract for an analysis document that raises Updated and Refreshed events, accepts change
 * notifications and refreshes its views.
 */
using CLRTools;
using Krypton;
using Krypton.Rules;
using System;

namespace App.Analysis
{
  interface IChangeableDocument : IKryptonDoc, IDisposableEx, IDisposable
	{
		event EventHandler Updated;
		event EventHandler Refreshed;
		void NotifyChange(DocumentChangeType changeType);
		void RefreshViews();
	}
}
