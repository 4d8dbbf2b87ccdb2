// Stand-in for the Material library (not available): how much energy processing the resin takes.
namespace Material
{
    public enum EnergyIndicator
    {
        VeryLow,
        Low,
        Medium,
        High,
        VeryHigh
    }
}
