// Stand-in for the Material library (not available): cache from CAD material name to database material.
using System.Collections.Generic;

namespace Material
{
    public static class MaterialLookUp
    {
        private static readonly object sLock = new object();
        private static readonly Dictionary<string, Plastic> sCache = new Dictionary<string, Plastic>();

        /// <summary>Forgets every cached name.</summary>
        public static void Clear()
        {
            lock (sLock)
            {
                sCache.Clear();
            }
        }

        /// <summary>The database material for a CAD material name, or null when the database has none.</summary>
        internal static Plastic Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            lock (sLock)
            {
                Plastic plastic;
                if (sCache.TryGetValue(name, out plastic))
                    return plastic;

                plastic = Plastics.GetDB().GetPlastic(name);
                if (plastic != null)
                    sCache[name] = plastic;
                return plastic;
            }
        }
    }
}
