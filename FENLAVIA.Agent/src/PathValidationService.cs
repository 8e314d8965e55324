namespace FENLAVIA.Agent.Services;

/// <summary>
/// Checks names that the server hands the agent for files it creates.
/// </summary>
public interface IPathValidationService
{
    /// <summary>
    /// Throws <see cref="ArgumentException"/> unless <paramref name="fileName"/> is a plain file name.
    /// </summary>
    void ValidateFilename(string fileName);
}

/// <summary>
/// Accepts only a plain file name that is valid on both Windows and Linux: no folder part, no
/// "..", and none of the characters either system refuses.
/// </summary>
public class PathValidationService : IPathValidationService
{
    private static readonly char[] InvalidChars =
        Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' })
            .Concat(Enumerable.Range(0, 32).Select(c => (char)c)).Distinct().ToArray();

    public void ValidateFilename(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("File name is required.", nameof(fileName));
        }
        if (fileName.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException($"File name '{fileName}' must not contain '..'.", nameof(fileName));
        }
        if (fileName.IndexOfAny(InvalidChars) >= 0)
        {
            throw new ArgumentException($"File name '{fileName}' contains a path separator or a character that is not allowed in file names.", nameof(fileName));
        }
    }
}
