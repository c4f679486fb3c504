// Stand-in for WinRT's Windows.Media.MediaProperties: the encoding profiles and properties that the
// exporter and the audio mixer set, and that the transcoder's stand-in hands to ffmpeg.
namespace Windows.Media.MediaProperties;

public enum AudioEncodingQuality { High }

public enum VideoEncodingQuality { HD1080p }

public static class MediaEncodingSubtypes
{
    public static string Bgra8 => "BGRA8";
}

/// <summary>A ratio such as a frame rate, set through its parts.</summary>
public sealed class MediaRatio
{
    public uint Numerator { get; set; }
    public uint Denominator { get; set; } = 1;

    public override string ToString() => $"{Numerator}/{Denominator}";
}

/// <summary>A video's size, rate and bit rate; uncompressed frames are always BGRA8.</summary>
public sealed class VideoEncodingProperties
{
    public uint Width { get; set; }
    public uint Height { get; set; }
    public uint Bitrate { get; set; }
    public MediaRatio FrameRate { get; } = new() { Numerator = 30 };
    public MediaRatio PixelAspectRatio { get; } = new() { Numerator = 1 };

    /// <summary>Further attributes by key, such as the default stride.</summary>
    public IDictionary<Guid, object> Properties { get; } = new Dictionary<Guid, object>();

    public static VideoEncodingProperties CreateUncompressed(string subtype, uint width, uint height) =>
        new() { Width = width, Height = height };
}

public sealed class AudioEncodingProperties
{
    internal string Subtype { get; private init; } = "";
    public uint SampleRate { get; set; }
    public uint ChannelCount { get; set; }
    public uint BitsPerSample { get; set; }
    public uint Bitrate { get; set; }

    public static AudioEncodingProperties CreatePcm(uint sampleRate, uint channelCount, uint bitsPerSample) => new()
    {
        Subtype = "PCM",
        SampleRate = sampleRate,
        ChannelCount = channelCount,
        BitsPerSample = bitsPerSample,
        Bitrate = sampleRate * channelCount * bitsPerSample,
    };

    public static AudioEncodingProperties CreateAac(uint sampleRate, uint channelCount, uint bitrate) => new()
    {
        Subtype = "AAC",
        SampleRate = sampleRate,
        ChannelCount = channelCount,
        BitsPerSample = 16,
        Bitrate = bitrate,
    };
}

/// <summary>What a transcode makes: its container, and the video and audio inside it. An audio-only
/// profile has no video.</summary>
public sealed class MediaEncodingProfile
{
    /// <summary>ffmpeg's name of the container.</summary>
    internal string Container { get; private init; } = "";
    public VideoEncodingProperties Video { get; set; } = null!;
    public AudioEncodingProperties Audio { get; set; } = null!;

    public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality) => new()
    {
        Container = "mp4",
        Video = new VideoEncodingProperties { Width = 1920, Height = 1080, Bitrate = 15_000_000 },
        Audio = AudioEncodingProperties.CreateAac(48_000, 2, 192_000),
    };

    public static MediaEncodingProfile CreateWav(AudioEncodingQuality quality) => new()
    {
        Container = "wav",
        Audio = AudioEncodingProperties.CreatePcm(48_000, 2, 16),
    };
}
