// Stand-in for the Material library (not available): payload of MaterialSelector.MaterialChanged.
using System;

namespace Material
{
    public class MaterialChangedEventArgs : EventArgs
    {
        public MaterialChangedEventArgs(IMaterial changedTo)
        {
            ChangedTo = changedTo;
        }

        /// <summary>The newly selected material; null when the selection was cleared.</summary>
        public IMaterial ChangedTo { get; }
    }
}
