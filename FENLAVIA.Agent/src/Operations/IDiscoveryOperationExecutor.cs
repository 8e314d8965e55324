/*
 * Declares asynchronous discovery and check actions over untyped parameters and results, from
 * simple hello, time, echo and delay calls to database instance, file and database listing
 * lookups.
 */
using System.Threading.Tasks;

namespace FENLAVIA.Agent.Services.Operations
{
    public interface IDiscoveryOperationExecutor
    {
        Task<object> ExecuteHelloAsync(int operationId, object parameters);
        Task<object> ExecuteTimeAsync(int operationId, object parameters);
        Task<object> ExecuteEchoAsync(int operationId, object parameters);
        /// <summary>
        /// The only member here that takes no operation ID.
        /// </summary>
        Task<object> ExecuteDelayAsync(object parameters);
        Task<object> DiscoverSqlInstancesAsync(int operationId, object parameters);
        Task<object> DiscoverAllDatabaseInstancesAsync(int operationId, object parameters);
        Task<object> DiscoverDatabaseInstancesByTypeAsync(int operationId, object parameters);
        Task<object> VerifyFileExistsAsync(int operationId, object parameters);
        Task<object> ListDatabasesOnServerAsync(int operationId, object parameters);
    }
}
