/*
 * Stores a ratio that must stay between 0 and 1, checked on every assignment including
 * construction, plus an on/off flag that starts enabled.
 */
namespace App.Analysis
{
    class RatioParameter
    {
        private double mValue;
        public RatioParameter(double aRatio)
        {
            Ratio = aRatio;
        }

        public bool Enabled { get; set; } = true;

        public double Ratio
        {
            get
            {
                return mValue;
            }
            
            set
            {
                // Both bounds are inclusive, so 0 and 1 are accepted; NaN fails both comparisons
                // and is stored.
                if (value < 0 || value > 1)
                    throw new System.ArgumentOutOfRangeException();

                mValue = value;
            }
        }
    }
}
