using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace FENLAVIA.Data.Models;

/// <summary>
/// Defines the types of shadow copy credentials supported
/// </summary>
public static class ShadowCopyCredentialTypes
{
    /// <summary>
    /// Each value equals its member name; code compares the string, not the name.
    /// </summary>
    public const string ServiceAccount = "ServiceAccount";
    public const string SqlCredential = "SqlCredential";
    public const string WindowsCredential = "WindowsCredential";
}
