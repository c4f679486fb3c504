/*
 * Draws the single output frame for a timeline time into one shared Win2D render target.
 * RenderAsync finds the visual clip active at that time and, while a non-cut transition is still
 * running, the clip before it. It fetches each clip's bitmap: stills come through a small
 * recently-used cache, and video frames come from a per-clip decoder seeked to the mapped source
 * time. It then draws either one layer or the transition, adds a fade-to-black veil, and draws the
 * text overlays active at that time. Blurred layers go through two lazily created scratch
 * surfaces, and a semaphore serialises renders because the target, scratch layers, cache and
 * decoder map are all shared until Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SharpGen.Runtime;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.Effects;
using Windows.UI;
using Windows.UI.Text;
using Cyravan.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;

namespace Cyravan.Render.Windows;

/// <summary>
/// Renders timeline frames with Win2D: stills and video frames fitted,
/// rotated and panned, title cards, captions, fades to black and
/// <see cref="TransitionKind"/> transitions.
/// </summary>
public sealed class FrameRenderer : IDisposable
{
    /// <summary>
    /// Upper bound on decoded still bitmaps held in _cache; adding a seventh disposes and drops the
    /// entry at index 0.
    /// </summary>
    private const int CachedImages = 6;

    private readonly Timeline _timeline;
    private readonly CanvasDevice _device;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Scratch surfaces at output size, created on the first blurred draw. A holds the outgoing or
    /// only layer and B the incoming one, so both can be blurred in the same transition frame
    /// without one overwriting the other.
    /// </summary>
    private CanvasRenderTarget? _layerA;
    private CanvasRenderTarget? _layerB;
    /// <summary>
    /// Kept in recency order: index 0 is the least recently used entry and the end the most recent.
    /// Keys are resolved paths, matched case-insensitively by LoadAsync.
    /// </summary>
    private readonly List<(string Key, CanvasBitmap Image)> _cache = [];
    /// <summary>One render at a time keeps the shared target and scratch
    /// layers consistent.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by clip identity, not value equality, so two equal clips keep separate decoders. A
    /// (null, null) entry marks a clip that failed to open or seek, so it is not retried until
    /// ReleaseFinishedVideos removes the entry.
    /// </summary>
    private readonly Dictionary<VideoClip, (VideoDecoder? Decoder, CanvasBitmap? Frame)> _videos = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Holds bare file names, compared case-insensitively, so a file reported again is stored only
    /// once.
    /// </summary>
    private readonly HashSet<string> _undecodable = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// At 96 DPI one device-independent unit is one pixel, so the layout code below can treat
    /// _width and _height as both pixel and drawing sizes.
    /// </summary>
    public FrameRenderer(Timeline timeline, CanvasDevice device, int width, int height)
    {
        _timeline = timeline;
        _device = device;
        _width = width;
        _height = height;
        Target = new CanvasRenderTarget(device, width, height, 96);
    }

    /// <summary>The output frame a render lands on.</summary>
    public CanvasRenderTarget Target { get; }

    /// <summary>The names of video clips this machine could not decode.</summary>
    public IReadOnlyCollection<string> UndecodableVideos => _undecodable;

    /// <summary>Draws the frame at <paramref name="time"/> into <see cref="Target"/>.</summary>
    public async Task RenderAsync(TimeSpan time)
    {
        // A second caller waits here instead of drawing over the first. Releasing in the finally
        // block keeps the gate usable after an exception.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var clips = _timeline.Visuals;
            // Example: clips starting at 0s, 4s and 9s with time 5s give index 1; a time before 0s
            // gives index 0, so the first clip shows.
            var index = ClipIndexAt(time);
            var current = index >= 0 ? clips[index] : null;
            VisualClip? previous = null;
            TransitionIn? transition = null;
            double progress = 1;
            // A transition is drawn only when the clip has a clip before it, a transition kind
            // other than Cut, a positive duration, and the time still falls within that duration
            // from the clip's start.
            if (current is { } incoming
                && index > 0
                && incoming.Transition is { Kind: not TransitionKind.Cut } style
                && style.Duration > TimeSpan.Zero
                && time - incoming.Start < style.Duration)
            {
                previous = clips[index - 1];
                transition = style;
                // The clip was chosen with Start at or before time, and the condition above keeps
                // the elapsed time below the duration, so the value lies in [0, 1). Example: start
                // 10s, duration 1s, time 10.25s gives 0.25.
                progress = Math.Clamp((time - incoming.Start) / style.Duration, 0, 1);
            }
            // Both bitmaps are fetched before ReleaseFinishedVideos runs. That call is handed both
            // clips, so the decoders whose frames are about to be drawn survive it.
            var previousBitmap = previous == null ? null : await BitmapForAsync(previous, time).ConfigureAwait(false);
            var currentBitmap = current == null ? null : await BitmapForAsync(current, time).ConfigureAwait(false);

            // Drop decoders the playhead has left behind or is far from, but not those drawn now.
            ReleaseFinishedVideos(time, previous, current);

            using var ds = Target.CreateDrawingSession();
            // An opaque black base shows through the letterbox areas and lies under any layer
            // drawn at partial opacity.
            ds.Clear(Colour(255, Rgb.Black));

            // current is non-null whenever previous is set, because previous is assigned only
            // inside the branch that matched current.
            if (previous != null && transition != null)
                DrawTransition(ds, transition, previous, previousBitmap, current!, currentBitmap, time, progress);
            else if (current != null)
                DrawLayer(ds, current, currentBitmap, time, 1, 0, useA: true);

            if (current != null)
            {
                // The veil goes over the finished picture or transition but under the overlays, so
                // overlay text is not darkened by it.
                var black = BlackAmount(current, time);
                if (black > 0)
                    ds.FillRectangle(0, 0, _width, _height, Colour((byte)(255 * black), Rgb.Black));
            }

            // Overlays draw in list order, so later ones sit on top. End is exclusive: an overlay
            // ending at 5s is gone at exactly 5s.
            foreach (var overlay in _timeline.Overlays)
                if (overlay.Start <= time && time < overlay.End)
                    DrawCaption(ds, overlay.Caption, OverlayOpacity(overlay, time));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Through-black kinds show one clip at a time and switch at progress 0.5. Every other kind
    /// draws the previous clip opaque with the current clip over it at opacity equal to progress,
    /// which gives a crossfade. Blur kinds add blur that is strongest mid-way.
    /// </summary>
    private void DrawTransition(
        CanvasDrawingSession ds,
        TransitionIn transition,
        VisualClip previous,
        CanvasBitmap? previousBitmap,
        VisualClip current,
        CanvasBitmap? currentBitmap,
        TimeSpan time,
        double progress)
    {
        var blurs = TransitionStyles.IsBlur(transition.NativeType);
        // Through-black: outgoing darkens to half, then the incoming builds
        // back up — the old frame is gone by the time the new one appears.
        if (TransitionStyles.IsThroughBlack(transition.NativeType))
        {
            if (progress < 0.5)
            {
                // Example: progress 0.2 gives 0.4, so the outgoing layer draws at opacity 0.6,
                // with blur 0.4 when blurring.
                var half = progress * 2;
                DrawLayer(
                    ds,
                    previous,
                    previousBitmap,
                    time,
                    (float)(1 - half),
                    blurs ? half : 0,
                    useA: true);
            }
            else
            {
                // Example: progress 0.75 gives 0.5, so the incoming layer draws at opacity 0.5
                // with blur 0.5, easing to sharp at progress 1.
                var half = (progress - 0.5) * 2;
                DrawLayer(
                    ds,
                    current,
                    currentBitmap,
                    time,
                    (float)half,
                    blurs ? 1 - half : 0,
                    useA: false);
            }

            return;
        }

        // sin(π·progress) is 0 at both ends and 1 at progress 0.5, so both layers are sharp at the
        // start and end of the transition. Example: progress 0.25 gives about 0.71.
        var blur = blurs ? Math.Sin(Math.PI * progress) : 0;
        DrawLayer(ds, previous, previousBitmap, time, 1, blur, useA: true);
        DrawLayer(ds, current, currentBitmap, time, (float)progress, blur, useA: false);
    }

    /// <summary>
    /// Unblurred layers draw straight onto ds. A blurred layer is first rendered at full opacity
    /// onto the scratch surface chosen by useA, then blurred and faded onto ds through effects.
    /// </summary>
    private void DrawLayer(
        CanvasDrawingSession ds,
        VisualClip clip,
        CanvasBitmap? bitmap,
        TimeSpan time,
        float opacity,
        double blur,
        bool useA)
    {
        // Layers that would be practically invisible are skipped entirely.
        if (opacity <= 0.001f) return;
        if (blur <= 0.01)
        {
            DrawClip(ds, clip, bitmap, time, opacity);
            return;
        }

        var surface = useA
            ? _layerA ??= new CanvasRenderTarget(_device, _width, _height, 96)
            : _layerB ??= new CanvasRenderTarget(_device, _width, _height, 96);
        using (var session = surface.CreateDrawingSession())
        {
            session.Clear(Colour(255, Rgb.Black));
            // Drawn at full opacity because the OpacityEffect below applies the fade; applying it
            // here as well would fade the layer twice.
            DrawClip(session, clip, bitmap, time, 1);
        }

        using var softened = new GaussianBlurEffect
        {
            Source = surface,
            BlurAmount = (float)(blur * _height * 0.02),
            BorderMode = EffectBorderMode.Hard,
            Optimization = EffectOptimization.Speed,
        };
        // The using declarations dispose both effects at method exit, after DrawImage has drawn
        // them.
        using var faded = new OpacityEffect { Source = softened, Opacity = opacity };
        ds.DrawImage(faded);
    }

    /// <summary>The last clip started by <paramref name="time"/>; before the
    /// first start, the first clip; -1 with no clips.</summary>
    private int ClipIndexAt(TimeSpan time)
    {
        var clips = _timeline.Visuals;
        // Returns the highest index whose Start is at or before time.
        for (var i = clips.Count - 1; i >= 0; i--)
        {
            if (clips[i].Start <= time)
                return i;
        }

        return clips.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Stills come through the cache and video frames are decoded synchronously. Any other clip
    /// kind gets no bitmap, and DrawClip draws it on its own.
    /// </summary>
    private async Task<CanvasBitmap?> BitmapForAsync(VisualClip clip, TimeSpan time) => clip switch
    {
        ImageClip image => await LoadAsync(image.Media).ConfigureAwait(false),
        VideoClip video => VideoFrame(video, time),
        _ => null,
    };

    private CanvasBitmap? VideoFrame(VideoClip clip, TimeSpan time)
    {
        // The first request for a clip opens its decoder and allocates one frame bitmap at the
        // decoder's size; every later frame reuses that bitmap.
        if (!_videos.TryGetValue(clip, out var state))
        {
            var path = clip.Media.ResolvedPath;
            var decoder = path != null && File.Exists(path) ? VideoDecoder.TryOpen(path) : null;
            // A path that is set but missing or unopenable is reported by file name. A clip with
            // no resolved path is not reported here.
            if (decoder == null && path != null)
                _undecodable.Add(Path.GetFileName(path));
            var frame = decoder == null
                ? null
                : CanvasBitmap.CreateFromBytes(_device, decoder.Pixels, decoder.Width, decoder.Height, DirectXPixelFormat.B8G8R8A8UIntNormalized, 96, CanvasAlphaMode.Ignore);
            state = (decoder, frame);
            _videos[clip] = state;
        }
        if (state.Decoder == null || state.Frame == null)
            return null;

        // Times before the clip's start map to its first source frame. Example: SourceIn 2s, Speed
        // 2 and 3s into the clip give source 8s; with SourceOut 6s the frame holds at 6s.
        var into = time < clip.Start ? TimeSpan.Zero : time - clip.Start;
        var source = clip.SourceIn + into * clip.Speed;
        if (clip.SourceOut is { } limit && source > limit)
            source = limit;
        try
        {
            // A seek that returns false yields null for this frame only, and the decoder is kept
            // for later times.
            if (!state.Decoder.Seek(source))
                return null;
        }
        catch (Exception ex) when (ex is SharpGenException or COMException)
        {
            // No decodable video stream: fall back to the drawn stand-in
            // rather than fail the preview.
            _undecodable.Add(Path.GetFileName(clip.Media.ResolvedPath ?? clip.Media.OriginalPath));
            state.Decoder.Dispose();
            state.Frame.Dispose();
            _videos[clip] = (null, null);
            return null;
        }
        // The frame's pixels are overwritten in place, so a bitmap returned earlier for this clip
        // shows the newest frame after this call.
        state.Frame.SetPixelBytes(state.Decoder.Pixels);
        return state.Frame;
    }

    /// <summary>Releases decoders of clips that ended over a second ago or
    /// start more than thirty seconds ahead, other than the clips drawn now.</summary>
    private void ReleaseFinishedVideos(TimeSpan time, VisualClip? previous, VisualClip? current)
    {
        // ToList snapshots the matching keys so entries can be removed while looping. Example: at
        // 60s a clip that ended at 58.5s and one that starts at 95s are released, but one that
        // ended at 59.5s is kept.
        foreach (var clip in _videos.Keys.Where(c => !ReferenceEquals(c, previous) && !ReferenceEquals(c, current)
                                                     && (c.End < time - TimeSpan.FromSeconds(1)
                                                         || c.Start > time + TimeSpan.FromSeconds(30))).ToList())
        {
            var (decoder, frame) = _videos[clip];
            decoder?.Dispose();
            frame?.Dispose();
            _videos.Remove(clip);
        }
    }

    private void DrawClip(
        CanvasDrawingSession ds,
        VisualClip clip,
        CanvasBitmap? bitmap,
        TimeSpan time,
        float opacity)
    {
        // A zero or negative duration gives progress 0, so the pan stays at PanFrom and no
        // division by zero occurs.
        var progress = clip.Duration > TimeSpan.Zero
            ? Math.Clamp((time - clip.Start) / clip.Duration, 0, 1)
            : 0;

        switch (clip)
        {
            case ImageClip image:
                if (bitmap != null)
                    DrawPicture(
                        ds,
                        bitmap,
                        image.PixelWidth,
                        image.PixelHeight,
                        image.CanvasWidth,
                        image.CanvasHeight,
                        image.PanFrom,
                        image.PanTo,
                        progress,
                        image.RotateQuarterTurns,
                        opacity);
                // Image captions fade only with the layer's opacity, not with timing of their own.
                if (image.Caption is { } imageCaption && !string.IsNullOrWhiteSpace(imageCaption.Text))
                    DrawCaption(ds, imageCaption, opacity);
                break;
            case TitleCard title:
                // The background alpha follows the layer opacity, so a card fades with transitions
                // and through-black like a picture.
                ds.FillRectangle(0, 0, _width, _height, Colour((byte)(255 * opacity), title.Background));
                if (title.Caption is { } cardCaption)
                {
                    // A card caption's fade is timed from the card's own start and duration.
                    var fade = cardCaption.Fades ? FadeAt(time - title.Start, title.Duration) : 1f;
                    DrawCaption(ds, cardCaption, opacity * fade);
                }
                break;
            case VideoClip video:
                if (bitmap != null)
                {
                    // Zero sizes and full pan rectangles make DrawPicture use the bitmap's own
                    // size and a canvas at frame aspect, so a video is fitted, centered and
                    // static.
                    DrawPicture(
                        ds,
                        bitmap,
                        0,
                        0,
                        0,
                        0,
                        RelativeRect.Full,
                        RelativeRect.Full,
                        0,
                        video.RotateQuarterTurns,
                        opacity);
                    break;
                }
                // No decoded frame: fall back to a labeled stand-in so the
                // frame is not silently empty.
                ds.FillRectangle(0, 0, _width, _height, Colour((byte)(255 * opacity), new Rgb(24, 26, 30)));
                DrawCaption(
                    ds,
                    new Caption(
                        "Video: " + Path.GetFileName(video.Media.ResolvedPath ?? video.Media.OriginalPath),
                        new TextStyle("Segoe UI", 0.04, false, false, false, new Rgb(170, 176, 184)),
                        HorizontalAlign.Center,
                        VerticalAlign.Bottom),
                    opacity);
                break;
        }
    }

    /// <summary>
    /// Fits the bitmap inside its canvas and maps the clip's pan rectangle,
    /// interpolated over time, onto the frame.
    /// <para>
    /// The fit uses the size after rotation; quarter turns are applied
    /// around the center of the displayed rectangle.</para>
    /// </summary>
    private void DrawPicture(
        CanvasDrawingSession ds,
        CanvasBitmap bitmap,
        int pixelWidth,
        int pixelHeight,
        double canvasWidth,
        double canvasHeight,
        RelativeRect panFrom,
        RelativeRect panTo,
        double progress,
        int quarterTurns,
        float opacity)
    {
        // Normalises any integer, including negatives, into 0 to 3; for example, -1 becomes 3.
        quarterTurns = ((quarterTurns % 4) + 4) % 4;
        var decodedWidth = pixelWidth > 0 ? pixelWidth : (double)bitmap.SizeInPixels.Width;
        var decodedHeight = pixelHeight > 0 ? pixelHeight : (double)bitmap.SizeInPixels.Height;
        // Odd quarter turns swap width and height, so the fit works on the rotated footprint.
        if (quarterTurns % 2 == 1)
            (decodedWidth, decodedHeight) = (decodedHeight, decodedWidth);
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            // Without a canvas size, this builds the smallest frame-aspect canvas that holds the
            // picture. Example: 1000×1000 in a 1920×1080 frame gives a canvas of 1777.8×1000.
            var frameAspect = (double)_width / _height;
            canvasWidth = Math.Max(decodedWidth, decodedHeight * frameAspect);
            canvasHeight = canvasWidth / frameAspect;
        }
        // A single uniform scale fits the picture inside the canvas without distortion, and the
        // remaining space is split evenly on both sides.
        var fit = Math.Min(canvasWidth / decodedWidth, canvasHeight / decodedHeight);
        var displayWidth = decodedWidth * fit;
        var displayHeight = decodedHeight * fit;
        var left = (canvasWidth - displayWidth) / 2;
        var top = (canvasHeight - displayHeight) / 2;
        var pan = Lerp(panFrom, panTo, progress);
        var hostLeft = pan.Left * canvasWidth;
        var hostTop = pan.Top * canvasHeight;
        // The pan rectangle is a fraction of the canvas, and it is stretched to fill the whole
        // frame, so a smaller rectangle zooms in. The 1-unit minimum stops the scale from dividing
        // by zero.
        var hostWidth = Math.Max(pan.Width * canvasWidth, 1);
        var hostHeight = Math.Max(pan.Height * canvasHeight, 1);
        var scaleX = _width / hostWidth;
        var scaleY = _height / hostHeight;

        // Example: canvas 1777.8×1000, full pan, 1920×1080 frame gives scale 1.08, and a 1000-wide
        // picture at canvas left 388.9 lands at x 420 with width 1080.
        var displayed = new Rect((left - hostLeft) * scaleX, (top - hostTop) * scaleY, displayWidth * scaleX, displayHeight * scaleY);
        // The source is always the whole bitmap in its real pixels; pixelWidth and pixelHeight
        // affect only the layout.
        var sourceRect = new Rect(0, 0, bitmap.SizeInPixels.Width, bitmap.SizeInPixels.Height);

        if (quarterTurns == 0)
        {
            ds.DrawImage(bitmap, displayed, sourceRect, opacity, CanvasImageInterpolation.HighQualityCubic);
            return;
        }

        var centerX = (float)(displayed.X + displayed.Width / 2);
        var centerY = (float)(displayed.Y + displayed.Height / 2);
        // For odd turns the destination swaps its sides about the same centre, so once rotated by
        // 90° it covers the displayed rectangle.
        var destination = quarterTurns % 2 == 1
            ? new Rect(centerX - displayed.Height / 2, centerY - displayed.Width / 2, displayed.Height, displayed.Width)
            : displayed;
        var previous = ds.Transform;
        // The rotation about the centre is composed before the existing transform, so it acts in
        // the session's current space. Restoring the transform afterwards leaves later draws
        // unaffected.
        ds.Transform = Matrix3x2.CreateRotation((float)(quarterTurns * Math.PI / 2), new Vector2(centerX, centerY)) * previous;
        ds.DrawImage(bitmap, destination, sourceRect, opacity, CanvasImageInterpolation.HighQualityCubic);
        ds.Transform = previous;
    }

    private static readonly TimeSpan TextFade = TimeSpan.FromSeconds(0.5);

    /// <summary>Draws the caption wrapped within the frame margins and
    /// aligned as set. With an anchor its laid-out box starts at the anchor,
    /// kept inside the frame. A drop shadow, an optional outline and the
    /// fill all fade with <paramref name="opacity"/>.</summary>
    private void DrawCaption(CanvasDrawingSession ds, Caption caption, float opacity)
    {
        if (opacity <= 0.001f || string.IsNullOrWhiteSpace(caption.Text)) return;
        var style = caption.Style;
        // Size is a fraction of frame height, clamped between 8 and a third of the height.
        // Example: 0.04 on a 1080-pixel-high frame gives 43.2.
        var fontSize = (float)Math.Clamp(style.RelativeHeight * _height, 8, _height / 3.0);
        using var format = new CanvasTextFormat
        {
            FontFamily = string.IsNullOrWhiteSpace(style.FontFamily) ? "Segoe UI" : style.FontFamily,
            FontSize = fontSize,
            FontWeight = new FontWeight { Weight = (ushort)(style.Bold ? 700 : 400) },
            FontStyle = style.Italic ? global::Windows.UI.Text.FontStyle.Italic : global::Windows.UI.Text.FontStyle.Normal,
            WordWrapping = CanvasWordWrapping.Wrap,
            HorizontalAlignment = caption.Horizontal switch
            {
                HorizontalAlign.Left => CanvasHorizontalAlignment.Left,
                HorizontalAlign.Right => CanvasHorizontalAlignment.Right,
                _ => CanvasHorizontalAlignment.Center,
            },
            VerticalAlignment = caption.Anchor != null
                ? CanvasVerticalAlignment.Top
                : caption.Vertical switch
                {
                    VerticalAlign.Top => CanvasVerticalAlignment.Top,
                    VerticalAlign.Bottom => CanvasVerticalAlignment.Bottom,
                    _ => CanvasVerticalAlignment.Center,
                },
        };
        // Side margins are 5% of the width and top and bottom margins 5% of the height; the layout
        // box is the frame inside them.
        var margin = _width * 0.05f;
        var topMargin = _height * 0.05f;
        var maxWidth = _width - 2 * margin;
        var maxHeight = _height - 2 * topMargin;
        using var layout = new CanvasTextLayout(ds, caption.Text, format, maxWidth, maxHeight);
        // Underline covers the full text range.
        if (style.Underline)
            layout.SetUnderline(0, caption.Text.Length, true);
        var y = topMargin;
        // Anchored: place the laid-out box at the anchor, clamped inside the margins.
        var x = margin;
        if (caption.Anchor is { } anchor)
        {
            var anchorX = (float)(anchor.X * _width);
            // The layout box is maxWidth wide, so Left starts it at the anchor, Right ends it
            // there, and any other value centres it on the anchor.
            x = caption.Horizontal switch
            {
                HorizontalAlign.Left => anchorX,
                HorizontalAlign.Right => anchorX - maxWidth,
                _ => anchorX - maxWidth / 2,
            };
            y = (float)(anchor.Y * _height);
            var layoutBounds = layout.LayoutBounds;
            // The clamp uses LayoutBounds, the real extent of the text inside the box, so the
            // visible text, not the empty box, stays within the side margins. The Max keeps the
            // upper bound at least at the margin.
            x = Math.Clamp(x, margin - (float)layoutBounds.X, Math.Max(margin, _width - margin - (float)(layoutBounds.X + layoutBounds.Width)));
            // Vertically, an anchored box may come within half a margin of the top and bottom
            // edges.
            y = Math.Clamp(y, topMargin * 0.5f, Math.Max(topMargin * 0.5f, _height - topMargin * 0.5f - (float)layoutBounds.Height));
        }
        // The shadow offset grows with the font size and is at least 1.5 pixels; a 43.2-pixel font
        // gives 2.4. The shadow alpha starts at 150 before opacity scales it.
        var offset = Math.Max(fontSize / 18f, 1.5f);
        ds.DrawTextLayout(layout, x + offset, y + offset, Colour((byte)(150 * opacity), Rgb.Black));
        // The outline is drawn only when the style sets one.
        if (style.Outline is { } outline)
        {
            var halo = Math.Max(fontSize / 24f, 1f);
            var color = Colour((byte)(255 * opacity), outline);
            // Eight copies at 45° steps on a circle of radius halo form the outline, and the fill
            // drawn afterwards covers their centres.
            for (var i = 0; i < 360; i += 45)
            {
                var angle = i * Math.PI / 180;
                ds.DrawTextLayout(
                    layout,
                    x + (float)(Math.Cos(angle) * halo),
                    y + (float)(Math.Sin(angle) * halo),
                    color);
            }
        }
        ds.DrawTextLayout(layout, x, y, Colour((byte)(255 * opacity), style.Color));
    }

    private static float FadeAt(TimeSpan into, TimeSpan duration)
    {
        // Never a fully-opaque span: clips shorter than two fades get shorter fades.
        var fade = TimeSpan.FromTicks(Math.Min(TextFade.Ticks, duration.Ticks / 3));
        // A zero or negative duration means no fade at all.
        if (fade <= TimeSpan.Zero) return 1;
        // Example: duration 3s gives a 0.5s fade; 0.25s in, fadeIn is 0.5 and fadeOut 5.5, so
        // opacity is 0.5.
        var fadeIn = into / fade;
        var fadeOut = (duration - into) / fade;
        return (float)Math.Clamp(Math.Min(fadeIn, fadeOut), 0, 1);
    }

    private static float OverlayOpacity(TextOverlay overlay, TimeSpan time)
    {
        // Overlay fades are timed from the overlay's own start and duration.
        if (!overlay.Caption.Fades) return 1;
        return FadeAt(time - overlay.Start, overlay.Duration);
    }

    private static readonly TimeSpan BlackFade = TimeSpan.FromSeconds(1);

    /// <summary>0..1 share of black over a clip from its fade-to-black flags;
    /// a clip flagged both ways darkens with whichever edge is nearer.</summary>
    private static double BlackAmount(VisualClip clip, TimeSpan time)
    {
        // Example: a 4s clip with FadeOutToBlack, 0.5s before its end, gets a 1s fade and black 1
        // − 0.5 = 0.5. A clip of 0.9s gets a 0.3s fade.
        var fade = TimeSpan.FromTicks(Math.Min(BlackFade.Ticks, clip.Duration.Ticks / 3));
        if (fade <= TimeSpan.Zero) return 0;
        var black = 0.0;
        if (clip.FadeInFromBlack)
            black = Math.Max(black, 1 - (time - clip.Start) / fade);
        if (clip.FadeOutToBlack)
            black = Math.Max(black, 1 - (clip.End - time) / fade);
        return Math.Clamp(black, 0.0, 1.0);
    }

    /// <summary>Loads and caches source bitmaps.</summary>
    private async Task<CanvasBitmap?> LoadAsync(MediaRef media)
    {
        // Missing paths and files return null before the cache is checked, so a file that has
        // vanished is not served from the cache.
        var path = media.ResolvedPath;
        if (path == null || !File.Exists(path)) return null;
        var cached = _cache.FindIndex(entry =>
            string.Equals(entry.Key, path, StringComparison.OrdinalIgnoreCase));
        if (cached >= 0)
        {
            // A hit moves to the end, so eviction never drops a bitmap this frame has just fetched.
            var hit = _cache[cached];
            _cache.RemoveAt(cached);
            _cache.Add(hit);
            return hit.Image;
        }
        CanvasBitmap image;
        try
        {
            // The continuation may run on a pool thread, and the gate held by RenderAsync keeps
            // cache changes from overlapping.
            image = await CanvasBitmap.LoadAsync(_device, path).AsTask().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or COMException)
        {
            // Failed loads are not cached, so each later frame tries to load the file again.
            return null;
        }
        _cache.Add((path, image));
        // Eviction removes the least recently used entry, and at most six bitmaps are kept.
        if (_cache.Count > CachedImages)
        {
            // The evicted bitmap is disposed before removal, and index 0 holds the least recently
            // used entry.
            _cache[0].Image.Dispose();
            _cache.RemoveAt(0);
        }
        return image;
    }

    private static Color Colour(byte alpha, Rgb rgb) => ColorHelper.FromArgb(alpha, rgb.R, rgb.G, rgb.B);

    /// <summary>
    /// Interpolates each field linearly: t 0 gives from, t 1 gives to, and 0.5 the midpoint.
    /// </summary>
    private static RelativeRect Lerp(RelativeRect from, RelativeRect to, double t) => new(
        from.Left + (to.Left - from.Left) * t,
        from.Top + (to.Top - from.Top) * t,
        from.Width + (to.Width - from.Width) * t,
        from.Height + (to.Height - from.Height) * t);

    /// <summary>
    /// Disposes cached bitmaps, decoders, frame bitmaps, scratch layers, the target and the gate;
    /// Target cannot be used after this.
    /// </summary>
    public void Dispose()
    {
        foreach (var entry in _cache) entry.Image.Dispose();
        _cache.Clear();
        foreach (var (decoder, frame) in _videos.Values)
        {
            decoder?.Dispose();
            frame?.Dispose();
        }
        _videos.Clear();
        _layerA?.Dispose();
        _layerB?.Dispose();
        Target.Dispose();
        _gate.Dispose();
    }
}
