/*
 * Declares an analysable document that raises events when its data goes stale or unavailable, and
 * accepts change notifications.
 */
using CLRTools;
using Krypton;
using Krypton.Rules;
using System;

namespace App.Analysis
{
  interface IChangeableDocument : IKryptonDoc, IDisposableEx, IDisposable
	{
		event EventHandler DataOutOfDate;
		event EventHandler DataUnavailable;
		void NotifyChange(DocumentChangeType changeType);
		void RefreshViews();
	}
}
