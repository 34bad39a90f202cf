/*
 * One ready-to-display row of activity: text fields, a status glyph and a status background brush.
 * The brush defaults to gray when none is given.
 */
using System.Windows.Media;

namespace RemoteVault.Desktop.WPF.ViewModels;

public sealed class HomeActivityItem
{
    public string Timestamp { get; init; } = string.Empty;

    public string Category { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    public string Detail { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public string StatusGlyph { get; init; } = string.Empty;

    public Brush StatusBackground { get; init; } = Brushes.Gray;
}
