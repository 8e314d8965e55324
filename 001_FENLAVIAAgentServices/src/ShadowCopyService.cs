using FENLAVIA.Data.Models;

namespace FENLAVIA.Agent.Services;

/// <summary>
/// Snapshots a database's files into a disk image.
/// </summary>
public class ShadowCopyService : IShadowCopyService
{
    public Task<ShadowCopyJob> ExecuteShadowCopyAsync(ShadowCopyJob job, CancellationToken cancellationToken) => throw new NotImplementedException("Shadow copy: POST /api/ShadowCopy/request and the shadow-copy operation");
}
