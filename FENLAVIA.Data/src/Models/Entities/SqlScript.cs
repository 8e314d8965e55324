namespace FENLAVIA.Data.Models;

/// <summary>
/// One script of a SQL script set, run in ExecutionOrder.
/// </summary>
public class SqlScript
{
    public int Id { get; set; }

    public int SqlScriptSetId { get; set; }

    public SqlScriptSet? SqlScriptSet { get; set; }

    public int ExecutionOrder { get; set; }

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
