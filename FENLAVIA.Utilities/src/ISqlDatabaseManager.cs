/*
 * Async operations on databases of a SQL Server instance; each call takes the instance and
 * database name, and most take optional SQL login credentials.
 */
namespace FENLAVIA.Utilities;

/// <summary>
/// Attaches, detaches and inspects databases on a SQL Server instance.
/// </summary>
public interface ISqlDatabaseManager
{
    /// <summary>
    /// Unlike the other members, the user name and password are required parameters here.
    /// </summary>
    Task<bool> IsDatabaseAttachedAsync(string sqlInstance, string databaseName, string userName, string password);

    /// <summary>
    /// Returns an array of file paths, or null, as the nullable return type allows.
    /// </summary>
    Task<string[]?> GetDatabaseFilesPathAsync(string sqlInstance, string databaseName, string? username = null, string? password = null);

    Task<bool> DetachAsync(string sqlInstance, string databaseName, string? username = null, string? password = null);

    /// <summary>
    /// logFilePath defaults to null, so a caller may attach with only the data file path.
    /// </summary>
    Task<bool> AttachAsync(string sqlInstance, string databaseName, string dataFilePath, string? logFilePath = null, string? username = null, string? password = null);

    Task<string?> GetDatabaseStateAsync(string sqlInstance, string databaseName, string? username = null, string? password = null);

    Task<bool> DropDatabaseAsync(string sqlInstance, string databaseName, string? username = null, string? password = null);
}
