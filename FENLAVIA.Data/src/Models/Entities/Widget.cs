using System.ComponentModel.DataAnnotations;

namespace FENLAVIA.Data.Models;

/// <summary>
/// A dashboard widget, optionally requiring a system function (linked by name).
/// </summary>
public class Widget
{
    public int Id { get; set; }

    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(200)]
    public string? SystemFunctionName { get; set; }

    public ICollection<WidgetTranslation> Translations { get; set; } = new List<WidgetTranslation>();

    public ICollection<UserWidget> UserWidgets { get; set; } = new List<UserWidget>();

    public byte[] RowVersion { get; set; } = Array.Empty<byte>();
}
