using FENLAVIA.Agent.Services.Discovery;
using FENLAVIA.Utilities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace FENLAVIA.Agent.Endpoints;

/// <summary>
/// Maps the SQL Server discovery endpoints: instances answering the SQL Browser, and the user
/// databases of one server.
/// </summary>
internal static class SqlDiscoveryEndpoints
{
    internal static void MapSqlDiscoveryEndpoints(this IEndpointRouteBuilder app)
    {
        // The enumeration waits for network answers, so it runs on a pool thread; where it is not
        // supported the list is empty.
        app.MapGet("/api/sql-discovery/instances", async () =>
            Results.Ok(await Task.Run(SqlServerDiscovery.DiscoverSqlServerInstances)));

        // SQL authentication is used only when both username and password are given, as in
        // list-databases-on-server; otherwise integrated security under the agent's account.
        app.MapGet("/api/sql-discovery/databases", async (string? server, string? username, string? password, ILogger<Program> logger) =>
        {
            if (string.IsNullOrWhiteSpace(server))
            {
                return Results.BadRequest(new { error = "server is required" });
            }

            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                TrustServerCertificate = true,
                ConnectTimeout = 15
            };
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                builder.UserID = username;
                builder.Password = password;
            }
            else
            {
                builder.IntegratedSecurity = true;
            }

            try
            {
                using var connection = new SqlConnection(builder.ConnectionString);
                await connection.OpenAsync();

                // Database ids 1-4 are master, tempdb, model and msdb. Size is summed over the
                // database's files in 8 KB pages; it is null when no file is visible.
                using var command = new SqlCommand(@"
SELECT d.name, SUM(CAST(mf.size AS bigint)) * @pageBytes
FROM sys.databases d
LEFT JOIN sys.master_files mf ON mf.database_id = d.database_id
WHERE d.database_id > @lastSystemDatabaseId
GROUP BY d.name
ORDER BY d.name", connection);
                command.Parameters.AddWithValue("@pageBytes", 8192L);
                command.Parameters.AddWithValue("@lastSystemDatabaseId", 4);

                var databases = new List<UserDatabaseInfo>();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    databases.Add(new UserDatabaseInfo(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetInt64(1)));
                }
                return Results.Ok(databases);
            }
            catch (Exception ex)
            {
                logger.LogWarning("Listing databases on {Server} failed: {Error}", server, ex.Message);
                return Results.Problem("Failed to list databases: " + ex.Message);
            }
        });
    }
}
