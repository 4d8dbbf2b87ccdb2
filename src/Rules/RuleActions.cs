using System.Collections.Generic;
using Geometry;

namespace Krypton.Rules
{
	/// <summary>
	/// Something the user can do about a rule: its name and description are shown,
	/// and Execute is called with it when the user picks it.
	/// </summary>
	public abstract class RuleAction
	{
		private readonly IRuleBase mRule;
		private readonly string mName;
		private readonly string mDescription;
		private RuleActionHandler mExecute;

		protected RuleAction(IRuleBase aRule, string aName, string aDescription)
		{
			mRule = aRule;
			mName = aName;
			mDescription = aDescription;
		}

		public IRuleBase Rule
		{
			get { return mRule; }
		}

		public string Name
		{
			get { return mName; }
		}

		public string Description
		{
			get { return mDescription; }
		}

		public RuleActionHandler Execute
		{
			get { return mExecute; }
			set { mExecute = value; }
		}
	}

	/// <summary>
	/// Shows the help on the rule.
	/// </summary>
	public class ShowHelpAction : RuleAction
	{
		public ShowHelpAction(IRuleBase aRule, string aName, string aDescription)
			: base(aRule, aName, aDescription)
		{
		}
	}

	/// <summary>
	/// Shows a dialog with the rule's figures.
	/// </summary>
	public class ShowDialogAction : RuleAction
	{
		private readonly DialogActionDetails mDetails;

		public ShowDialogAction(IRuleBase aRule, DialogActionDetails aDetails, string aName, string aDescription)
			: base(aRule, aName, aDescription)
		{
			mDetails = aDetails;
		}

		public DialogActionDetails Details
		{
			get { return mDetails; }
		}
	}

	/// <summary>
	/// Highlights part of the model in the host's view.
	/// </summary>
	public class HighlightAction : RuleAction
	{
		private readonly HighlightDetails mDetails;
		private VoxelResultType mResultType;

		public HighlightAction(IRuleBase aRule, string aName, HighlightDetails aDetails, string aDescription)
			: base(aRule, aName, aDescription)
		{
			mDetails = aDetails;
		}

		public HighlightDetails Details
		{
			get { return mDetails; }
		}

		/// <summary>
		/// The per-voxel result layer the host draws.
		/// </summary>
		public VoxelResultType ResultType
		{
			get { return mResultType; }
			set { mResultType = value; }
		}
	}

	/// <summary>
	/// Shows one of the analysis results on the model.
	/// </summary>
	public class ShowAnalysisResultsAction : HighlightAction
	{
		public ShowAnalysisResultsAction(IRuleBase aRule, HighlightDetails aDetails, VoxelResultType aResultType, string aName, string aDescription)
			: base(aRule, aName, aDetails, aDescription)
		{
			ResultType = aResultType;
		}
	}

	/// <summary>
	/// Plays the fill animation.
	/// </summary>
	public class AnimationAction : HighlightAction
	{
		public AnimationAction(IRuleBase aRule, HighlightDetails aDetails, VoxelResultType aResultType, string aName, string aTip)
			: base(aRule, aName, aDetails, aTip)
		{
			ResultType = aResultType;
		}
	}

	/// <summary>
	/// Lets the user move the injection locations.
	/// </summary>
	public class AdjustInjectionLocationsAction : RuleAction
	{
		public AdjustInjectionLocationsAction(IRuleBase aRule, string aName, string aTip)
			: base(aRule, aName, aTip)
		{
		}
	}

	/// <summary>
	/// What a rule's dialog shows: a title, named values and the indicator value.
	/// </summary>
	public class DialogActionDetails
	{
		private readonly string mTitle;
		private readonly IList<KeyValuePair<string, string>> mValues;
		private readonly uint mIndicatorValue;

		public DialogActionDetails(string aTitle, IList<KeyValuePair<string, string>> aValues, uint aIndicatorValue)
		{
			mTitle = aTitle;
			mValues = aValues;
			mIndicatorValue = aIndicatorValue;
		}

		public string Title
		{
			get { return mTitle; }
		}

		public IList<KeyValuePair<string, string>> Values
		{
			get { return mValues; }
		}

		public uint IndicatorValue
		{
			get { return mIndicatorValue; }
		}
	}
}
