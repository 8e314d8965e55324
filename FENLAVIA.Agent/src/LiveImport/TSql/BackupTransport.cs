/*
 * Lists the backup transports (S3, SMB, disk) and the source operating systems.
 */
namespace FENLAVIA.Agent.Services.LiveImport.TSql;

public enum BackupTransport
{
    S3,
    Smb,
    Disk,
}

public enum SourceOs
{
    Linux,
    Windows,
}
