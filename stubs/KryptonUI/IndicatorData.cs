// Stand-in for the KryptonUI library (not available): the results a view shows, for one part and for an assembly.
using System;
using System.Collections.Generic;
using Krypton;
using Krypton.Rules;
using Material;

namespace KryptonUI
{
    /// <summary>
    /// The scores, rules and state of one part's analysis.
    /// </summary>
    public interface IIndicatorData
    {
        MaterialSelector MaterialSelector { get; }
        uint Manufacturability { get; }
        uint Cost { get; }
        uint Sustainability { get; }
        RuleCollection Rules { get; }
        string DocumentName { get; }
        /// <summary>True while the results do not match the part (not analysed since the last change).</summary>
        bool RefreshRequired { get; }
        UnsupportedDataReason UnsupportedDataReason { get; }
        /// <summary>The part's document; the UI hands it back but never looks into it.</summary>
        object Data { get; }
    }

    /// <summary>
    /// The parts of an assembly shown in one pane, and the selected one.
    /// </summary>
    public interface IAssemblyData : ICollection<IIndicatorData>
    {
        IIndicatorData Current { get; set; }
        event Action<IAssemblyData> CurrentChanged;
        void SetContent(ICollection<IIndicatorData> aNewContent);
    }
}
