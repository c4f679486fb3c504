/*
 * Settings for a rendered video, with a factory that derives even dimensions and a bitrate from an
 * aspect ratio and height.
 */
namespace Cyravan.Render.Windows;

public sealed record RenderOptions(
    int Width = 1440,
    int Height = 1080,
    int FramesPerSecond = 30,
    uint VideoBitrate = 8_000_000,
    uint AudioBitrate = 192_000)
{
    public const uint AudioSampleRate = 48000;
    public const uint AudioChannels = 2;

    public static RenderOptions ForAspectRatio(double aspectRatio, int height = 1080)
    {
        // Height is rounded down to even and clamped; for aspect 16/9 and height 1080, width is
        // round(960) * 2 = 1920 and bitrate is 8 Mbps, while height 721 becomes 720 and gets 5
        // Mbps.
        height = Math.Clamp(height / 2 * 2, 240, 2160);
        var width = Math.Clamp((int)Math.Round(height * aspectRatio / 2.0) * 2, 2, 4096);
        var bitrate = height >= 1080 ? 8_000_000u : 5_000_000u;
        return new RenderOptions(width, height, 30, bitrate, 192_000);
    }
}
