namespace FENLAVIA.Agent.Services.LiveImport.Policy;

/// <summary>
/// Chooses the total retry attempts based on estimated source database size.
/// </summary>
public sealed class AdaptiveRetryPolicy
{
    private readonly IReadOnlyList<RetryBucket> _buckets;
    private readonly int _fallbackRetries;

    /// <summary>
    /// An empty bucket list means every known size falls back to fallbackRetries.
    /// </summary>
    public AdaptiveRetryPolicy(
        IEnumerable<RetryBucket>? buckets = null,
        int fallbackRetries = 1)
    {
        // Sort buckets by upper bound ascending so ChooseRetries can stop at
        // the first bucket whose UpToBytes is >= the estimated size.
        _buckets = (buckets ?? DefaultBuckets()).OrderBy(b => b.UpToBytes).ToList();
        _fallbackRetries = fallbackRetries;
    }

    /// <summary>
    /// Default three-bucket policy: up to 10 GB gets 3 retries, up to 100 GB
    /// gets 2, anything larger gets 1.
    /// </summary>
    public static IReadOnlyList<RetryBucket> DefaultBuckets() => new[]
    {
        new RetryBucket(10L * 1024 * 1024 * 1024, 3), // <= 10 GB : 3 retries
        new RetryBucket(100L * 1024 * 1024 * 1024, 2), // <= 100 GB : 2 retries
        new RetryBucket(long.MaxValue,              1), // else     : 1 retry
    };

    /// <summary>
    /// Returns the retry budget for the given estimated size. If size is null
    /// (probe couldn't find it) falls back to the configured fallback value.
    /// </summary>
    public int ChooseRetries(long? estimatedBytes)
    {
        if (estimatedBytes is null) return _fallbackRetries;
        foreach (var bucket in _buckets)
        {
            // Bounds are inclusive: exactly 10 GB gets 3 retries. A bucket at long.MaxValue
            // catches every size, so the fallback below then only applies to custom lists.
            if (estimatedBytes.Value <= bucket.UpToBytes)
                return bucket.Retries;
        }
        return _fallbackRetries;
    }

    /// <summary>
    /// Delay schedule for successive retry attempts. Attempt 0 (first retry)
    /// waits 30s. Attempt 1 (second retry) waits 2 min. Attempt 2+ waits 8 min.
    /// </summary>
    public static TimeSpan BackoffFor(int attempt) => attempt switch
    {
        0 => TimeSpan.FromSeconds(30),
        1 => TimeSpan.FromMinutes(2),
        _ => TimeSpan.FromMinutes(8),
    };
}
