/*
 * Holds the license type names as string constants, so code compares against one shared spelling
 * instead of repeating literals.
 */
namespace FENLAVIA.Data.Models;

public static class LicenseTypes
{
    /// <summary>
    /// Each value is the same text as its constant's name, so nameof(LicenseTypes.Trial) yields
    /// "Trial".
    /// </summary>
    public const string Trial = "Trial";
    public const string DeveloperLite = "DeveloperLite";
    public const string Developer = "Developer";
    public const string Professional = "Professional";
    public const string Enterprise = "Enterprise";
    public const string Lifetime = "Lifetime";
    public const string SmallTeam = "SmallTeam";
    public const string MediumTeam = "MediumTeam";
    public const string LargeTeam = "LargeTeam";
    public const string Monthly = "Monthly";
    public const string Annual = "Annual";
    public const string Custom = "Custom";
}
