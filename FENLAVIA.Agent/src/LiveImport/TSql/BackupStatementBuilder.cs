using System;
using System.Collections.Generic;

namespace FENLAVIA.Agent.Services.LiveImport.TSql;

/// <summary>
/// Pure T-SQL generator for BACKUP DATABASE statements.
///
/// Compression algorithm selection is SQL2025+-only. Older versions get
/// COMPRESSION without an explicit algorithm.
/// </summary>
public static class BackupStatementBuilder
{
    public const int Sql2022MajorVersion = 16;
    public const int Sql2025MajorVersion = 17;

    public static string Build(BackupStatementRequest request)
    {
        // Both checks reject null, empty and whitespace-only values before any SQL is produced.
        if (string.IsNullOrWhiteSpace(request.DatabaseName))
        {
            throw new ArgumentException("Database name is required.", nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.DeviceTarget))
        {
            throw new ArgumentException("Device target is required.", nameof(request));
        }

        // Brackets quote the name and doubled ']' escapes it, so a name like a]b becomes [a]b]].
        var db = QuoteIdentifier(request.DatabaseName);
        var device = BuildDeviceClause(request.Transport, request.DeviceTarget);
        var options = BuildOptionsClause(request);

        return $"BACKUP DATABASE {db} {device} WITH {options}";
    }

    private static string BuildDeviceClause(BackupTransport transport, string target)
    {
        // Smb and Disk produce the same clause; a share path is passed as a UNC disk target.
        return transport switch
        {
            BackupTransport.S3 =>
                $"TO URL = N'{EscapeStringLiteral(target)}'",
            BackupTransport.Smb =>
                $"TO DISK = N'{EscapeStringLiteral(target)}'",
            BackupTransport.Disk =>
                $"TO DISK = N'{EscapeStringLiteral(target)}'",
            _ =>
                throw new ArgumentOutOfRangeException(nameof(transport), transport, "Unknown transport"),
        };
    }

    private static string BuildOptionsClause(BackupStatementRequest request)
    {
        // COPY_ONLY: does not break any downstream restore chain.
        // FORMAT: stamps the media header (overwrites; we always write into
        //   a fresh URL key or a fresh DISK file).
        // STATS = 10: emits 10% progress messages.
        var parts = new List<string> { "COPY_ONLY", "FORMAT", "STATS = 10" };

        if (request.SupportsCompression)
        {
            // ZSTD is emitted only for major version 17 or later with the flag set; otherwise
            // plain COMPRESSION lets the server choose.
            if (request.SourceMajorVersion >= Sql2025MajorVersion
                && request.UseZstdCompression)
            {
                parts.Add("COMPRESSION (ALGORITHM = ZSTD)");
            }
            else
            {
                parts.Add("COMPRESSION");
            }
        }

        // Larger transfer size for the S3 (URL) transport only.
        if (request.Transport == BackupTransport.S3)
        {
            // 20 MiB is 20 × 1024 × 1024 = 20971520 bytes.
            parts.Add("MAXTRANSFERSIZE = 20971520"); // 20 MiB
        }

        return string.Join(", ", parts);
    }

    private static string QuoteIdentifier(string name)
        => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Doubling single quotes keeps the target inside the N'...' literal.
    /// </summary>
    private static string EscapeStringLiteral(string value)
        => value.Replace("'", "''");
}
