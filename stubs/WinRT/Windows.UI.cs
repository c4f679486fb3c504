// Stand-in for WinRT's Windows.UI colour.
namespace Windows.UI;

/// <summary>An 8-bit colour with straight alpha.</summary>
public record struct Color(byte A, byte R, byte G, byte B);
