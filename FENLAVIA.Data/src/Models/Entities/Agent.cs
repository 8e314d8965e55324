using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A registered database agent, reached at Address:Port.
/// </summary>
public class Agent
{
    public int Id { get; set; }

    [MaxLength(255)]
    public string Address { get; set; } = string.Empty;

    public int Port { get; set; }

    /// <summary>
    /// Certificate thumbprint; NULL until the agent has one.
    /// </summary>
    [MaxLength(128)]
    public string? Thumbprint { get; set; }

    public ICollection<AgentFolder> Folders { get; set; } = new List<AgentFolder>();

    public AgentFolderDefault? FolderDefaults { get; set; }
}
