namespace FENLAVIA.Data.Models;

/// <summary>
/// Values are implicit, so VSS is 0 and the default.
/// </summary>
public enum SnapshotMethod
{
    VSS,  // Volume Shadow Copy Service
    LVM   // Logical Volume Manager snapshots
}
