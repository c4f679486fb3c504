/*
 * Immutable VisualClip record for video. The constructor takes timing, media, transition and the
 * SourceIn/SourceOut range, and leaves the other settings to initializers or with expressions.
 */
using System;

namespace Cyravan.Core;

public sealed record VideoClip : VisualClip
{
    public VideoClip(
        TimeSpan Start,
        TimeSpan Duration,
        MediaRef Media,
        TransitionIn Transition,
        TimeSpan SourceIn,
        TimeSpan? SourceOut) : base(Start, Duration, Transition)
    {
        this.Media = Media;
        this.SourceIn = SourceIn;
        this.SourceOut = SourceOut;
        // The constructor sets Speed and Volume to 1.0; Muted, RotateQuarterTurns and the pixel
        // sizes stay false or zero unless an initializer sets them.
        this.Speed = 1.0;
        this.Volume = 1.0;
    }

    public MediaRef Media { get; init; }
    public TimeSpan SourceIn { get; init; }
    public TimeSpan? SourceOut { get; init; }
    public double Speed { get; init; }
    public double Volume { get; init; }
    public bool Muted { get; init; }
    public int RotateQuarterTurns { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }

    /// <summary>
    /// Yields only the six constructor values; the other settings must be read as properties.
    /// </summary>
    public void Deconstruct(
        out TimeSpan Start,
        out TimeSpan Duration,
        out MediaRef Media,
        out TransitionIn Transition,
        out TimeSpan SourceIn,
        out TimeSpan? SourceOut)
    {
        Start = this.Start;
        Duration = this.Duration;
        Media = this.Media;
        Transition = this.Transition;
        SourceIn = this.SourceIn;
        SourceOut = this.SourceOut;
    }
}
