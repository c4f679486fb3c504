// Stand-in for WinRT's Windows.Storage.Streams: byte buffers and a file opened for random access.
using Windows.Foundation;

namespace Windows.Storage.Streams;

/// <summary>Bytes handed from one WinRT call to another.</summary>
public interface IBuffer
{
    internal byte[] Bytes { get; }
}

internal sealed class ArrayBuffer(byte[] bytes) : IBuffer
{
    byte[] IBuffer.Bytes => bytes;
}

public interface IRandomAccessStream : IDisposable
{
    /// <summary>The bytes behind it, which the transcoder's stand-in writes.</summary>
    internal Stream AsStream();
}

public sealed class FileRandomAccessStream : IRandomAccessStream
{
    private readonly FileStream _file;

    private FileRandomAccessStream(FileStream file) => _file = file;

    public static IAsyncOperation<IRandomAccessStream> OpenAsync(string filePath, FileAccessMode accessMode,
        StorageOpenOptions sharingOptions, FileOpenDisposition openDisposition) =>
        new AsyncWork<IRandomAccessStream>(() =>
            new FileRandomAccessStream(new FileStream(filePath, (FileMode)openDisposition, (FileAccess)accessMode, FileShare.None)));

    Stream IRandomAccessStream.AsStream() => _file;

    public void Dispose() => _file.Dispose();
}
