/*
 * Immutable timing records for visual clips, with an optional incoming transition and black fades.
 */
using System;

namespace Cyravan.Core;

public sealed record TransitionIn(
    TransitionKind Kind,
    TimeSpan Duration,
    string? NativeType = null);

public abstract record VisualClip(TimeSpan Start, TimeSpan Duration, TransitionIn? Transition)
{
    /// <summary>
    /// Computed on each read, so a copy made with a new Start also moves End.
    /// </summary>
    public TimeSpan End => Start + Duration;

    public bool FadeInFromBlack { get; init; }
    public bool FadeOutToBlack { get; init; }
}
