// Stand-in for Vortice.MediaFoundation's source reader: what VideoDecoder calls, handing the work to
// Debian's ffprobe (size, frame rate, whether there is a video stream) and ffmpeg (raw BGRA frames
// from a position). Frames are timed as if the video kept its average frame rate throughout.
using System.Globalization;
using System.Runtime.InteropServices;
using Cyravan.Stubs;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public enum SourceReaderIndex { FirstVideoStream = unchecked((int)0xFFFFFFFC), AllStreams = unchecked((int)0xFFFFFFFE) }

[Flags]
public enum SourceReaderControlFlag { None = 0 }

[Flags]
public enum SourceReaderFlag { None = 0, Endofstream = 2 }

public static class SourceReaderAttributeKeys
{
    public static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
}

public static class MediaFactory
{
    /// <summary>ffmpeg needs no start-up.</summary>
    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;

    public static IMFAttributes MFCreateAttributes(int initialSize) => new();

    public static IMFMediaType MFCreateMediaType() => new();

    /// <summary>Opens a file's first video stream; a file without one throws SharpGenException.</summary>
    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes attributes) => new(url);
}

/// <summary>Values by key.</summary>
public class IMFAttributes : IDisposable
{
    private static readonly Result AttributeNotFound = new(0xC00D36E6u);
    private readonly Dictionary<Guid, object> _values = [];

    public void Set<T>(Guid guidKey, T value) where T : notnull => _values[guidKey] = value;

    public ulong GetUInt64(Guid guidKey) => _values.TryGetValue(guidKey, out var value) && value is ulong number
        ? number
        : throw new SharpGenException(AttributeNotFound, $"No number is set for {guidKey}.", null);

    public Result GetUInt32(Guid guidKey, out uint value)
    {
        var found = _values.TryGetValue(guidKey, out var stored) && stored is uint;
        value = found ? (uint)stored! : 0;
        return found ? Result.Ok : AttributeNotFound;
    }

    public void Dispose() { }
}

public sealed class IMFMediaType : IMFAttributes;

/// <summary>Reads the frames of a file's first video stream, always as 32-bit BGRA.</summary>
public sealed class IMFSourceReader : IDisposable
{
    private readonly string _path;
    private readonly int _width;
    private readonly int _height;
    private readonly double _frameRate;
    private readonly long _lastFrame;
    private MediaTool? _decoder;
    private long _nextFrame;

    internal IMFSourceReader(string path)
    {
        _path = path;
        using var probe = MediaTool.Start("ffprobe", "-v", "error", "-select_streams", "v:0",
            "-show_entries", "stream=width,height,avg_frame_rate,r_frame_rate,duration:format=duration", "-of", "default=nw=1", path);
        string text;
        try { text = probe?.RunAsync().GetAwaiter().GetResult() ?? ""; }
        catch (COMException error) { throw new SharpGenException(Result.Fail, error.Message, error); }
        var fields = text.Split('\n', StringSplitOptions.TrimEntries).Select(line => line.Split('=', 2))
            .Where(pair => pair.Length == 2).ToLookup(pair => pair[0], pair => Number(pair[1]));
        double First(params string[] keys) => keys.SelectMany(key => fields[key]).FirstOrDefault(value => value > 0);
        _width = (int)First("width");
        _height = (int)First("height");
        if (_width <= 0 || _height <= 0)
            throw new SharpGenException(Result.Fail, $"{path} has no video stream that can be read.", null);
        _frameRate = First("avg_frame_rate", "r_frame_rate") is > 0 and var rate ? rate : 30;
        _lastFrame = Math.Max(0, (long)Math.Ceiling(First("duration") * _frameRate) - 1);
    }

    /// <summary>Only the first video stream is ever read.</summary>
    public void SetStreamSelection(SourceReaderIndex streamIndex, bool selected) { }

    /// <summary>The frames handed out are 32-bit BGRA whatever the type asks for.</summary>
    public void SetCurrentMediaType(SourceReaderIndex streamIndex, IMFMediaType mediaType) { }

    public IMFMediaType GetCurrentMediaType(SourceReaderIndex streamIndex)
    {
        var type = new IMFMediaType();
        type.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)_width << 32) | (uint)_height);
        type.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(_width * 4));
        return type;
    }

    /// <summary>Restarts decoding at the frame that covers the position, in 100 ns ticks; past the
    /// end, at the last frame.</summary>
    public void SetCurrentPosition(long position)
    {
        _decoder?.Dispose();
        _decoder = null;
        _nextFrame = Math.Clamp((long)(position * _frameRate / TimeSpan.TicksPerSecond), 0, _lastFrame);
    }

    /// <summary>The next frame with its timestamp in ticks; after the last one, no sample and the
    /// end-of-stream flag.</summary>
    public IMFSample? ReadSample(SourceReaderIndex streamIndex, SourceReaderControlFlag controlFlags,
        out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
    {
        actualStreamIndex = 0;
        timestamp = Ticks(_nextFrame);
        // Half a frame early, so the frame at the position itself is the first that ffmpeg keeps.
        _decoder ??= MediaTool.Start("ffmpeg", "-v", "error", "-nostdin", "-noautorotate",
            "-ss", Math.Max(0, (_nextFrame - 0.5) / _frameRate).ToString(CultureInfo.InvariantCulture), "-i", _path,
            "-map", "0:v:0", "-fps_mode", "passthrough", "-f", "rawvideo", "-pix_fmt", "bgra", "-")
            ?? throw new SharpGenException(Result.Fail, "ffmpeg could not be started.", null);
        // Pinned, so a buffer's lock hands out its address as it is.
        var frame = GC.AllocateUninitializedArray<byte>(_width * _height * 4, pinned: true);
        if (_decoder.Output.ReadAtLeast(frame, frame.Length, throwOnEndOfStream: false) < frame.Length)
        {
            streamFlags = SourceReaderFlag.Endofstream;
            return null;
        }
        streamFlags = SourceReaderFlag.None;
        _nextFrame++;
        return new IMFSample(frame, _width * 4, Ticks(_nextFrame) - timestamp);
    }

    private long Ticks(long frame) => (long)Math.Round(frame * TimeSpan.TicksPerSecond / _frameRate);

    private static double Number(string text)
    {
        var parts = text.Split('/');
        double Part(int i) => double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
        return parts.Length == 2 ? (Part(1) > 0 ? Part(0) / Part(1) : 0) : Part(0);
    }

    public void Dispose() => _decoder?.Dispose();
}

public sealed class IMFSample : IDisposable
{
    private readonly byte[] _frame;
    private readonly int _pitch;

    internal IMFSample(byte[] frame, int pitch, long sampleDuration)
    {
        _frame = frame;
        _pitch = pitch;
        SampleDuration = sampleDuration;
    }

    public long SampleDuration { get; }

    public IMFMediaBuffer ConvertToContiguousBuffer() => new IMF2DBuffer(_frame, _pitch);

    public void Dispose() { }
}

/// <summary>A frame's bytes, pinned for as long as they live.</summary>
public class IMFMediaBuffer(byte[] data) : IDisposable
{
    private protected IntPtr Address => Marshal.UnsafeAddrOfPinnedArrayElement(data, 0);

    public T? QueryInterfaceOrNull<T>() where T : class => this as T;

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        buffer = Address;
        maxLength = currentLength = data.Length;
    }

    public void Unlock() { }

    public void Dispose() { }
}

/// <summary>A frame's bytes as rows, top row first.</summary>
public sealed class IMF2DBuffer(byte[] data, int pitch) : IMFMediaBuffer(data)
{
    public void Lock2D(out IntPtr scanline0, out int pitch2D)
    {
        scanline0 = Address;
        pitch2D = pitch;
    }

    public void Unlock2D() { }
}
