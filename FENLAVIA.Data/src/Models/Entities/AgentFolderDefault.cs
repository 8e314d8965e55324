/*
 * Links one agent to a chosen AgentFolder for each of four folder roles (database images, image
 * mountpoints, cloned VHDX, clone mountpoints).
 */
namespace FENLAVIA.Data.Models;

/// <summary>
/// An agent's default folder for each folder type (one row per agent).
/// </summary>
public class AgentFolderDefault
{
    public int Id { get; set; }

    public int AgentId { get; set; }

    public Agent? Agent { get; set; }

    /// <summary>
    /// Each role is a nullable foreign key plus navigation pair, so a role with a null Id simply
    /// has no default folder.
    /// </summary>
    public int? DatabaseImagesFolderId { get; set; }

    public AgentFolder? DatabaseImagesFolder { get; set; }

    public int? ImageMountpointsFolderId { get; set; }

    public AgentFolder? ImageMountpointsFolder { get; set; }

    public int? ClonedVhdxFolderId { get; set; }

    public AgentFolder? ClonedVhdxFolder { get; set; }

    public int? CloneMountpointsFolderId { get; set; }

    public AgentFolder? CloneMountpointsFolder { get; set; }

    /// <summary>
    /// Starts as an empty array until the row is loaded or saved.
    /// </summary>
    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
