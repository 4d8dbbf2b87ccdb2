/*
 * Maps fixed integer ids to the plug-in's texts and hands them out by id through DecryptString,
 * which does a plain dictionary lookup. The table is built once, when the class is first used, and
 * never changes afterwards, so every caller gets the same text for an id. Some entries are
 * composite format strings for string.Format. Others are property-file keys that end in a space,
 * so a value can be appended directly.
 */
using System.Collections.Generic;

namespace App.Analysis
{
    /// <summary>
    /// The plug-in's fixed texts by id: trace and exception messages, display formats
    /// and the keys of the model export (property) file. Plain text, nothing encrypted.
    /// </summary>
    internal static class StringResources
    {
        /// <summary>
        /// Ids are not consecutive, and the group comments only order the entries. A duplicate id
        /// here would make the initializer throw, and every later use of the class would then fail
        /// with TypeInitializationException, so a new entry needs an id not used above. Entries
        /// with {0}, {1} and so on expect that many arguments in string.Format. Keys such as
        /// "model_name " end in a space: the caller appends the value, giving a line like
        /// "model_name bracket".
        /// </summary>
        private static readonly Dictionary<int, string> mStrings = new Dictionary<int, string>
        {
            // Moulding inspectors
            { 431, "Failed to find partable result for any axis." },
            { 530, "Undercut result is invalid." },

            // Model export: default CAD path from company and product
            { 1087, "{0} {1}" },

            // Hidden proxy form name and text
            { 1443, "HiddenProxyForm" },

            // Highlight controller traces
            { 1650, "Highlight model is not set" },
            { 1703, "No data provider for the highlighter" },
            { 1835, "The data provider did not return any highlighter." },
            { 1934, "Stop highlighting requested." },
            { 1991, "Start highlighting rule action." },
            { 2054, "Exception while applying the highlight action: " },
            { 2175, "Stopping the current highlights." },
            { 2240, "Exception while stopping the highlight: " },
            { 2386, "Highlight reset requested, returning to the idle state now." },
            { 2505, "Part changed, clearing highlight state." },
            { 2586, "Krypton Highlight" },
            { 2621, "Playing fill animation." },
            { 2668, "Model data is incomplete, the animation cannot run" },
            { 2769, "Exception while playing the animation: " },
            { 2884, "Pause fill animation" },
            { 2925, "Exception while pausing the animation: " },
            { 3042, "Animation is stopping" },
            { 3085, "Exception while stopping the animation: " },
            { 3204, "Loop fill animation." },
            { 3245, "Model data incomplete, cannot loop." },
            { 3318, "Exception while looping the animation: " },
            { 3450, "Exception while halting the animation: " },
            { 3580, "Showing the finished part view." },
            { 3645, "Model data incomplete, cannot show the finished part view." },
            { 3764, "Exception while showing the finished part view: " },
            { 3898, "Exception while showing material properties: " },
            { 4044, "Exception while saving the finished part image: " },
            { 4174, "Exception while highlighting defects: " },
            { 4320, "Exception while showing the environment: " },

            // Analysis document
            { 4897, "no material defined" },
            { 4936, "AnalysisDocument.NotifyChange" },
            { 5003, "No view exists for this HWND" },
            { 5060, "The document is not part of an assembly." },

            // Model description
            { 6525, "Krypton Simulator" },
            { 6560, "SimDFM" },
            { 6573, "stl" },

            // Property file (keys equal PropertyFileWriter's constants)
            { 6580, " " },
            { 6583, "property" },
            { 6600, "file_version 1.0" },
            { 6633, "cad_name " },
            { 6652, "cad_file_path " },
            { 6681, "ctrl_name " },
            { 6702, "model_name " },
            { 6725, "model_type " },
            { 6748, "model_units " },
            { 6773, "{0} {1} {2} {3}" },
            { 6804, "injection_location " },
            { 6843, "injection_location_normal " },
            { 6896, "krypton_material " },
            { 6931, "pull_direction_location " },
            { 6980, "pull_direction_vector " },
            { 7025, "model_orientation " },
            { 7062, "model_version " },
            { 7091, "assembly_name " },
            { 7120, "assembly_version " },
            { 7155, "material_ambient " },
            { 7190, "material_diffuse " },
            { 7225, "material_specular " },
            { 7262, "material_shininess " },
            { 7301, "background_gradient " },
            { 7342, ", " },
            { 7347, "background_rgb_color " },
            { 7390, "endproperty" },
            { 7413, ".ctm" },

            // Display formats of the rules' values
            { 7422, "0.00" },
            { 7816, "{0} " },
        };

        /// <summary>
        /// Returns the stored text as it is, the same string object on every call. An id missing
        /// from the table has no default: the Dictionary indexer throws KeyNotFoundException, so
        /// callers may pass only ids listed above.
        /// </summary>
        public static string DecryptString(int aId)
        {
            return mStrings[aId];
        }
    }
}
