using System.Text.RegularExpressions;

namespace FENLAVIA.Agent.Services.LiveImport.Safety;

/// <summary>
/// Lets through only what live import sends to a source server: read-only SELECT statements,
/// BACKUP DATABASE statements and the S3 sink's CREATE CREDENTIAL statement. Anything else that
/// writes, drops, alters or executes is refused.
/// </summary>
public sealed partial class LiveImportSafetyGuard : ILiveImportSafetyGuard
{
    public void EnsureSafe(string tsql)
    {
        var result = Validate(tsql);
        if (!result.IsSafe)
        {
            throw new LiveImportSafetyViolationException(result.Reason);
        }
    }

    public LiveImportSafetyValidationResult Validate(string tsql)
    {
        if (string.IsNullOrWhiteSpace(tsql))
        {
            return new LiveImportSafetyValidationResult(false, "Statement is empty.");
        }

        // String literals and bracketed names may hold any text (a device path, a secret, a
        // database name), so keywords are looked for outside them only. Both are matched in one
        // pass, so a quote inside a name such as [O'Brien] does not open a literal.
        var code = QuotedText().Replace(tsql, m => m.Value.EndsWith(']') ? "[]" : "''").Trim();
        if (code.Contains(';') || code.Contains("--") || code.Contains("/*"))
        {
            return new LiveImportSafetyValidationResult(false, "Only a single statement without comments is allowed.");
        }

        if (BackupDatabase().IsMatch(code))
        {
            return Refuse(code, 2) ?? new LiveImportSafetyValidationResult(true, "BACKUP DATABASE statement.");
        }
        if (CreateCredential().IsMatch(code))
        {
            return Refuse(code, 2) ?? new LiveImportSafetyValidationResult(true, "CREATE CREDENTIAL statement.");
        }
        if (Select().IsMatch(code))
        {
            return Refuse(code, 0) ?? new LiveImportSafetyValidationResult(true, "Read-only SELECT statement.");
        }

        return new LiveImportSafetyValidationResult(false, "Only SELECT, BACKUP DATABASE and CREATE CREDENTIAL statements are allowed.");
    }

    /// <summary>
    /// Refuses a statement holding a writing keyword after its first <paramref name="skipWords"/>
    /// words (the BACKUP/CREATE that made it allowed).
    /// </summary>
    private static LiveImportSafetyValidationResult? Refuse(string code, int skipWords)
    {
        var words = Word().Matches(code).Select(m => m.Value.ToUpperInvariant()).Skip(skipWords);
        var forbidden = words.FirstOrDefault(ForbiddenKeywords.Contains);
        return forbidden == null ? null : new LiveImportSafetyValidationResult(false, $"Keyword {forbidden} is not allowed.");
    }

    private static readonly HashSet<string> ForbiddenKeywords = new(StringComparer.Ordinal)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "TRUNCATE", "DROP", "ALTER", "CREATE", "EXEC", "EXECUTE",
        "GRANT", "REVOKE", "DENY", "RESTORE", "BACKUP", "INTO", "SHUTDOWN", "KILL", "DBCC", "OPENROWSET",
        "OPENQUERY", "OPENDATASOURCE", "BULK", "RECONFIGURE", "USE", "WAITFOR"
    };

    [GeneratedRegex(@"\[(?:[^\]]|\]\])*\]|N?'(?:[^']|'')*'", RegexOptions.CultureInvariant)]
    private static partial Regex QuotedText();

    [GeneratedRegex(@"^BACKUP\s+DATABASE\s+\[\]\s+TO\s+(?:URL|DISK)\s*=\s*''\s+WITH\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BackupDatabase();

    [GeneratedRegex(@"^CREATE\s+CREDENTIAL\s+\[\]\s+WITH\s+IDENTITY\s*=\s*''\s*,\s*SECRET\s*=\s*''$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CreateCredential();

    [GeneratedRegex(@"^SELECT\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Select();

    [GeneratedRegex(@"[A-Za-z_]+")]
    private static partial Regex Word();
}
