namespace FENLAVIA.Agent.Hosting;

/// <summary>
/// Body of POST /api/folders/check-permissions.
/// </summary>
public class FolderPermissionCheckRequest
{
    public string? Path { get; set; }
}

/// <summary>
/// Answer of POST /api/folders/check-permissions: each right with its own error text.
/// </summary>
public class FolderPermissionCheckResult
{
    public string Path { get; set; } = string.Empty;
    public bool Exists { get; set; }
    public string? Error { get; set; }
    public bool CanRead { get; set; }
    public string? ReadError { get; set; }
    public bool CanWrite { get; set; }
    public string? WriteError { get; set; }
    public bool CanDelete { get; set; }
    public string? DeleteError { get; set; }
}
