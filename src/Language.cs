/// <summary>
/// Fixed texts of the geometry inspectors, the external analyzer launcher and the document helpers
/// (global namespace: used from Krypton, App.Analysis and Geometry.Inspectors alike).
/// </summary>
internal static class Language
{
    public const string iKryptonDoc_AssemblyIsIncorrect = "The assembly is incorrect";
    public const string iAnalyzer_ExecutableFileName = "Simulator.exe";
    public const string iAnalyzer_NoSuchIndicator = "No such indicator in the collection";
    public const string iGeometry_QuotationMark = "\"";
    public const string iGeometry_Space = " ";
    public const string iGeometry_Exception = "Exception: ";
    public const string iGeometry_WrongType = "Wrong type";
    public const string iGeometry_WrongValue = "Value must be between 0 and 100";
}
