using System;
using System.Collections.Generic;
using System.Linq;

namespace FENLAVIA.Agent.Services.LiveImport.Audit;

/// <summary>
/// Hard-coded list of field names that MUST never be persisted by the
/// audit table, the support bundle, or any export of LiveImport state.
/// </summary>
public static class LiveImportAuditGuards
{
    /// <summary>All field names (case-insensitive) we consider credentials.</summary>
    public static readonly IReadOnlyCollection<string> ForbiddenFieldNames = new[]
    {
        "Password", "SecretKey", "AccessKey", "Username", "BackupSetPassword",
        "NtlmHash", "Token", "ApiKey", "SessionKey",
    };

    /// <summary>
    /// Returns the names of any public properties on <paramref name="entry"/>
    /// that match the forbidden list AND are non-null (and, for strings,
    /// non-empty).
    /// </summary>
    public static IReadOnlyList<string> FindForbiddenPopulatedFields(object entry)
    {
        var hits = new List<string>();
        foreach (var prop in entry.GetType().GetProperties())
        {
            // Only exact names match, ignoring case; "UserPassword" or "password_hash" would not
            // be caught.
            if (!ForbiddenFieldNames.Contains(prop.Name, StringComparer.OrdinalIgnoreCase)) continue;
            var v = prop.GetValue(entry);
            // Null values are allowed, so a type may declare a credential property as long as it
            // stays unset.
            if (v is null) continue;
            // Only strings get the empty check; any non-null value of another type counts as
            // populated.
            if (v is string s && string.IsNullOrEmpty(s)) continue;
            hits.Add(prop.Name);
        }
        return hits;
    }
}
