/*
 * Declares asynchronous virtual disk actions: restoring a database to a VHDX, mounting and
 * unmounting disks, attaching, detaching and dismounting databases, and deleting a VHDX.
 */
using System.Threading.Tasks;

namespace FENLAVIA.Agent.Services.Operations
{
    public interface IVirtualDiskOperationExecutor
    {
        /// <summary>
        /// Only this member takes an operation ID; the others receive parameters alone.
        /// </summary>
        Task<object> ExecuteRestoreDatabaseToVhdxOperationWithProgressAsync(int operationId, object parameters);
        Task<object> ExecuteMountVdiskOperationAsync(object parameters);
        Task<object> ExecuteMountVdiskAndAttachDatabaseOperationAsync(object parameters);
        Task<object> ExecuteUnmountVdiskOperationAsync(object parameters);
        Task<object> ExecuteDismountDatabaseImageOperationAsync(object parameters);
        Task<object> ExecuteDeleteVhdxOperationAsync(object parameters);
        Task<object> ExecuteDetachDatabaseOperationAsync(object parameters);
    }
}
