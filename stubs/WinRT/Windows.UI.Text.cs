// Stand-in for WinRT's Windows.UI.Text font weight and style.
namespace Windows.UI.Text;

/// <summary>The font's weight, 400 for normal and 700 for bold.</summary>
public record struct FontWeight(ushort Weight);

public enum FontStyle { Normal, Italic }
