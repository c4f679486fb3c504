/*
 * Holds an image clip's timing, media, pixel and canvas sizes, two pan rectangles, optional
 * caption, optional effect and rotation as an immutable record built on VisualClip. The
 * constructor passes Start, Duration and Transition to the base and stores the rest. Deconstruct
 * returns all thirteen values in the constructor's parameter order, so positional patterns line up
 * with constructor calls.
 */
using System;

namespace Cyravan.Core;

public sealed record ImageClip : VisualClip
{
    /// <summary>
    /// Start, Duration and Transition go to VisualClip; the other ten arguments are stored
    /// unchanged, so a null Caption or NativeEffect stays null.
    /// </summary>
    public ImageClip(
        TimeSpan Start,
        TimeSpan Duration,
        MediaRef Media,
        TransitionIn Transition,
        int PixelWidth,
        int PixelHeight,
        int CanvasWidth,
        int CanvasHeight,
        RelativeRect PanFrom,
        RelativeRect PanTo,
        Caption? Caption,
        int? NativeEffect,
        int RotateQuarterTurns) : base(Start, Duration, Transition)
    {
        this.Media = Media;
        this.PixelWidth = PixelWidth;
        this.PixelHeight = PixelHeight;
        this.CanvasWidth = CanvasWidth;
        this.CanvasHeight = CanvasHeight;
        this.PanFrom = PanFrom;
        this.PanTo = PanTo;
        this.Caption = Caption;
        this.NativeEffect = NativeEffect;
        this.RotateQuarterTurns = RotateQuarterTurns;
    }

    public MediaRef Media { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    public int CanvasWidth { get; init; }
    public int CanvasHeight { get; init; }
    public RelativeRect PanFrom { get; init; }
    public RelativeRect PanTo { get; init; }
    public Caption? Caption { get; init; }
    public int? NativeEffect { get; init; }
    public int RotateQuarterTurns { get; init; }

    /// <summary>
    /// The output order matches the constructor, with Media between Duration and Transition rather
    /// than after the base values. Reordering either one would silently swap bindings of the same
    /// type, such as the four int sizes.
    /// </summary>
    public void Deconstruct(
        out TimeSpan Start,
        out TimeSpan Duration,
        out MediaRef Media,
        out TransitionIn Transition,
        out int PixelWidth,
        out int PixelHeight,
        out int CanvasWidth,
        out int CanvasHeight,
        out RelativeRect PanFrom,
        out RelativeRect PanTo,
        out Caption? Caption,
        out int? NativeEffect,
        out int RotateQuarterTurns)
    {
        Start = this.Start;
        Duration = this.Duration;
        Media = this.Media;
        Transition = this.Transition;
        PixelWidth = this.PixelWidth;
        PixelHeight = this.PixelHeight;
        CanvasWidth = this.CanvasWidth;
        CanvasHeight = this.CanvasHeight;
        PanFrom = this.PanFrom;
        PanTo = this.PanTo;
        Caption = this.Caption;
        NativeEffect = this.NativeEffect;
        RotateQuarterTurns = this.RotateQuarterTurns;
    }
}
