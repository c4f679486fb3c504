namespace Cyravan.Core;

/// <summary>The normalized meaning of a transition between visuals.</summary>
public enum TransitionKind { Cut, Crossfade, Other }

/// <summary>Recognizes transition families by their native name and decides whether a transition is drawn.</summary>
public static class TransitionStyles
{
    /// <summary>The "ThroughBlack" family — matched case-insensitively anywhere in the name.</summary>
    public static bool IsThroughBlack(string? nativeType) =>
        (nativeType ?? "").Contains("ThroughBlack", StringComparison.OrdinalIgnoreCase);

    /// <summary>The "Blur" family — matched case-insensitively anywhere in the name.</summary>
    public static bool IsBlur(string? nativeType) =>
        (nativeType ?? "").Contains("Blur", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="transition"/> will actually be drawn — recognized kind, ThroughBlack, or Blur.</summary>
    public static bool IsRendered(TransitionIn transition) =>
        transition.Kind != TransitionKind.Other || IsThroughBlack(transition.NativeType) || IsBlur(transition.NativeType);
}
