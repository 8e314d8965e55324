/*
 * Declares asynchronous SQL script execution and data masking, both taking an operation ID and
 * untyped parameters.
 */
using System.Threading.Tasks;

namespace FENLAVIA.Agent.Services.Operations
{
    public interface IScriptOperationExecutor
    {
        Task<object> ExecuteSqlScriptAsync(int operationId, object parameters);
        Task<object> ApplyDataMaskingAsync(int operationId, object parameters);
    }
}
