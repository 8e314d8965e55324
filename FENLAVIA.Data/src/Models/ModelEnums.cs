/*
 * Defines enums for agent enrollment, agent folder kinds and clone history events, with every
 * member set to a fixed number.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace FENLAVIA.Data.Models;

public enum AgentEnrollmentState
{
    Pending = 0,
    Enrolled = 1,
    Revoked = 2
}

public enum AgentFolderType
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no folder type.
    /// </summary>
    DatabaseImages = 1,
    ImageMountpoints = 2,
    ClonedVhdx = 3,
    CloneMountpoints = 4
}

public enum DatabaseCloneHistoryEventType
{
    Created = 0,
    Reset = 1
}
