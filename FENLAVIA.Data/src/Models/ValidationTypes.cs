/*
 * Holds the validation type names as string constants, each equal to its constant's name.
 */
namespace FENLAVIA.Data.Models;

public static class ValidationTypes
{
    public const string Online = "Online";
    public const string Offline = "Offline";
    public const string Startup = "Startup";
    public const string Manual = "Manual";
}
