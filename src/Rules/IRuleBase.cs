using System;
using System.Collections.Generic;

namespace Krypton.Rules
{
	/// <summary>
	/// A rule that judges one aspect of the part and grades it with an indicator value.
	/// </summary>
	public interface IRuleBase
	{
		string Id { get; }
		string Name { get; }
		string Description { get; }
		string KeyFactor { get; }

		/// <summary>
		/// Share of the rule in its score (0..1).
		/// </summary>
		double Weight { get; set; }
		bool ShouldRun { get; set; }

		uint IndicatorValue { get; }
		bool DominantValue { get; }
		IList<Alert> Alerts { get; }

		/// <summary>
		/// The action run when the user picks the rule itself.
		/// </summary>
		RuleAction DefaultAction { get; set; }
	}

	/// <summary>
	/// Runs a rule action; the UI calls it with the action that was picked.
	/// </summary>
	public delegate void RuleActionHandler(RuleActionEventArgs e);

	public class RuleActionEventArgs : EventArgs
	{
		private readonly RuleAction mValue;

		public RuleActionEventArgs(RuleAction aValue)
		{
			mValue = aValue;
		}

		public RuleAction Value
		{
			get { return mValue; }
		}
	}
}
