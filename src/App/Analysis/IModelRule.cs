using CLRTools.Collections;
using Geometry;
using Krypton.Rules;

namespace App.Analysis
{
	interface IModelRule : IRuleBase
	{
	  Krypton.IModel Model { set; }

		/// <summary>
		/// Run the rule and set the result
		/// </summary>
	  bool Run();
	}
}
