using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A widget's texts for one culture.
/// </summary>
public class WidgetTranslation
{
    public int Id { get; set; }

    public int WidgetId { get; set; }

    public Widget? Widget { get; set; }

    /// <summary>
    /// Culture name, e.g. "en-US".
    /// </summary>
    [MaxLength(35)]
    public string Culture { get; set; } = string.Empty;
}
