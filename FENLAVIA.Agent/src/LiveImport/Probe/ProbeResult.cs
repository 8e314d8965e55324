using System;
using System.Data.Common;

namespace FENLAVIA.Agent.Services.LiveImport.Probe
{
    /// <summary>
    /// Result of a source-version probe.
    /// </summary>
    /// <param name="Success">True when the source connection succeeded.</param>
    /// <param name="Version">The server version text reported by the source.</param>
    /// <param name="ProductMajorVersion">SQL Server product major version; null if unknown.</param>
    /// <param name="Edition">Edition string; null if unknown.</param>
    /// <param name="HostPlatform">Host platform of the source server.</param>
    /// <param name="HasBackupPermission">Whether the account may back up the database; null if not checked.</param>
    /// <param name="EstimatedDatabaseSizeBytes">Estimated database size in bytes; null if not computed.</param>
    /// <param name="ErrorMessage">Populated when Success = false; null on success.</param>
    public sealed record ProbeResult(
        bool Success,
        string? Version,
        int? ProductMajorVersion,
        string? Edition,
        string? HostPlatform,
        bool? HasBackupPermission,
        long? EstimatedDatabaseSizeBytes,
        string? ErrorMessage);
}
