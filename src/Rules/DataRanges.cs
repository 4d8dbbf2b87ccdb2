/*
 * Maps a numeric rule value to an indicator value by scanning a list of inclusive Min–Max ranges
 * in order, falling back to Default when no range matches, and reports the overall span of the
 * ranges. UpdateFrom replaces the list with new ranges built from another list's bounds and
 * values.
 */
using System;
using System.Collections.Generic;

namespace Krypton.Rules
{
    public class DataRanges : System.Collections.Generic.List<DataRange>
    {
        public DataRanges() 
            : base()
        {
        }
        public UInt32 Default
        {
            get
            {
                return mDefault;
            }
            set
            {
                mDefault = value;
            }
        }
        /// <summary>
        /// The first matching range wins, so overlaps resolve by list order: with [0,5] then
        /// [5,10], the value 5 yields the first range's value. A NaN value fails both comparisons
        /// and gets Default.
        /// </summary>
        public UInt32 GetIndicatorVal(Double aRuleValue)
        {
            foreach (DataRange range in this)
            {
                if (range.Min <= aRuleValue)
                {
                    if (range.Max >= aRuleValue)
                        return range.IndicatorVal;
                }
            }
            return Default;
        }

        public void GetExtents(out Double aMin, out Double aMax, bool aIncludeZero)
        {
            aMin = aMax = Double.NaN;
            // An empty list leaves both outputs NaN.
            if (this.Count == 0) return;
            aMin = Double.MaxValue;
            aMax = Double.MinValue;
            foreach (var range in this)
            {
                // Zero bounds are skipped unless aIncludeZero is set, so if every Min is 0, aMin
                // stays Double.MaxValue.
                if (range.Min < aMin)
                    if (range.Min != 0 || aIncludeZero)
                        aMin = range.Min;
                if(range.Max > aMax)
                    if (range.Max != 0 || aIncludeZero)
                        aMax = range.Max;
            }
        }

        public void GetExtents(out Double aMin, out Double aMax)
        {
            GetExtents(out aMin, out aMax, false);
        }

        public void UpdateFrom(DataRanges aSrc)
        {
            Default = aSrc.Default;
            // Clearing first means the result holds only aSrc's ranges, in aSrc's order.
            this.Clear();
            foreach (var dr in aSrc)
	        {
                Add(new DataRange(dr.Min, dr.Max, dr.IndicatorVal));
	        }
        }
        private uint mDefault;
    }

    public class DataRangesDictionary : Dictionary<System.String, DataRanges>
    {
        public DataRangesDictionary()
            : base()
        {
        }
    }
}
