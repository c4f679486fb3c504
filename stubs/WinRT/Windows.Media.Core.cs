// Stand-in for WinRT's Windows.Media.Core media stream source: tracks whose samples the
// transcoder's stand-in asks for, one SampleRequested event at a time.
using Windows.Foundation;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Windows.Media.Core;

public interface IMediaStreamDescriptor;

public sealed class VideoStreamDescriptor(VideoEncodingProperties encodingProperties) : IMediaStreamDescriptor
{
    public VideoEncodingProperties EncodingProperties { get; } = encodingProperties;
}

public sealed class AudioStreamDescriptor(AudioEncodingProperties encodingProperties) : IMediaStreamDescriptor
{
    public AudioEncodingProperties EncodingProperties { get; } = encodingProperties;
}

/// <summary>One frame, or one stretch of sound. A track's samples are taken to follow each other
/// without gaps, so their timestamps aren't kept.</summary>
public sealed class MediaStreamSample
{
    private MediaStreamSample(IBuffer buffer) => Buffer = buffer;

    internal IBuffer Buffer { get; }
    public TimeSpan Duration { get; set; }

    public static MediaStreamSample CreateFromBuffer(IBuffer buffer, TimeSpan timestamp) => new(buffer);
}

public sealed class MediaStreamSource(IMediaStreamDescriptor descriptor, IMediaStreamDescriptor descriptor2)
{
    internal IMediaStreamDescriptor[] Streams { get; } = [descriptor, descriptor2];
    public TimeSpan Duration { get; set; }
    public TimeSpan BufferTime { get; set; }
    public bool CanSeek { get; set; }

    public event TypedEventHandler<MediaStreamSource, MediaStreamSourceSampleRequestedEventArgs>? SampleRequested;

    /// <summary>Asks the handlers for the next sample of a track, waiting for a deferral that one of
    /// them took to complete. No sample ends the track.</summary>
    internal async Task<MediaStreamSample?> RequestSampleAsync(IMediaStreamDescriptor stream)
    {
        var request = new MediaStreamSourceSampleRequest(stream);
        SampleRequested?.Invoke(this, new MediaStreamSourceSampleRequestedEventArgs(request));
        await request.Completion.ConfigureAwait(false);
        return request.Sample;
    }
}

public sealed class MediaStreamSourceSampleRequestedEventArgs(MediaStreamSourceSampleRequest request)
{
    public MediaStreamSourceSampleRequest Request { get; } = request;
}

public sealed class MediaStreamSourceSampleRequest(IMediaStreamDescriptor streamDescriptor)
{
    private MediaStreamSourceSampleRequestDeferral? _deferral;

    public IMediaStreamDescriptor StreamDescriptor { get; } = streamDescriptor;
    public MediaStreamSample? Sample { get; set; }

    /// <summary>Done when the handler has returned, or when the deferral it took is completed.</summary>
    internal Task Completion => _deferral?.Completed ?? Task.CompletedTask;

    public MediaStreamSourceSampleRequestDeferral GetDeferral() => _deferral ??= new();
}

public sealed class MediaStreamSourceSampleRequestDeferral
{
    private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal Task Completed => _done.Task;

    public void Complete() => _done.TrySetResult();
}
