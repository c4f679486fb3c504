// Stand-in for WinRT's Windows.Graphics.DirectX pixel formats: only the 8-bit BGRA one.
namespace Windows.Graphics.DirectX;

public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
