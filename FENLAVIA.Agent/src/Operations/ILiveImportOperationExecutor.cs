/*
 * Declares a live import branch taking an operation ID and two parsed JSON elements, plus a remote
 * artifact fetch.
 */
using System.Text.Json;
using System.Threading.Tasks;

namespace FENLAVIA.Agent.Services.Operations
{
    public interface ILiveImportOperationExecutor
    {
        Task<object> ExecuteLiveImportBranchAsync(int operationId, JsonElement root, JsonElement liveSource);
        Task<object> ExecuteFetchRemoteArtifactAsync(int operationId, object parameters);
    }
}
