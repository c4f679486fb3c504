/*
 * Immutable records for caption text and styling; a Caption pairs text with a TextStyle and
 * defaults to bottom-centre alignment.
 */
namespace Cyravan.Core;

public sealed record TextStyle(
    string FontFamily,
    double RelativeHeight,
    bool Bold,
    bool Italic,
    bool Underline,
    Rgb Color)
{
    public Rgb? Outline { get; init; }
}

public sealed record Caption(
    string Text,
    TextStyle Style,
    HorizontalAlign Horizontal = HorizontalAlign.Center,
    VerticalAlign Vertical = VerticalAlign.Bottom)
{
    public RelativePoint? Anchor { get; init; }
    public string? NativeAnimation { get; init; }

    /// <summary>
    /// Anchor and NativeAnimation stay null unless set in an initializer.
    /// </summary>
    public bool Fades { get; init; }
}
