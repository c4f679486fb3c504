namespace Cyravan.Core;

/// <summary>What an audio clip is for, independent of which format's track kind produced it.</summary>
public enum AudioRole { Narration, Music, ClipAudio }

/// <summary>
/// A single audio clip with an explicit placement on the timeline.
/// </summary>
public sealed record AudioClip(
    TimeSpan Start,
    MediaRef Media,
    AudioRole Role,
    TimeSpan? Duration = null,
    double Volume = 1.0)
{
    /// <summary>Where playback starts within the source file.</summary>
    public TimeSpan SourceIn { get; init; } = TimeSpan.Zero;

    /// <summary>Playback-rate multiplier: timeline span = source span ÷ Speed.</summary>
    public double Speed { get; init; } = 1.0;
}
