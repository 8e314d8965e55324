using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A database image file; a child image points at its parent.
/// </summary>
public class DatabaseImage
{
    public int Id { get; set; }

    [MaxLength(450)]
    public string ImagePath { get; set; } = string.Empty;

    public int? ParentImageId { get; set; }

    public DatabaseImage? ParentImage { get; set; }

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
