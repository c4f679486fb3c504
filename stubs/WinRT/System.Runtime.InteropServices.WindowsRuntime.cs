// Stand-in for the WinRT interop extension that wraps a byte array as a buffer.
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime;

public static class WindowsRuntimeBufferExtensions
{
    public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
}
