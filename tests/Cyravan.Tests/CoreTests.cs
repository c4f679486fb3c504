/*
 * Checks timeline and rendering rules that need no media decoding: how a timeline's duration and
 * media list are formed, how ForAspectRatio sizes and clamps a frame, and which transitions
 * IsRendered accepts. Every record the tests use is built in memory.
 */
using Cyravan.Core;
using Cyravan.Render.Windows;

namespace Cyravan.Tests;

public class CoreTests
{
    /// <summary>
    /// A cut of zero length, so no clip's transition bears on the timings checked.
    /// </summary>
    private static readonly TransitionIn Cut = new(TransitionKind.Cut, TimeSpan.Zero);

    [Fact]
    public void Duration_is_the_later_end_of_visuals_and_overlays_and_AllMedia_lists_every_file()
    {
        var caption = new Caption("Hi", new TextStyle("Sans", 0.05, false, false, false, Rgb.Black));
        var picture = new MediaRef("a.png", "/m/a.png");
        var video = new MediaRef("b.mp4", null);
        var music = new MediaRef("c.wav", "/m/c.wav");
        // Visuals run 0–2, 2–5 and 5–10 s, while the music clip is given 60 s; the first assertion
        // expects 10 s, so this audio doesn't lengthen the timeline.
        var timeline = new Timeline("t", 16 / 9.0,
            [
                new TitleCard(TimeSpan.Zero, TimeSpan.FromSeconds(2), Cut, Rgb.Black, caption),
                new ImageClip(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), picture, Cut, 0, 0, 0, 0,
                    RelativeRect.Full, RelativeRect.Full, null, null, 0),
                new VideoClip(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), video, Cut, TimeSpan.Zero, null),
            ],
            [new AudioClip(TimeSpan.Zero, music, AudioRole.Music, TimeSpan.FromSeconds(60))]);

        Assert.Equal(TimeSpan.FromSeconds(10), timeline.Duration);
        // An overlay from 9 s lasting 3 s ends at 12 s, past the last visual, and so sets the
        // duration.
        Assert.Equal(TimeSpan.FromSeconds(12),
            (timeline with { Overlays = [new TextOverlay(TimeSpan.FromSeconds(9), TimeSpan.FromSeconds(3), caption)] }).Duration);
        Assert.Equal(TimeSpan.Zero, new Timeline("empty", 1, [], []).Duration);
        // The video's null path still counts, the title card adds nothing, and the order is
        // visuals first, then audio.
        Assert.Equal([picture, video, music], timeline.AllMedia);
    }

    /// <summary>
    /// The cases expect the height made even (721 gives 720) and clamped to 240 and 2160, and the
    /// width clamped to 4096 for a 4:1 aspect; 426 is 240 × 16/9 = 426.7, brought to the even 426.
    /// </summary>
    [Theory]
    [InlineData(16 / 9.0, 1080, 1920, 1080, 8_000_000u)]
    [InlineData(4 / 3.0, 721, 960, 720, 5_000_000u)]
    [InlineData(16 / 9.0, 100, 426, 240, 5_000_000u)]
    [InlineData(1.0, 5000, 2160, 2160, 8_000_000u)]
    [InlineData(4.0, 2160, 4096, 2160, 8_000_000u)]
    public void ForAspectRatio_rounds_to_even_and_clamps(double aspect, int height, int width, int expectedHeight, uint bitrate)
    {
        var options = RenderOptions.ForAspectRatio(aspect, height);

        Assert.Equal((width, expectedHeight, bitrate), (options.Width, options.Height, options.VideoBitrate));
    }

    [Theory]
    [InlineData(TransitionKind.Crossfade, null, true)]
    [InlineData(TransitionKind.Other, "FadeThroughBlack", true)]
    [InlineData(TransitionKind.Other, "gaussianblur", true)]
    [InlineData(TransitionKind.Other, "Wipe", false)]
    [InlineData(TransitionKind.Other, null, false)]
    public void IsRendered_takes_known_kinds_and_the_through_black_and_blur_families(TransitionKind kind, string? native, bool rendered)
    {
        // Other with a lowercase name is still accepted, while Other with no native name is not.
        Assert.Equal(rendered, TransitionStyles.IsRendered(new TransitionIn(kind, TimeSpan.FromSeconds(1), native)));
    }
}
