namespace FENLAVIA.Agent.Services.Discovery;

/// <summary>
/// One user database discovered on a server. <c>SizeBytes</c> is null when the size is not known.
/// </summary>
public sealed record UserDatabaseInfo(string Name, long? SizeBytes);
