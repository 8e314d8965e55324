using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A folder of a given type on an agent.
/// </summary>
public class AgentFolder
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    public Agent? Agent { get; set; }

    public AgentFolderType FolderType { get; set; }

    [MaxLength(450)]
    public string Path { get; set; } = string.Empty;

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
