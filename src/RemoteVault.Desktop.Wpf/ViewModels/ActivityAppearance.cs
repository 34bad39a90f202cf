/*
 * Holds an immutable pairing of a glyph string with a WPF background brush.
 */
using System.Windows.Media;

namespace RemoteVault.Desktop.WPF.ViewModels;

/// <summary>
/// Record equality compares Background by reference, since Brush inherits DependencyObject's
/// reference Equals.
/// </summary>
internal sealed record ActivityAppearance(string Glyph, Brush Background);
