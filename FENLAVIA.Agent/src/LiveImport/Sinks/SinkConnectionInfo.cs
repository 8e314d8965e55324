/*
 * Immutable record of four strings: sink target, credentials, and credential-setup T-SQL.
 */
namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

public sealed record SinkConnectionInfo(string DeviceTarget, string AccessKeyOrUsername, string SecretKeyOrPassword, string CredentialSetupTSql);
