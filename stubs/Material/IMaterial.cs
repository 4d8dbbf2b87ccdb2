// Stand-in for the Material library (not available): the smallest handle for a material.
namespace Material
{
    public interface IMaterial
    {
        /// <summary>Material id: the database key, also the CAD material string.</summary>
        string Id { get; }
    }
}
