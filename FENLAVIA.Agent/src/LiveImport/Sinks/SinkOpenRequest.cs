namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// A null EstimatedTotalBytes means no size estimate. SourceServer is the server that will connect
/// to the sink, so a sink can listen on the interface that reaches it.
/// </summary>
public sealed record SinkOpenRequest(string BackingFilePath, long? EstimatedTotalBytes, string ImportId, string? SourceServer = null);
