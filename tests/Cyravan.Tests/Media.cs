/*
 * Shared helpers for the tests: small render options and colours, fresh temporary folders,
 * builders for cards, stills and block captions, a frame saved through VideoExporter and decoded
 * with SkiaSharp, a per-channel colour check, generated PNGs of coloured quarters, and a runner
 * for ffmpeg and ffprobe that fails the test on a nonzero exit.
 */
using System.Diagnostics;
using Cyravan.Core;
using Cyravan.Render.Windows;
using SkiaSharp;

namespace Cyravan.Tests;

/// <summary>Files made for the tests, and frames read back from what the library wrote.</summary>
internal static class Media
{
    /// <summary>
    /// ExportTests' ffprobe check expects these 160×90 pixels at 10 frames a second.
    /// </summary>
    public static readonly RenderOptions Small = new(160, 90, 10, 500_000, 96_000);
    public static readonly TransitionIn Cut = new(TransitionKind.Cut, TimeSpan.Zero);
    public static readonly Rgb Red = new(255, 0, 0), Green = new(0, 255, 0), Blue = new(0, 0, 255), White = new(255, 255, 255);

    public static string Folder()
    {
        // A new GUID per call keeps tests apart; nothing here deletes the folders.
        var folder = Path.Combine(Path.GetTempPath(), "cyravan-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static MediaRef Ref(string path) => new(Path.GetFileName(path), path);

    /// <summary>A caption of full blocks, so its colour fills the middle of its box.</summary>
    public static Caption Blocks(Rgb colour, HorizontalAlign horizontal = HorizontalAlign.Center,
        VerticalAlign vertical = VerticalAlign.Middle) =>
        new("\u2588\u2588", new TextStyle("DejaVu Sans", 0.3, false, false, false, colour), horizontal, vertical);

    /// <summary>
    /// The caption is a single space in the background colour, so only the background shows.
    /// </summary>
    public static TitleCard Card(double start, double duration, Rgb background, TransitionIn? transition = null) =>
        new(TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(duration), transition ?? Cut, background, new Caption(" ", Blocks(background).Style));

    /// <summary>A picture fitted whole, without a pan.</summary>
    public static ImageClip Still(double start, double duration, MediaRef media, TransitionIn? transition = null, int quarterTurns = 0) =>
        new(TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(duration), media, transition ?? Cut, 0, 0, 0, 0,
            RelativeRect.Full, RelativeRect.Full, null, null, quarterTurns);

    public static async Task<SKBitmap> FrameAsync(Timeline timeline, double seconds)
    {
        var png = Path.Combine(Folder(), "frame.png");
        await VideoExporter.SaveFrameAsync(timeline, TimeSpan.FromSeconds(seconds), png, Small);
        // The caller owns the returned bitmap and disposes it.
        return SKBitmap.Decode(png);
    }

    /// <summary>
    /// Red, green and blue may each differ by up to the tolerance; alpha isn't compared.
    /// </summary>
    public static void AssertColour(Rgb expected, SKColor actual, int tolerance = 12) =>
        Assert.True(Math.Abs(expected.R - actual.Red) <= tolerance && Math.Abs(expected.G - actual.Green) <= tolerance
                    && Math.Abs(expected.B - actual.Blue) <= tolerance, $"expected {expected}, got {actual}");

    /// <summary>A PNG of coloured quarters: top left, top right, bottom left, bottom right.</summary>
    public static string Picture(string folder, int width, int height, Rgb topLeft, Rgb topRight, Rgb bottomLeft, Rgb bottomRight)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            (float w, float h) = (width / 2f, height / 2f);
            // Each quarter is a w×h rectangle drawn from its corner; with an odd size the halves
            // are fractional.
            foreach (var (x, y, c) in new[] { (0f, 0f, topLeft), (w, 0f, topRight), (0f, h, bottomLeft), (w, h, bottomRight) })
                canvas.DrawRect(x, y, w, h, new SKPaint { Color = new SKColor(c.R, c.G, c.B) });
        }
        // Always the same name, so a second picture in one folder would replace the first.
        var path = Path.Combine(folder, "picture.png");
        using var file = File.Create(path);
        bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        return path;
    }

    /// <summary>Runs ffmpeg or ffprobe and returns what it printed.</summary>
    public static string Run(string tool, params string[] arguments)
    {
        var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        // Standard error is read in the background while standard output is read here, so neither
        // pipe fills up and stalls the process.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit fails the test with what the tool wrote to standard error.
        Assert.True(process.ExitCode == 0, errors.Result);
        return output;
    }
}
