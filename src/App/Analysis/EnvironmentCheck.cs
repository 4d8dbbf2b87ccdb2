namespace App.Analysis
{
	/// <summary>
	/// Check of the environment a host other than the Sandbox starts Krypton in
	/// (made by <see cref="SimulationDfmService"/> before the licence check).
	/// In this version there is nothing of the environment to check: making one has no
	/// further effect, and the licence check that follows is not affected by it.
	/// </summary>
	internal class EnvironmentCheck
	{
	}
}
