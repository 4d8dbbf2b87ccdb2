using System.Collections.Generic;

namespace Krypton
{
	/// <summary>
	/// Why a data provider's part cannot be analysed; NO_REASON means the data is supported.
	/// </summary>
	public enum UnsupportedDataReason
	{
		NO_REASON = 0,
		MATERIAL_IS_NOT_SUPPORTED,
		FORCED_ANALYSIS
	}

	/// <summary>
	/// The score a rule counts towards.
	/// </summary>
	public enum IndicatorType
	{
		Manufacturability,
		Cost,
		Sustainability,
		Costs,
		Processability,
		Manufacturability_VoxelBased
	}

	/// <summary>
	/// The user's settings for the plug-in, kept by the UI.
	/// </summary>
	public interface ISettings
	{
		bool IsAutomaticAnalysisOn(bool aInAssembly);
		void SetAutomaticAnalysis(bool aOn);
		void SetProperties(Dictionary<string, string> aProperties);
		string ShowKryptonInstructions { set; }
	}
}
