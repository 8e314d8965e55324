/*
 * Carries the outcome of one clone reset: a flag for each step (database detach, old VHDX dismount
 * and delete, new VHDX create and mount, database attach), an overall Success, an Error message
 * and a separate AttachWarning.
 */
namespace FENLAVIA.Data.Models.CloneMountAudit;

/// <summary>
/// Result of a clone reset, step by step.
/// </summary>
public class CloneResetResult
{
    public Guid TaskId { get; set; }

    public DateTime CompletedAtUtc { get; set; }

    public bool Success { get; set; }

    public string? Error { get; set; }

    public bool DatabaseDetached { get; set; }

    public bool OldVhdxDismounted { get; set; }

    public bool OldVhdxDeleted { get; set; }

    public bool NewVhdxCreated { get; set; }

    /// <summary>
    /// Path of the new image, set apart from NewVhdxCreated; null until something assigns it.
    /// </summary>
    public string? NewVhdxPath { get; set; }

    public bool NewVhdxMounted { get; set; }

    public bool DatabaseAttached { get; set; }

    public string? AttachWarning { get; set; }
}
