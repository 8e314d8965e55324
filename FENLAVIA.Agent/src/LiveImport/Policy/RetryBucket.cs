namespace FENLAVIA.Agent.Services.LiveImport.Policy
{
    /// <summary>
    /// One bucket in a step-down retry policy.
    /// </summary>
    /// <param name="UpToBytes">Upper byte bound for this bucket.</param>
    /// <param name="Retries">Number of retries to apply for transfers within this bucket.</param>
    public sealed record RetryBucket(long UpToBytes, int Retries);
}
