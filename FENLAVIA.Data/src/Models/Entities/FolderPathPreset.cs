using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A common folder path shared across agents.
/// </summary>
public class FolderPathPreset
{
    public int Id { get; set; }

    public AgentFolderType FolderType { get; set; }

    [MaxLength(450)]
    public string Path { get; set; } = string.Empty;
}
