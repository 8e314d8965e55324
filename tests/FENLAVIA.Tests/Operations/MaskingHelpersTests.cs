/*
 * Checks the masking helpers without a host: which PII rule a column name picks, and the exact
 * UPDATE text BuildMaskSql produces for each mode, mask type and PII type.
 */
using FENLAVIA.Agent.Services.Operations;

namespace FENLAVIA.Tests.Operations;

/// <summary>
/// Which columns apply-data-masking picks and the UPDATE statements it runs on them.
/// </summary>
public class MaskingHelpersTests
{
    /// <summary>
    /// The first rule with a pattern contained in the column name, ignoring case, as the masking
    /// operation matches them.
    /// </summary>
    [Theory]
    [InlineData("CustomerEmail", "Email", "Partial")]
    [InlineData("email_address", "Email", "Partial")]
    [InlineData("HOME_PHONE", "Phone", "Partial")]
    [InlineData("LastName", "Name", "Partial")]
    [InlineData("date_of_birth", "DateOfBirth", "Nullify")]
    [InlineData("OrderTotal", null, null)]
    public void ColumnsMatchTheFirstRuleWhoseNameTheyContain(string column, string? piiType, string? maskType)
    {
        // The rule type must be a value type. For OrderTotal no rule matches, FirstOrDefault
        // yields the default value, and its fields read as null instead of throwing.
        var rule = MaskingHelpers.GetPiiDetectionRules()
            .FirstOrDefault(r => r.Patterns.Any(p => column.Contains(p, StringComparison.OrdinalIgnoreCase)));

        Assert.Equal(piiType, rule.PiiType);
        Assert.Equal(maskType, rule.DefaultMask);
    }

    [Theory]
    [InlineData("Email", "Partial", " blank ", "UPDATE [s].[t]]x] SET [c] = NULL WHERE [c] IS NOT NULL")]
    [InlineData("", "Partial", "replace", "UPDATE [s].[t]]x] SET [c] = LEFT(CAST([c] AS NVARCHAR(MAX)), 2) + N'****' WHERE [c] IS NOT NULL AND LEN(CAST([c] AS NVARCHAR(MAX))) > 0")]
    [InlineData("Religion", "Nullify", "replace", "UPDATE [s].[t]]x] SET [c] = NULL WHERE [c] IS NOT NULL")]
    [InlineData("Ethnicity", "Redact", "replace", "UPDATE [s].[t]]x] SET [c] = N'***REDACTED***' WHERE [c] IS NOT NULL AND LEN(CAST([c] AS NVARCHAR(MAX))) > 0")]
    [InlineData("Gender", "Redact", "replace", "UPDATE [s].[t]]x] SET [c] = (CASE (ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 4) WHEN 0 THEN N'Male' WHEN 1 THEN N'Female' WHEN 2 THEN N'Non-binary' ELSE N'Prefer not to say' END) WHERE [c] IS NOT NULL")]
    [InlineData("Location", "Redact", "replace", "UPDATE [s].[t]]x] SET [c] = CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 90 + 10 AS NVARCHAR(2)) + N'.' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 900000 + 100000 AS NVARCHAR(6)) WHERE [c] IS NOT NULL AND LEN(CAST([c] AS NVARCHAR(MAX))) > 0")]
    public void MaskStatementsFollowModeTypeAndMask(string piiType, string maskType, string mode, string expected)
    {
        Assert.Equal(expected, MaskingHelpers.BuildMaskSql("s", "t]x", "c", maskType, mode, piiType));
    }
}
