namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// A null EstimatedTotalBytes means no size estimate; equality compares all three values.
/// </summary>
public sealed record SinkOpenRequest(string BackingFilePath, long? EstimatedTotalBytes, string ImportId);
