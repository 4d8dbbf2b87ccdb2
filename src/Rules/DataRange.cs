using System.Xml.XPath;
using System.Xml.Schema;
using KryptonRes.Properties;


namespace Krypton.Rules
{
	/// <summary>
	/// This class holds attributes that help to indicate a grade for rules.
    /// Attributes are just data ranges, for now.
	/// </summary>
	public class DataRange
	{
		///<summary>
		///Default ctor
		///</summary>
		public DataRange(double aMin, double aMax, uint aIndicatorVal)
		{
			Min = aMin;
			Max = aMax;
			IndicatorVal = aIndicatorVal;
		}

		private double mMin;
		/// <summary>
		/// Minimum value of the range.
		/// </summary>
		public double Min
		{
			get { return mMin; }
			set { mMin = value; }
		}

		private double mMax;
		/// <summary>
		/// Maximim value of the range.
		/// </summary>
		public double Max
		{
			get { return mMax; }
			set { mMax = value; }
		}

		private uint mIndicatorVal;
		/// <summary>
		/// Value of the indicator if the attribute's value lies between "Min" and "Max".
		/// </summary>
		public uint IndicatorVal
		{
			get { return mIndicatorVal; }
			set { mIndicatorVal = value; }
		}
	}
}
