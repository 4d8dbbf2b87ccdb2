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
        public UInt32 GetIndicatorVal(Double aRuleValue)
        {
            foreach (DataRange iR in this)
            {
                if (iR.Min <= aRuleValue)
                {
                    if (iR.Max >= aRuleValue)
                        return iR.IndicatorVal;
                }
            }
            return Default;
        }

        public void GetExtents(out Double aMin, out Double aMax, bool aIncludeZero)
        {
            aMin = aMax = Double.NaN;
            if (this.Count == 0) return;
            aMin = Double.MaxValue;
            aMax = Double.MinValue;
            foreach (var ir in this)
            {
                if (ir.Min < aMin)
                    if (ir.Min != 0 || aIncludeZero)
                        aMin = ir.Min;
                if(ir.Max > aMax)
                    if (ir.Max != 0 || aIncludeZero)
                        aMax = ir.Max;
            }
        }

        public void GetExtents(out Double aMin, out Double aMax)
        {
            GetExtents(out aMin, out aMax, false);
        }

        public void UpdateFrom(DataRanges aSrc)
        {
            Default = aSrc.Default;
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
