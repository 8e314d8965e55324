/*
 * Declares asynchronous database clone create and delete actions; each takes untyped parameters,
 * and the progress variants also take an operation ID.
 */
using System.Threading.Tasks;

namespace FENLAVIA.Agent.Services.Operations
{
    public interface ICloneOperationExecutor
    {
        Task<object> ExecuteCreateDatabaseCloneAsync(object parameters);
        Task<object> ExecuteCreateDatabaseCloneWithProgressAsync(int operationId, object parameters);
        Task<object> ExecuteDeleteCloneWithProgressAsync(int operationId, object parameters);
    }
}
