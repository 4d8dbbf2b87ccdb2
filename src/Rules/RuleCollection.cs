using System.Collections;
using System.Collections.Generic;

namespace Krypton.Rules
{
	/// <summary>
	/// The rules in the order they were added, each with the score it counts towards.
	/// </summary>
	public class RuleCollection : IEnumerable<IRuleBase>
	{
		private readonly List<IRuleBase> mRules = new List<IRuleBase>();
		private readonly Dictionary<IRuleBase, IndicatorType> mTypes = new Dictionary<IRuleBase, IndicatorType>();

		public void Add(IRuleBase aRule, IndicatorType aType)
		{
			mRules.Add(aRule);
			mTypes[aRule] = aType;
		}

		public IndicatorType GetType(IRuleBase aRule)
		{
			return mTypes[aRule];
		}

		/// <summary>
		/// The rule with this id, or null.
		/// </summary>
		public IRuleBase GetRule(string aId)
		{
			foreach (IRuleBase rule in mRules)
			{
				if (rule.Id == aId)
					return rule;
			}
			return null;
		}

		public IEnumerator<IRuleBase> GetEnumerator()
		{
			return mRules.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
