using System.Collections.Generic;
using App.Analysis;

namespace Krypton
{
    /// <summary>
    /// Static class to manage building an <see cref="ISimulationDFM"/> component
    /// </summary>
    public static class ISimulationDFMFactory
    {
        /// <summary>
        /// Gets an <see cref="ISimulationDFM"/> component with default UI
        /// </summary>
        /// <param name="aHostName"> Name of the App that is hosting Krypton</param>
        /// <param name="aProperties"> Specific <see cref="ISettings"/> for the hosting application </param>
        /// <param name="aShowInstructions"> String indicating if startup help instructions should be shown </param>
        /// <returns> An instance of the <see cref="ISimulationDFM"/> class </returns>
        public static ISimulationDFM GetInstance(string aHostName, Dictionary<string, string> aProperties, string aShowInstructions) => SimulationDfmService.CreateInstance(aHostName, aProperties, aShowInstructions);

		/// <summary>
		/// Indicates if Automatic surface meshing from part or CAD assembly is done
		/// </summary>
		public static bool FillingPreview => SimulationDfmService.FillingPreview;
    }
}
