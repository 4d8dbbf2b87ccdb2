using System.Collections.Generic;

namespace Krypton.Rules
{
	/// <summary>
	/// A problem a rule found, with the actions the user can take about it; action 0 is the main one.
	/// </summary>
	public class Alert
	{
		private readonly List<RuleAction> mActions = new List<RuleAction>();

		public Alert(RuleAction aMain)
		{
			mActions.Add(aMain);
		}

		public void AddAction(RuleAction aAction)
		{
			mActions.Add(aAction);
		}

		public void AddActions(IEnumerable<RuleAction> aActions)
		{
			mActions.AddRange(aActions);
		}

		public uint ActionCount
		{
			get { return (uint)mActions.Count; }
		}

		public RuleAction GetAction(uint aIndex)
		{
			return mActions[(int)aIndex];
		}
	}
}
