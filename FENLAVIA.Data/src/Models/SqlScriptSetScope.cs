/*
 * Lists the scopes a SQL script set can have.
 */
namespace FENLAVIA.Data.Models;

public enum SqlScriptSetScope
{
    /// <summary>
    /// Baseline is 0, so an unset scope reads as Baseline.
    /// </summary>
    Baseline,
    Personal,
    Team
}
