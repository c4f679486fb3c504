namespace Cyravan.Core;

/// <summary>A rectangle given as fractions of the canvas, so (0, 0, 1, 1) is all of it.</summary>
public readonly record struct RelativeRect(double Left, double Top, double Width, double Height)
{
    public static readonly RelativeRect Full = new(0, 0, 1, 1);
}

/// <summary>A point given as fractions of the frame, so (0.5, 0.5) is its centre.</summary>
public readonly record struct RelativePoint(double X, double Y);
