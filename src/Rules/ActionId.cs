namespace Krypton.Rules
{
	/// <summary>
	/// Identifies a rule action by its rule id and its name, so that it can be found again
	/// after the rules have run anew.
	/// </summary>
	public class ActionId
	{
		private string mRuleId;
		private string mUserText;
		private bool mNeedResume;

		public string RuleId
		{
			get { return mRuleId; }
			set { mRuleId = value; }
		}

		public string UserText
		{
			get { return mUserText; }
			set { mUserText = value; }
		}

		/// <summary>
		/// Whether the highlight is to be applied again when the rules come back.
		/// </summary>
		public bool NeedResume
		{
			get { return mNeedResume; }
			set { mNeedResume = value; }
		}

		/// <summary>
		/// Remembers the action; null forgets it.
		/// </summary>
		public void Store(RuleAction aAction)
		{
			if (aAction == null)
			{
				mRuleId = null;
				mUserText = null;
				return;
			}
			mRuleId = aAction.Rule.Id;
			mUserText = aAction.Name;
		}

		public bool IsSameAction(RuleAction aAction)
		{
			return aAction != null && aAction.Rule.Id == mRuleId && aAction.Name == mUserText;
		}

		public bool IsValid()
		{
			return !string.IsNullOrEmpty(mRuleId);
		}
	}
}
