// Stand-in for WinRT's Windows.Graphics.Imaging bitmap size.
namespace Windows.Graphics.Imaging;

public record struct BitmapSize(uint Width, uint Height);
