/*
 * Settings classes for database discovery, one per database type, each listing ports to probe and
 * timeouts in seconds. The MySQL discovery service reads its section through IOptions and probes
 * each TestPorts entry in array order on localhost, skipping ports it has already found.
 */
using FENLAVIA.Data.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FENLAVIA.Utilities;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Net.Sockets;

namespace FENLAVIA.Agent.Services.Discovery;

/// <summary>
/// Configuration for database discovery
/// </summary>
public class DatabaseDiscoveryConfiguration
{
    /// <summary>
    /// Key of the configuration section that holds these settings.
    /// </summary>
    public const string SectionName = "DatabaseDiscovery";
    
    /// <summary>
    /// Each nested section starts with its own defaults, so a reader such as the MySQL service gets
    /// usable ports and timeouts even when nothing overrides them.
    /// </summary>
    public SqlServerDiscoveryConfig SqlServer { get; set; } = new();
    public MySqlDiscoveryConfig MySQL { get; set; } = new();
    public PostgreSqlDiscoveryConfig PostgreSQL { get; set; } = new();
    public OracleDiscoveryConfig Oracle { get; set; } = new();
}

/// <summary>
/// SQL Server discovery configuration
/// </summary>
public class SqlServerDiscoveryConfig
{
    public int[] TestPorts { get; set; } = { 1433, 14330, 11433, 1533, 1434, 2433, 3433 };
    public int TcpTimeoutSeconds { get; set; } = 2;
    /// <summary>
    /// Kept separate from TcpTimeoutSeconds, so the two waits can be tuned independently.
    /// </summary>
    public int SqlTimeoutSeconds { get; set; } = 5;
}

/// <summary>
/// MySQL discovery configuration
/// </summary>
public class MySqlDiscoveryConfig
{
    public int[] TestPorts { get; set; } = { 3306, 3307, 3308, 3309 };
    /// <summary>
    /// The MySQL port scan runs one port at a time and waits at most this long per port, so the
    /// four default ports cost up to 4 × 2 = 8 seconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 2;
}

/// <summary>
/// PostgreSQL discovery configuration
/// </summary>
public class PostgreSqlDiscoveryConfig
{
    public int[] TestPorts { get; set; } = { 5432, 5433, 5434, 5435 };
    public int TimeoutSeconds { get; set; } = 2;
}

/// <summary>
/// Oracle discovery configuration
/// </summary>
public class OracleDiscoveryConfig
{
    public int[] TestPorts { get; set; } = { 1521, 1522, 1523, 1526 };
    public int TimeoutSeconds { get; set; } = 2;
}
