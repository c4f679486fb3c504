/*
 * Runs exports and audio mixes end to end with the real ffmpeg and ffprobe, on small files made in
 * fresh temporary folders, then inspects the results with ffprobe or by reading samples.
 * ExportAsync is checked for codecs, size, frame rate, duration, progress order, an empty timeline
 * and cancellation; MixAsync for clip placement, decoding a compressed file and handling one it
 * can't decode. Wav builds its own input so the mixer's source is known sample by sample, and
 * Recorded captures progress as it arrives.
 */
using System.Globalization;
using Cyravan.Core;
using Cyravan.Render.Windows;
using static Cyravan.Tests.Media;

namespace Cyravan.Tests;

public class ExportTests
{
    [Fact]
    public async Task ExportAsync_writes_an_H264_and_AAC_mp4_as_long_as_the_timeline_replacing_any_file_there()
    {
        var folder = Folder();
        var picture = Ref(Picture(folder, 32, 18, Red, Green, Blue, White));
        var tone = Path.Combine(folder, "tone.wav");
        // A one-second 440 Hz tone, shorter than the 1.5 s of visuals below.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=1", tone);
        var timeline = new Timeline("t", 16 / 9.0,
            [
                Card(0, 0.5, Blue),
                Still(0.5, 0.5, picture),
                Still(1, 0.5, picture, quarterTurns: 1),
            ],
            [new AudioClip(TimeSpan.Zero, Ref(tone), AudioRole.Music)]);
        var output = Path.Combine(folder, "out.mp4");
        // Text in place of a video, so the ffprobe checks below only pass if the export replaced
        // it.
        File.WriteAllText(output, "an older export");
        var progress = new List<double>();

        // The work folder is a subfolder the test doesn't create beforehand.
        var result = await VideoExporter.ExportAsync(timeline, output, Path.Combine(folder, "work"), Small,
            new Recorded(progress));

        Assert.True(result.Succeeded);
        Assert.Empty(result.Findings);
        // Progress must end at exactly 1 and, since ordering it leaves it unchanged, never go
        // down.
        Assert.Equal(1, progress[^1]);
        Assert.Equal(progress.Order(), progress);
        var streams = Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name,width,height,r_frame_rate",
            "-of", "csv=p=0", output).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // One H.264 stream at Small's 160×90 and 10 fps, then one AAC stream, whose missing width
        // and height leave only its 0/0 rate.
        Assert.Equal(["h264,160,90,10/1", "aac,0/0"], streams);
        var duration = double.Parse(Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", output),
            CultureInfo.InvariantCulture);
        // About 1.5 s: the timeline's length rather than the 1 s tone's, with slack for encoding.
        Assert.InRange(duration, 1.45, 1.6);
    }

    [Fact]
    public async Task An_empty_timeline_exports_nothing()
    {
        var output = Path.Combine(Folder(), "out.mp4");

        var result = await VideoExporter.ExportAsync(new Timeline("t", 16 / 9.0, [], []), output, Folder(), Small);

        Assert.False(result.Succeeded);
        Assert.Equal("export-empty", Assert.Single(result.Findings).Code);
        // No file is made when the export has nothing to render.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task Cancelling_an_export_throws_and_leaves_no_file()
    {
        var output = Path.Combine(Folder(), "out.mp4");
        using var cancel = new CancellationTokenSource();
        // A 20 s card, long enough for the export still to be running when progress passes 0.1.
        var timeline = new Timeline("t", 16 / 9.0, [Card(0, 20, Blue)], []);

        // The progress callback cancels the token once a value above 0.1 arrives; ThrowsAny also
        // accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => VideoExporter.ExportAsync(timeline, output, Folder(),
            Small, new Recorded([], value => { if (value > 0.1) cancel.Cancel(); }), cancel.Token));

        // A cancelled export leaves nothing at the output path.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task MixAsync_places_a_clip_at_its_start_from_its_source_in_at_its_speed_volume_and_duration()
    {
        // A mono ramp at 24 kHz with a LIST chunk before its data: sample k holds k / 2.
        var ramp = Enumerable.Range(0, 48_000).SelectMany(k => BitConverter.GetBytes((short)(k / 2))).ToArray();
        var wav = Path.Combine(Folder(), "ramp.wav");
        // The LIST chunk puts INFO between fmt and data, so the samples checked below only match
        // if the data chunk is found past it.
        File.WriteAllBytes(wav, [.. Wav(24_000, 1, ramp, "LIST"u8.ToArray().Concat(BitConverter.GetBytes(4)).Concat("INFO"u8.ToArray()))]);
        // Placed at 0.5 s for 0.5 s at half volume, reading from 0.25 s into the source at twice
        // its speed.
        var clip = new AudioClip(TimeSpan.FromSeconds(0.5), Ref(wav), AudioRole.Narration, TimeSpan.FromSeconds(0.5), 0.5)
        {
            SourceIn = TimeSpan.FromSeconds(0.25),
            Speed = 2,
        };
        var findings = new List<Finding>();

        var mix = await AudioMixer.MixAsync(new Timeline("t", 16 / 9.0, [Card(0, 2, Blue)], [clip]), Folder(), findings, default);

        // Two seconds at 48 kHz, stereo interleaved: 2 × 48,000 × 2 = 192,000 samples.
        Assert.Equal(2 * 96_000, mix.Length);
        // Left and right samples alternate, so 0.75 s on the left is index 36,000 × 2 = 72,000.
        short At(double seconds, int channel) => mix[(int)(seconds * 48_000) * 2 + channel];
        // 0.4 s is before the clip starts and 1.1 s after it ends, so both must be silent.
        Assert.Equal((0, 0), (At(0.4, 0), At(1.1, 1)));
        // 0.25 s into the clip the source is at 0.25 + 0.25 × 2 = 0.75 s: 12000 × 0.75 halved.
        Assert.InRange(At(0.75, 0), 4495, 4505);
        // The mono source must land equally on both channels.
        Assert.Equal(At(0.75, 0), At(0.75, 1));
        Assert.Empty(findings);
    }

    [Fact]
    public async Task MixAsync_decodes_a_compressed_source_through_the_transcoder()
    {
        var flac = Path.Combine(Folder(), "tone.flac");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=1", flac);
        var findings = new List<Finding>();
        var timeline = new Timeline("t", 16 / 9.0, [Card(0, 1, Blue)], [new AudioClip(TimeSpan.Zero, Ref(flac), AudioRole.Narration)]);

        var mix = await AudioMixer.MixAsync(timeline, Folder(), findings, default);

        Assert.Empty(findings);
        // The peak shows the tone was decoded and mixed at a moderate level, neither silence nor
        // near full scale.
        Assert.InRange(mix.Max(), 2000, 4200);
    }

    [Theory]
    [InlineData(AudioRole.Narration, 1)]
    [InlineData(AudioRole.Music, 0)]
    public async Task An_undecodable_source_adds_a_finding_unless_it_is_music(AudioRole role, int findingCount)
    {
        var noise = Path.Combine(Folder(), "noise.mp3");
        // Text under an .mp3 name, which the test expects to fail decoding.
        File.WriteAllText(noise, "not a sound");
        var findings = new List<Finding>();
        var timeline = new Timeline("t", 16 / 9.0, [Card(0, 1, Blue)], [new AudioClip(TimeSpan.Zero, Ref(noise), role)]);

        var mix = await AudioMixer.MixAsync(timeline, Folder(), findings, default);

        // Either way the clip adds only silence; narration reports one info finding, music none,
        // and no other findings appear.
        Assert.All(mix, sample => Assert.Equal(0, sample));
        Assert.Equal(findingCount, findings.Count(f => f is { Code: "audio-undecodable", Severity: Severity.Info }));
        Assert.Equal(findingCount, findings.Count);
    }

    /// <summary>A 16-bit PCM WAV file with the given chunks between its format and its data.</summary>
    private static IEnumerable<byte> Wav(int rate, short channels, byte[] data, IEnumerable<byte> extra)
    {
        // The fmt fields in order: format 1 for PCM and the channel count, then sample rate, byte
        // rate, block align and 16 bits per sample; for 24 kHz mono the byte rate is 24,000 × 1 ×
        // 2 = 48,000 and the block align 2.
        var format = new List<byte>();
        foreach (var value in new[] { 1, channels }) format.AddRange(BitConverter.GetBytes((short)value));
        format.AddRange(BitConverter.GetBytes(rate));
        format.AddRange(BitConverter.GetBytes(rate * channels * 2));
        foreach (var value in new[] { channels * 2, 16 }) format.AddRange(BitConverter.GetBytes((short)value));
        // The fmt chunk's size is the byte count of its fields, 16; the extra chunks sit between
        // it and the data chunk.
        byte[] body = [.. "WAVEfmt "u8.ToArray(), .. BitConverter.GetBytes(format.Count), .. format, .. extra,
            .. "data"u8.ToArray(), .. BitConverter.GetBytes(data.Length), .. data];
        // The RIFF size counts everything after it, from WAVE on.
        return [.. "RIFF"u8.ToArray(), .. BitConverter.GetBytes(body.Length), .. body];
    }

    /// <summary>Keeps every progress value as it is reported, on the reporting thread.</summary>
    private sealed class Recorded(List<double> values, Action<double>? then = null) : IProgress<double>
    {
        public void Report(double value)
        {
            // Report runs on whichever thread calls it, so the list is locked against reports
            // arriving together.
            lock (values) values.Add(value);
            // Runs after the value is kept, so a cancel triggered here follows its recording.
            then?.Invoke(value);
        }
    }
}
