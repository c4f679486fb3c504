namespace Cyravan.Core;

/// <summary>
/// Format-agnostic model of a web-video project: tracks of media laid out over time.
/// Every format adapter reads its native file into this one shape; the renderer only
/// ever sees a <see cref="Timeline"/>.
/// </summary>
public sealed record Timeline(
    string Title,
    double AspectRatio,
    IReadOnlyList<VisualClip> Visuals,
    IReadOnlyList<AudioClip> Audio)
{
    /// <summary>Text overlays on the video track. Empty unless set.</summary>
    public IReadOnlyList<TextOverlay> Overlays { get; init; } = Array.Empty<TextOverlay>();

    /// <summary>Total length: the later of the last visual clip end and the last overlay end.</summary>
    public TimeSpan Duration
    {
        get
        {
            // Max throws on an empty sequence, so an empty list falls back to zero; a timeline
            // with no visuals and no overlays has zero duration.
            var visualEnd = Visuals.Count == 0 ? TimeSpan.Zero : Visuals.Max(v => v.End);
            var overlayEnd = Overlays.Count == 0 ? TimeSpan.Zero : Overlays.Max(o => o.End);
            // Audio is ignored here, so audio running past the last visual or overlay does not
            // lengthen the timeline. Visuals ending at 0:10 and an overlay ending at 0:12 give
            // 0:12.
            return visualEnd > overlayEnd ? visualEnd : overlayEnd;
        }
    }

    /// <summary>Every media file any clip (visual, clip-audio, or audio) refers to.</summary>
    public IEnumerable<MediaRef> AllMedia =>
        Visuals.Select<VisualClip, MediaRef?>(v => v switch { ImageClip i => i.Media, VideoClip c => c.Media, _ => null })
            .Concat(Audio.Select(a => a.Media))
            .OfType<MediaRef>();
}
