namespace FENLAVIA.Data.Models;

/// <summary>
/// A GraphQL request/response exchanged with an agent (stored only when enabled in Settings).
/// </summary>
public class AgentRequestLog
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    public string? RequestBody { get; set; }

    public string? ResponseBody { get; set; }
}
