/*
 * Renders single frames of small timelines and checks colours at chosen pixels, covering
 * title-card captions with their alignment and fade, crossfade and through-black blends, fading
 * from black under an overlay, quarter turns, the end of a pan, unusable pictures, and a renderer
 * run through many pictures. Most tests go through FrameAsync at Small's 160×90; the last drives a
 * FrameRenderer at 16×9 directly and reads its target's bytes.
 */
using Cyravan.Core;
using Cyravan.Render.Windows;
using Microsoft.Graphics.Canvas;
using static Cyravan.Tests.Media;

namespace Cyravan.Tests;

public class FrameTests
{
    [Fact]
    public async Task SaveFrameAsync_draws_a_title_cards_background_and_its_caption_where_aligned()
    {
        var card = new TitleCard(TimeSpan.Zero, TimeSpan.FromSeconds(3), Cut, Blue,
            Blocks(Green, HorizontalAlign.Left, VerticalAlign.Top));

        using var frame = await FrameAsync(new Timeline("t", 16 / 9.0, [card], []), 1);

        // The lower right is background; the top-left caption covers 20,20 but not 120,20 in the
        // same row.
        AssertColour(Blue, frame.GetPixel(150, 80));
        AssertColour(Green, frame.GetPixel(20, 20));
        AssertColour(Blue, frame.GetPixel(120, 20));
    }

    [Fact]
    public async Task A_caption_that_fades_is_invisible_at_the_cards_first_instant()
    {
        var card = new TitleCard(TimeSpan.Zero, TimeSpan.FromSeconds(3), Cut, Blue, Blocks(Green) with { Fades = true });

        using var frame = await FrameAsync(new Timeline("t", 16 / 9.0, [card], []), 0);

        // At 0 s the fading caption shows nothing, leaving the card's blue at the centre.
        AssertColour(Blue, frame.GetPixel(80, 45));
    }

    [Fact]
    public async Task A_crossfade_at_its_midpoint_blends_both_clips()
    {
        var crossfade = new TransitionIn(TransitionKind.Crossfade, TimeSpan.FromSeconds(1));
        // Red runs 0–2 s and blue 2–4 s with a 1 s crossfade in; the test expects half of each at
        // 2.5 s, so red still shows though its card ended at 2 s.
        var timeline = new Timeline("t", 16 / 9.0, [Card(0, 2, Red), Card(2, 2, Blue, crossfade)], []);

        using var frame = await FrameAsync(timeline, 2.5);

        AssertColour(new Rgb(128, 0, 128), frame.GetPixel(80, 45), 3);
    }

    [Fact]
    public async Task Through_black_darkens_the_outgoing_clip_then_raises_the_incoming_one()
    {
        var throughBlack = new TransitionIn(TransitionKind.Other, TimeSpan.FromSeconds(1), "FadeThroughBlack");
        var timeline = new Timeline("t", 16 / 9.0, [Card(0, 2, Red), Card(2, 2, Blue, throughBlack)], []);

        using var first = await FrameAsync(timeline, 2.25);
        using var second = await FrameAsync(timeline, 2.75);

        // A quarter of the way in, red is at half; three quarters in, blue is at half.
        AssertColour(new Rgb(128, 0, 0), first.GetPixel(80, 45), 3);
        AssertColour(new Rgb(0, 0, 128), second.GetPixel(80, 45), 3);
    }

    [Fact]
    public async Task Fade_from_black_darkens_the_clip_while_overlays_stay_bright()
    {
        var timeline = new Timeline("t", 16 / 9.0, [Card(0, 3, White) with { FadeInFromBlack = true }], [])
        {
            Overlays = [new TextOverlay(TimeSpan.Zero, TimeSpan.FromSeconds(3), Blocks(Green))],
        };

        using var frame = await FrameAsync(timeline, 0.5);

        // At 0.5 s the white clip is at half brightness, while the overlay at the centre stays
        // full green.
        AssertColour(new Rgb(128, 128, 128), frame.GetPixel(5, 5), 3);
        AssertColour(Green, frame.GetPixel(80, 45));
    }

    [Fact]
    public async Task A_quarter_turned_picture_is_fitted_on_its_side()
    {
        // A 40×20 picture, red on its left half and blue on its right.
        var picture = Picture(Folder(), 40, 20, Red, Blue, Red, Blue);

        using var frame = await FrameAsync(new Timeline("t", 16 / 9.0, [Still(0, 2, Ref(picture), quarterTurns: 1)], []), 1);

        // On its side it is 20×40, fitted to 45×90 and centred over x 57.5–102.5, so x 20 falls in
        // a black bar; red on top shows the left edge turned to the top.
        AssertColour(Red, frame.GetPixel(80, 20));
        AssertColour(Blue, frame.GetPixel(80, 70));
        AssertColour(Rgb.Black, frame.GetPixel(20, 45));
    }

    [Fact]
    public async Task A_pan_ends_on_its_PanTo_framing()
    {
        var picture = Picture(Folder(), 32, 18, Red, Green, Blue, White);
        // The pan goes from the whole picture to the quarter at 0.5, 0.5, which is white; the
        // picture's 16:9 shape matches the frame.
        var clip = new ImageClip(TimeSpan.Zero, TimeSpan.FromSeconds(2), Ref(picture), Cut, 0, 0, 0, 0,
            RelativeRect.Full, new RelativeRect(0.5, 0.5, 0.5, 0.5), null, null, 0);

        using var frame = await FrameAsync(new Timeline("t", 16 / 9.0, [clip], []), 2);

        // At the clip's end both far corners are white, so the frame shows that quarter alone.
        AssertColour(White, frame.GetPixel(20, 15));
        AssertColour(White, frame.GetPixel(140, 75));
    }

    [Fact]
    public async Task A_missing_or_unreadable_picture_leaves_the_frame_black()
    {
        var notAPicture = Path.Combine(Folder(), "notes.png");
        File.WriteAllText(notAPicture, "not a picture");
        var timeline = new Timeline("t", 16 / 9.0, [Still(0, 1, new MediaRef("gone.png", "/nowhere/gone.png")), Still(1, 1, Ref(notAPicture))], []);

        using var missing = await FrameAsync(timeline, 0.5);
        using var unreadable = await FrameAsync(timeline, 1.5);

        // Exactly black, with no tolerance, for both the missing and the unreadable picture.
        AssertColour(Rgb.Black, missing.GetPixel(80, 45), 0);
        AssertColour(Rgb.Black, unreadable.GetPixel(80, 45), 0);
    }

    [Fact]
    public async Task A_transition_from_a_reused_picture_survives_the_cache_dropping_its_oldest_entry()
    {
        var crossfade = new TransitionIn(TransitionKind.Crossfade, TimeSpan.FromSeconds(1));
        // Picture always writes picture.png, so each picture gets its own Folder().
        var first = Ref(Picture(Folder(), 16, 9, Red, Red, Red, Red));
        var clips = new List<VisualClip> { Still(0, 1, first) };
        for (var i = 1; i <= 5; i++) clips.Add(Still(i, 1, Ref(Picture(Folder(), 16, 9, Green, Green, Green, Green))));
        // The red picture returns at 6 s after five other pictures, and the blue clip at 7 s
        // crossfades from it.
        clips.Add(Still(6, 1, first));
        clips.Add(Still(7, 1, Ref(Picture(Folder(), 16, 9, Blue, Blue, Blue, Blue)), crossfade));
        using var renderer = new FrameRenderer(new Timeline("t", 16 / 9.0, clips, []), CanvasDevice.GetSharedDevice(), 16, 9);

        // Renders at 0.5, 1.5 and so on to 6.5 s, once per clip, loading each picture in turn.
        for (var second = 0.5; second < 7; second++) await renderer.RenderAsync(TimeSpan.FromSeconds(second));
        // Mid-crossfade, which still needs the red picture from the clip at 6 s.
        await renderer.RenderAsync(TimeSpan.FromSeconds(7.5));

        // Row 4, column 8 of the 16-wide target at 4 bytes a pixel: offset 4 × (4 × 16 + 8) = 288;
        // the three bytes are taken as blue, green, red and reversed into the colour.
        var pixel = renderer.Target.GetPixelBytes().AsSpan(4 * (4 * 16 + 8), 3).ToArray();
        AssertColour(new Rgb(128, 0, 128), new SkiaSharp.SKColor(pixel[2], pixel[1], pixel[0]), 3);
    }
}
