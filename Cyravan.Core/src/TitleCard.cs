/*
 * Immutable VisualClip carrying a background colour and a caption. The constructor hands timing
 * and Transition to the base, and Deconstruct returns the five values in constructor order.
 */
using System;

namespace Cyravan.Core;

public sealed record TitleCard : VisualClip
{
    public TitleCard(TimeSpan Start, TimeSpan Duration, TransitionIn Transition, Rgb Background, Caption Caption)
        : base(Start, Duration, Transition)
    {
        this.Background = Background;
        this.Caption = Caption;
    }

    public Rgb Background { get; init; }
    public Caption Caption { get; init; }

    public void Deconstruct(out TimeSpan Start, out TimeSpan Duration, out TransitionIn Transition, out Rgb Background, out Caption Caption)
    {
        Start = this.Start;
        Duration = this.Duration;
        Transition = this.Transition;
        Background = this.Background;
        Caption = this.Caption;
    }
}
