namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// Final state reported by a sink when the upload stream has been fully
/// received.  <c>Success</c> tells whether the transfer completed;
/// <c>TotalBytesReceived</c> is the cumulative byte count for the file;
/// <c>ErrorMessage</c> carries the failure detail when <c>Success == false</c>.
/// </summary>
public sealed record SinkCompletionResult(
    bool Success,
    long TotalBytesReceived,
    string? ErrorMessage);

/// <summary>
/// Periodic measurement of inbound ⇒ outbound I/O
/// throughput.  <c>UtcTimestamp</c> is when the sample was taken;
/// <c>BytesReceivedTotal</c> is the cumulative byte count at sample time;
/// <c>InstantMegabytesPerSecond</c> is the rate measured at that moment.
/// </summary>
public sealed record SinkThroughputSample(
    DateTime UtcTimestamp,
    long BytesReceivedTotal,
    double InstantMegabytesPerSecond);
