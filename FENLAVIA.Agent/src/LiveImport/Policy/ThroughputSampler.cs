using System;
using System.Collections.Generic;

namespace FENLAVIA.Agent.Services.LiveImport.Policy;

/// <summary>
/// Computes rolling throughput (MB/s) and ETA for an in-progress restore. Pure — no
/// I/O, no clock; the caller supplies samples. Uses a sliding window so a brief
/// stall (which inflates the average instantaneous rate) doesn't distort the
/// reported steady-state speed.
/// </summary>
public sealed class ThroughputSampler
{
    private readonly TimeSpan _window;
    private readonly Queue<(DateTime t, long bytes)> _samples = new();

    public ThroughputSampler(TimeSpan? window = null)
    {
        _window = window ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Add a sample and return a snapshot holding the window rate in MB/s and
    /// the estimated time remaining. Older samples outside the window are
    /// dropped before computing.
    /// </summary>
    public ThroughputSnapshot Sample(DateTime utcNow, long totalBytes, long? estimatedTotal)
    {
        // Samples are assumed to arrive in time order; the loop stops at the first one still
        // inside the window, so a later but older sample would survive.
        while (_samples.Count > 0 && (utcNow - _samples.Peek().t) > _window)
        {
            _samples.Dequeue();
        }
        // The current sample is queued after pruning, so the window always holds at least this
        // one.
        _samples.Enqueue((utcNow, totalBytes));

        double windowMbps = 0;
        // A single sample gives no interval, so the rate stays 0 and no ETA is produced.
        if (_samples.Count > 1)
        {
            var first = _samples.Peek();
            double dt = (utcNow - first.t).TotalSeconds;
            if (dt > 0)
            {
                // If totalBytes falls below the oldest sample, the rate goes negative and the ETA
                // is skipped.
                long dBytes = totalBytes - first.bytes;
                windowMbps = dBytes / dt / 1_048_576.0;
            }
        }

        TimeSpan? eta = null;
        if (estimatedTotal is { } total && total > 0 && windowMbps > 0)
        {
            long remaining = total - totalBytes;
            if (remaining > 0)
            {
                // Converts MB/s back to bytes/s, e.g. 100 MiB left at 2 MB/s gives 50 seconds.
                double secondsLeft = remaining / (windowMbps * 1024 * 1024);
                if (double.IsFinite(secondsLeft))
                {
                    eta = TimeSpan.FromSeconds(secondsLeft);
                }
            }
        }

        return new ThroughputSnapshot(utcNow, totalBytes, estimatedTotal, windowMbps, eta);
    }
}
