using CLRTools.Collections;
using CLRTools.Logging;
using Geometry;
using Geometry.ModelAccess;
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
