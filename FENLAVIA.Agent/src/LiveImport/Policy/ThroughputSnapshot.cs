using System;

namespace FENLAVIA.Agent.Services.LiveImport.Policy;

/// <summary>
/// Single moment of measured throughput during a transfer.
///
/// <c>EstimatedTimeRemaining</c> is null when no meaningful estimate is
/// available.
/// </summary>
public sealed record ThroughputSnapshot(
    DateTime UtcTimestamp,
    long BytesReceived,
    long? EstimatedTotalBytes,
    double MegabytesPerSecond,
    TimeSpan? EstimatedTimeRemaining);
