// Stand-in for WinRT's Windows.Media.Transcoding: the media transcoder, which hands the encoding and
// decoding to Debian's ffmpeg and ffprobe, run as processes.
using System.Runtime.InteropServices;
using Cyravan.Stubs;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Media.Transcoding;

public enum TranscodeFailureReason { None, Unknown, CodecNotFound }

public sealed class PrepareTranscodeResult
{
    private readonly Func<CancellationToken, Task>? _transcode;

    internal PrepareTranscodeResult(Func<CancellationToken, Task>? transcode, TranscodeFailureReason failureReason)
    {
        _transcode = transcode;
        FailureReason = failureReason;
    }

    public bool CanTranscode => _transcode != null;
    public TranscodeFailureReason FailureReason { get; }

    /// <summary>Runs the transcode; cancelling it through AsTask's token stops ffmpeg and throws
    /// OperationCanceledException.</summary>
    public IAsyncAction TranscodeAsync() => new AsyncWork<bool>(async token =>
    {
        await _transcode!(token).ConfigureAwait(false);
        return true;
    });
}

public sealed class MediaTranscoder
{
    /// <summary>ffmpeg encodes in software whatever this says.</summary>
    public bool HardwareAccelerationEnabled { get; set; }

    /// <summary>Encodes the source's BGRA frames and PCM sound into the profile's file, written into
    /// <paramref name="destination"/> once it is complete.</summary>
    public IAsyncOperation<PrepareTranscodeResult> PrepareMediaStreamSourceTranscodeAsync(MediaStreamSource source,
        IRandomAccessStream destination, MediaEncodingProfile profile) => new AsyncWork<PrepareTranscodeResult>(async token =>
    {
        using var encoder = MediaTool.Start("ffmpeg", "-version");
        if (encoder is null) return new PrepareTranscodeResult(null, TranscodeFailureReason.CodecNotFound);
        await encoder.RunAsync(token).ConfigureAwait(false);
        return new PrepareTranscodeResult(run => EncodeAsync(source, destination, profile, run), TranscodeFailureReason.None);
    });

    /// <summary>Decodes the source's first audio stream into the profile's file. A source without
    /// one can't be transcoded.</summary>
    public IAsyncOperation<PrepareTranscodeResult> PrepareFileTranscodeAsync(StorageFile source, StorageFile destination,
        MediaEncodingProfile profile) => new AsyncWork<PrepareTranscodeResult>(async token =>
    {
        using var probe = MediaTool.Start("ffprobe", "-v", "error", "-select_streams", "a", "-show_entries", "stream=index",
            "-of", "csv=p=0", source.Path);
        if (probe is null) return new PrepareTranscodeResult(null, TranscodeFailureReason.CodecNotFound);
        if (string.IsNullOrWhiteSpace(await probe.RunAsync(token).ConfigureAwait(false)))
            return new PrepareTranscodeResult(null, TranscodeFailureReason.Unknown);
        return new PrepareTranscodeResult(run => RunAsync(
            ["-nostdin", "-i", source.Path, "-map", "0:a:0", .. OutputOptions(profile), destination.Path], run),
            TranscodeFailureReason.None);
    });

    private static async Task EncodeAsync(MediaStreamSource source, IRandomAccessStream destination,
        MediaEncodingProfile profile, CancellationToken cancellationToken)
    {
        var videoStream = source.Streams.OfType<VideoStreamDescriptor>().First();
        var audioStream = source.Streams.OfType<AudioStreamDescriptor>().First();
        var (video, audio) = (videoStream.EncodingProperties, audioStream.EncodingProperties);
        var sound = Path.GetTempFileName();
        var movie = sound + "." + profile.Container;
        try
        {
            // The sound is pulled first, into a file, since the frames go through ffmpeg's input.
            await using (var file = File.Create(sound))
                while (await source.RequestSampleAsync(audioStream).ConfigureAwait(false) is { } sample)
                    await file.WriteAsync(sample.Buffer.Bytes, cancellationToken).ConfigureAwait(false);

            using var encoder = Start([
                "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{video.Width}x{video.Height}", "-r", $"{video.FrameRate}", "-i", "-",
                "-f", $"s{audio.BitsPerSample}le", "-ar", $"{audio.SampleRate}", "-ac", $"{audio.ChannelCount}", "-i", sound,
                .. OutputOptions(profile), movie]);
            while (!cancellationToken.IsCancellationRequested
                   && await source.RequestSampleAsync(videoStream).ConfigureAwait(false) is { } frame)
                await encoder.Input.WriteAsync(frame.Buffer.Bytes, cancellationToken).ConfigureAwait(false);
            await encoder.RunAsync(cancellationToken).ConfigureAwait(false);

            await using var finished = File.OpenRead(movie);
            await finished.CopyToAsync(destination.AsStream(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            File.Delete(sound);
            File.Delete(movie);
        }
    }

    private static async Task RunAsync(string[] arguments, CancellationToken cancellationToken)
    {
        using var tool = Start(arguments);
        await tool.RunAsync(cancellationToken).ConfigureAwait(false);
    }

    private static MediaTool Start(string[] arguments) =>
        MediaTool.Start("ffmpeg", ["-v", "error", "-y", .. arguments])
        ?? throw new COMException("ffmpeg could not be started.");

    /// <summary>ffmpeg's options for the profile: H.264 video at its size, frame rate and bit rate,
    /// and its audio as AAC or PCM, in its container.</summary>
    private static string[] OutputOptions(MediaEncodingProfile profile)
    {
        var options = new List<string>();
        if (profile.Video is { } video)
            options.AddRange(["-c:v", "libx264", "-pix_fmt", "yuv420p", "-b:v", $"{video.Bitrate}", "-r", $"{video.FrameRate}",
                "-vf", $"scale={video.Width}:{video.Height},setsar={video.PixelAspectRatio}"]);
        var audio = profile.Audio;
        options.AddRange(audio.Subtype == "AAC" ? ["-c:a", "aac", "-b:a", $"{audio.Bitrate}"] : ["-c:a", $"pcm_s{audio.BitsPerSample}le"]);
        options.AddRange(["-ar", $"{audio.SampleRate}", "-ac", $"{audio.ChannelCount}", "-f", profile.Container]);
        return [.. options];
    }
}
