/*
 * Immutable record that bundles a database name, source major version and OS, transport, device
 * target and compression flags; SupportsCompression defaults to true when omitted.
 */
namespace FENLAVIA.Agent.Services.LiveImport.TSql
{
    public sealed record BackupStatementRequest(
        string DatabaseName,
        int SourceMajorVersion,
        SourceOs SourceOs,
        BackupTransport Transport,
        string DeviceTarget,
        bool UseZstdCompression,
        bool SupportsCompression = true);
}
