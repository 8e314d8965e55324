namespace FENLAVIA.Data.Models;

/// <summary>
/// Grant of a system function to a group.
/// </summary>
public class GroupFunction
{
    public int Id { get; set; }

    public int GroupId { get; set; }

    public Group? Group { get; set; }

    public int SystemFunctionId { get; set; }

    public SystemFunction? SystemFunction { get; set; }

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
