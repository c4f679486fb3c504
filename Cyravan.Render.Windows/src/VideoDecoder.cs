/*
 * Opens a media file through a Media Foundation source reader limited to its first video stream,
 * output as RGB32, and serves frames by source time into one reused Pixels buffer. TryOpen starts
 * Media Foundation once, reads frame size and stride, and returns null on COM failures or sizes
 * outside 1..8192. Seek keeps the held frame when it already covers the request, repositions the
 * reader on backward or long forward jumps, and otherwise decodes forward. Copy writes each
 * decoded sample into Pixels row by row.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Cyravan.Render.Windows;

/// <summary>Decodes one video source into 8-bit BGRX frames.</summary>
public sealed class VideoDecoder : IDisposable
{
    /// <summary>
    /// MFStartup runs only the first time Value is read, and CheckError turns a failing result into
    /// an exception.
    /// </summary>
    private static readonly Lazy<bool> Started = new(() =>
    {
        MediaFactory.MFStartup(true).CheckError();
        return true;
    });

    /// <summary>
    /// Forward jumps longer than this reposition the reader; shorter ones are reached by decoding
    /// forward.
    /// </summary>
    private static readonly long SeekThreshold = TimeSpan.FromSeconds(1.5).Ticks;
    /// <summary>
    /// Used when a sample reports no duration: 1/30 s, or 333,333 ticks.
    /// </summary>
    private static readonly long DefaultFrameDuration = TimeSpan.FromSeconds(1 / 30.0).Ticks;

    private readonly IMFSourceReader _reader;
    private readonly int _defaultStride;
    private long _frameDuration;
    private bool _endOfStream;
    /// <summary>
    /// A value of -1 means no frame has been decoded yet, which is what HasFrame tests.
    /// </summary>
    private long _frameTime = -1;

    private VideoDecoder(IMFSourceReader reader, int width, int height, int defaultStride)
    {
        _reader = reader;
        Width = width;
        Height = height;
        _defaultStride = defaultStride;
        // Four bytes per pixel, allocated once and overwritten by every decoded sample.
        Pixels = new byte[width * height * 4];
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
    public bool HasFrame => _frameTime >= 0;

    public static VideoDecoder? TryOpen(string path)
    {
        _ = Started.Value;
        IMFSourceReader? reader = null;
        try
        {
            using var attributes = MediaFactory.MFCreateAttributes(2);
            attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
            reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);

            using (var outputType = MediaFactory.MFCreateMediaType())
            {
                outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, outputType);
            }

            using var current = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
            var size = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            // FrameSize packs the width into the high 32 bits and the height into the low 32 bits.
            var width = (int)(size >> 32);
            var height = (int)size;
            // Without a reported stride, rows are assumed to be tightly packed; a negative stride
            // marks bottom-up rows.
            var stride = current.GetUInt32(MediaTypeAttributeKeys.DefaultStride, out var value).Success ? (int)value : width * 4;
            if (width <= 0 || height <= 0 || width > 8192 || height > 8192)
            {
                reader.Dispose();
                return null;
            }

            return new VideoDecoder(reader, width, height, stride);
        }
        catch (Exception error) when (error is SharpGen.Runtime.SharpGenException or COMException)
        {
            reader?.Dispose();
            return null;
        }
    }

    /// <summary>Decodes the frame that covers the requested source time.</summary>
    public bool Seek(TimeSpan time)
    {
        var requested = Math.Max(0, time.Ticks);
        // A frame at 0 lasting 333,333 ticks answers a request at 200,000 without reading; after
        // end of stream, the last frame answers any later time.
        if (HasFrame && requested >= _frameTime &&
            (requested < _frameTime + _frameDuration || _endOfStream)) return true;
        // Repositioning also clears the end-of-stream flag so reading can resume; the loop below
        // then reads forward until a sample covers the time.
        if (!HasFrame || requested < _frameTime || requested - _frameTime > SeekThreshold)
        {
            _reader.SetCurrentPosition(requested);
            _endOfStream = false;
        }

        // Reads are capped at 2000; if none covers the time, the result only reports whether some
        // frame is held.
        for (var attempt = 0; attempt < 2000; attempt++)
        {
            using var sample = _reader.ReadSample(
                SourceReaderIndex.FirstVideoStream,
                SourceReaderControlFlag.None,
                out _, out var flags, out var timestamp);
            if ((flags & SourceReaderFlag.Endofstream) != 0)
            {
                _endOfStream = true;
                return HasFrame;
            }
            // A null sample without the end flag is skipped but still counts as an attempt.
            if (sample is null) continue;
            var duration = sample.SampleDuration > 0 ? sample.SampleDuration : DefaultFrameDuration;
            // Every sample read is copied, so at end of stream Pixels holds the last frame; samples
            // that finish at or before the requested time are read past, so the kept frame is the
            // first one covering it.
            Copy(sample);
            _frameTime = timestamp;
            _frameDuration = duration;
            // With a request at 1,000,000, a sample at 666,667 lasting 333,333 ends exactly there
            // and is passed over.
            if (timestamp + duration <= requested) continue;
            return true;
        }
        return HasFrame;
    }

    private void Copy(IMFSample sample)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        var rowBytes = Width * 4;
        // A 2D buffer supplies its actual pitch, which is used in place of the media type's
        // default stride.
        using (var buffer2D = buffer.QueryInterfaceOrNull<IMF2DBuffer>())
        {
            if (buffer2D is not null)
            {
                buffer2D.Lock2D(out var scanline0, out var pitch);
                try { CopyRows(scanline0, pitch, rowBytes); }
                finally { buffer2D.Unlock2D(); }
                return;
            }
        }

        buffer.Lock(out var data, out _, out var currentLength);
        try
        {
            var pitch = _defaultStride == 0 ? rowBytes : _defaultStride;
            // For bottom-up rows the top row lies last in memory: with Height 2 and pitch -40,
            // scanline0 is data + 40, and each following row steps back 40 bytes.
            var scanline0 = pitch > 0 ? data : data + (Height - 1) * -pitch;
            // When the buffer is too short for all rows, nothing is copied and Pixels keeps the
            // previous frame.
            if (Math.Abs(pitch) * Height <= currentLength) CopyRows(scanline0, pitch, rowBytes);
        }
        finally { buffer.Unlock(); }
    }

    private void CopyRows(IntPtr scanline0, int pitch, int rowBytes)
    {
        // Only width * 4 bytes are taken from each row, so any padding up to the pitch is skipped.
        for (var y = 0; y < Height; y++)
            Marshal.Copy(scanline0 + y * pitch, Pixels, y * rowBytes, rowBytes);
    }

    public void Dispose() => _reader.Dispose();
}
