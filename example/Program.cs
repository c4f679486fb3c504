// The library's one example: `dotnet run --project example -- OUT.mp4 MEDIA...` makes a timeline of
// a title card, then the pictures and videos given, joined by crossfades, with every audio file as
// music, and exports it as OUT.mp4 with OUT.png, its frame at 1 s.
using Cyravan.Core;
using Cyravan.Render.Windows;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- OUT.mp4 MEDIA...");
    return 2;
}

string[] pictures = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"];
string[] videos = [".mp4", ".mov", ".m4v", ".mkv", ".webm", ".avi"];
var length = TimeSpan.FromSeconds(3);
var crossfade = new TransitionIn(TransitionKind.Crossfade, TimeSpan.FromSeconds(0.5));
var title = new Caption("Cyravan", new TextStyle("Sans", 0.1, true, false, false, new Rgb(250, 245, 230)),
    HorizontalAlign.Center, VerticalAlign.Middle) { Fades = true };
var visuals = new List<VisualClip>
{
    new TitleCard(TimeSpan.Zero, length, new TransitionIn(TransitionKind.Cut, TimeSpan.Zero), new Rgb(24, 48, 96), title),
};
var audio = new List<AudioClip>();
foreach (var path in args.Skip(1).Select(Path.GetFullPath))
{
    var media = new MediaRef(path, File.Exists(path) ? path : null);
    var extension = Path.GetExtension(path).ToLowerInvariant();
    if (pictures.Contains(extension))
        visuals.Add(new ImageClip(visuals[^1].End, length, media, crossfade, 0, 0, 0, 0,
            RelativeRect.Full, new RelativeRect(0.2, 0.2, 0.6, 0.6), null, null, 0));
    else if (videos.Contains(extension))
        visuals.Add(new VideoClip(visuals[^1].End, length, media, crossfade, TimeSpan.Zero, null));
    else
        audio.Add(new AudioClip(TimeSpan.Zero, media, AudioRole.Music));
}

var timeline = new Timeline("Example", 16 / 9.0, visuals, audio);
var output = Path.GetFullPath(args[0]);
var result = await VideoExporter.ExportAsync(timeline, output, Path.Combine(Path.GetTempPath(), "cyravan-example"),
    progress: new PrintedProgress());
Console.WriteLine();
await VideoExporter.SaveFrameAsync(timeline, TimeSpan.FromSeconds(1), Path.ChangeExtension(output, ".png"));
foreach (var finding in result.Findings)
    Console.WriteLine($"{finding.Severity} {finding.Code}: {finding.Message}");
Console.WriteLine(result.Succeeded ? $"Exported {output}" : "The export failed.");
return result.Succeeded ? 0 : 1;

/// <summary>Prints the export's progress on one line.</summary>
sealed class PrintedProgress : IProgress<double>
{
    public void Report(double value) => Console.Write($"\rExporting {value:P0}");
}
