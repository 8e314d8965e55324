/*
 * Builds a new, unopened SqlConnection from a connection string; callers must open and dispose it.
 */
using Microsoft.Data.SqlClient;


namespace FENLAVIA.Agent.Services.LiveImport.Probe;

public sealed class DefaultSqlConnectionFactory : ISqlConnectionFactory
{
    public SqlConnection Create(string connectionString) => new(connectionString);
}
