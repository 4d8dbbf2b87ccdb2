namespace Geometry.Inspectors {
    /// <summary>
    /// A factory class responsible for producing instances of the DraftAngleInspector.
    /// </summary>
    public static class DraftAngleInspectorFactory {

        /// <summary>
        /// Creates an instance of IDraftAngleInspector using the given FacetedRep.
        /// </summary>
        /// <param name="aRep">The given FacetedRep object.</param>
        /// <returns>Returns the draft angle inspector for the given FacetedRep.</returns>
        public static IDraftAngleInspector Create(FacetedRep aRep) {
            return new DraftAngleInspector(aRep);
        }

    }

}
