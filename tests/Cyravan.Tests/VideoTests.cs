/*
 * Checks the video decoder and video clips against small clips made with ffmpeg. The tests cover
 * seeking to times in a three-colour clip, refusing files that hold no video, and mapping timeline
 * time through SourceIn, Speed and SourceOut. They also cover holding the outgoing video through a
 * long crossfade, and drawing a placeholder with an export warning when decoding fails. Each check
 * samples single pixels of decoded or rendered frames.
 */
using Cyravan.Core;
using Cyravan.Render.Windows;
using SkiaSharp;
using static Cyravan.Tests.Media;

namespace Cyravan.Tests;

public class VideoTests
{
    /// <summary>Three seconds at 10 fps: red, then green, then blue, a second each.</summary>
    private static string Colours()
    {
        var path = Path.Combine(Folder(), "colours.mp4");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=c=red:s=64x48:r=10:d=1", "-f", "lavfi", "-i", "color=c=lime:s=64x48:r=10:d=1",
            "-f", "lavfi", "-i", "color=c=blue:s=64x48:r=10:d=1", "-filter_complex", "concat=n=3", "-pix_fmt", "yuv420p", path);
        return path;
    }

    [Fact]
    public void Seek_gives_the_picture_at_a_time_forwards_backwards_and_past_the_end()
    {
        using var decoder = VideoDecoder.TryOpen(Colours());
        Assert.NotNull(decoder);
        Assert.Equal((64, 48), (decoder.Width, decoder.Height));

        // Ten seconds lies past the three-second end and still expects blue, the last frame. The
        // later 1.5 and 0.05 go back in time to check seeking backwards.
        foreach (var (seconds, colour) in new[] { (0.5, Red), (1.2, Green), (2.9, Blue), (1.5, Green), (0.05, Red), (10.0, Blue) })
        {
            Assert.True(decoder.Seek(TimeSpan.FromSeconds(seconds)));
            // Pixels stores the first pixel with blue first, so bytes 2, 1 and 0 give red, green
            // and blue.
            AssertColour(colour, new SKColor(decoder.Pixels[2], decoder.Pixels[1], decoder.Pixels[0]));
        }
    }

    [Fact]
    public void TryOpen_of_a_file_that_is_no_video_gives_null()
    {
        var notes = Path.Combine(Folder(), "notes.mp4");
        File.WriteAllText(notes, "not a video");
        var tone = Path.Combine(Folder(), "tone.wav");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=duration=0.5", tone);

        Assert.Null(VideoDecoder.TryOpen(notes));
        // Both a text file with a video extension and an audio-only file must be refused.
        Assert.Null(VideoDecoder.TryOpen(tone));
    }

    [Fact]
    public async Task A_video_clip_draws_its_source_from_SourceIn_at_its_Speed_held_at_SourceOut()
    {
        var clip = new VideoClip(TimeSpan.Zero, TimeSpan.FromSeconds(2), Ref(Colours()), Cut, TimeSpan.FromSeconds(1), null) { Speed = 2 };

        // At 0.6s on the timeline the source time is 1 + 0.6 × 2 = 2.2s, which is blue. With
        // SourceOut at 1.5s it is held at 1.5s, which is green.
        using var running = await FrameAsync(new Timeline("t", 16 / 9.0, [clip], []), 0.6);
        using var held = await FrameAsync(new Timeline("t", 16 / 9.0, [clip with { SourceOut = TimeSpan.FromSeconds(1.5) }], []), 0.6);

        AssertColour(Blue, running.GetPixel(80, 45));
        AssertColour(Green, held.GetPixel(80, 45));
    }

    [Fact]
    public async Task A_crossfade_longer_than_a_second_keeps_drawing_the_outgoing_video()
    {
        var clip = new VideoClip(TimeSpan.Zero, TimeSpan.FromSeconds(1), Ref(Colours()), Cut, TimeSpan.Zero, TimeSpan.FromSeconds(0.5));
        var crossfade = new TransitionIn(TransitionKind.Crossfade, TimeSpan.FromSeconds(2));

        using var frame = await FrameAsync(new Timeline("t", 16 / 9.0, [clip, Card(1, 3, Blue, crossfade)], []), 2.5);

        // The outgoing clip stays on its red frame at SourceOut 0.5s. At 2.5s, three quarters of
        // the two-second fade from 1s has passed, so the mix is about 0.25 × 255 ≈ 64 red and 0.75
        // × 255 ≈ 191 blue.
        AssertColour(new Rgb(64, 0, 191), frame.GetPixel(80, 45), 3);
    }

    [Fact]
    public async Task An_undecodable_video_draws_a_placeholder_and_exports_with_a_warning()
    {
        var folder = Folder();
        var broken = Path.Combine(folder, "broken.mp4");
        File.WriteAllText(broken, "not a video");
        var timeline = new Timeline("t", 16 / 9.0, [new VideoClip(TimeSpan.Zero, TimeSpan.FromSeconds(0.5), Ref(broken), Cut, TimeSpan.Zero, null)], []);

        using var frame = await FrameAsync(timeline, 0.2);
        var result = await VideoExporter.ExportAsync(timeline, Path.Combine(folder, "out.mp4"), folder, Small);

        // The placeholder colour is checked exactly, with tolerance 0.
        AssertColour(new Rgb(24, 26, 30), frame.GetPixel(5, 5), 0);
        Assert.True(result.Succeeded);
        // The export still succeeds, but it reports exactly one warning, and its message names the
        // broken file.
        var warning = Assert.Single(result.Findings);
        Assert.Equal((Severity.Warning, "video-undecodable"), (warning.Severity, warning.Code));
        Assert.Contains("broken.mp4", warning.Message);
    }
}
