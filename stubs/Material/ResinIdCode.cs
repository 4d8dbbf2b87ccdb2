// Stand-in for the Material library (not available): SPI resin identification code.
namespace Material
{
    public enum ResinIdCode
    {
        PETE = 1,
        HDPE = 2,
        PVC = 3,
        LDPE = 4,
        PP = 5,
        PS = 6,
        Other = 7
    }
}
