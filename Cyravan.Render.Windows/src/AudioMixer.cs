using System.Buffers.Binary;
using Cyravan.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Cyravan.Render.Windows;

/// <summary>
/// Mixes the timeline's audio clips into one interleaved stereo 16-bit buffer at 48k — linear-resampled
/// to the timeline rate, scaled by each clip's volume, offset to its start.
///
/// Every source is first tried with a tiny RIFF reader; anything it can't read goes
/// through the platform codec stack — `MediaTranscoder` to an uncompressed 48k WAV in the work folder,
/// which the OS demuxes and decodes. Sources that fail there are skipped, with a finding unless the clip
/// is music; a render never dies over one undecodable clip.
/// </summary>
public static class AudioMixer
{
    const int Rate = 48000;

    public static async Task<short[]> MixAsync(Timeline timeline, string workFolder, List<Finding> findings, CancellationToken cancellationToken)
    {
        // Ceiling keeps a trailing partial frame of the timeline.
        long mixFrames = (long)Math.Ceiling(timeline.Duration.TotalSeconds * Rate);
        var mix = new float[mixFrames * 2];
        // Caches by path, ignoring case, and also caches null results. A failing file is decoded
        // once, and its finding is added once, however many clips use it.
        var decoded = new Dictionary<string, float[]?>(StringComparer.OrdinalIgnoreCase);

        foreach (var clip in timeline.Audio)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = clip.Media.ResolvedPath;
            if (path is null || !File.Exists(path) || clip.Volume <= 0.0001) continue;

            if (!decoded.TryGetValue(path, out var buffer))
            {
                buffer = await DecodeAsync(path, workFolder, cancellationToken).ConfigureAwait(false);
                decoded[path] = buffer;
                if (buffer is null && clip.Role != AudioRole.Music)
                    findings.Add(new Finding(Severity.Info, "audio-undecodable",
                        $"Couldn't play {Path.GetFileName(path)}, so the video is silent there."));
            }
            if (buffer is null) continue;

            long firstFrame = (long)(clip.Start.TotalSeconds * Rate);
            double sourceFrame = Math.Max(0, clip.SourceIn.TotalSeconds * Rate);
            double speed = clip.Speed > 0 ? clip.Speed : 1;
            long bufferFrames = buffer.Length / 2;
            long mixLimit = mix.Length / 2;
            long frameLimit = clip.Duration is { } d ? (long)(d.TotalSeconds * Rate) : long.MaxValue;
            // Three limits, smallest wins: source frames left (minus one so i0 + 1 stays in the
            // buffer), the clip's duration, and the end of the mix. At speed 2 with 48000 buffer
            // frames and SourceIn 0, the source allows (48000 - 1 - 0) / 2 = 23999 output frames.
            // A negative count means the loop doesn't run.
            long count = Math.Min(Math.Min((long)((bufferFrames - 1 - sourceFrame) / speed), frameLimit), mixLimit - firstFrame);
            float volume = (float)clip.Volume;

            for (long n = 0; n < count; n++)
            {
                double src = sourceFrame + n * speed;
                long i0 = (long)src;
                float t = (float)(src - i0);
                long out0 = (firstFrame + n) * 2;
                mix[out0] += (buffer[i0 * 2] + (buffer[(i0 + 1) * 2] - buffer[i0 * 2]) * t) * volume;
                mix[out0 + 1] += (buffer[i0 * 2 + 1] + (buffer[(i0 + 1) * 2 + 1] - buffer[i0 * 2 + 1]) * t) * volume;
            }
        }

        var result = new short[mix.Length];
        // Overlapping clips can sum past ±1, so the value is clamped after scaling. For example,
        // 0.8 + 0.6 gives 1.4 × 32767 ≈ 45874, which is stored as 32767.
        for (long i = 0; i < mix.Length; i++) result[i] = (short)Math.Clamp(mix[i] * 32767f, short.MinValue, short.MaxValue);
        return result;
    }

    /// <summary>Stereo float at 48k. The RIFF/PCM fast path doesn't need WinRT; everything else decodes through
    /// the platform transcoder.</summary>
    static async Task<float[]?> DecodeAsync(string path, string workFolder, CancellationToken cancellationToken)
    {
        byte[] bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        float[]? native = TryReadPcmWav(bytes);
        if (native is not null) return native;

        try
        {
            var source = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(workFolder));
            // A fresh name per decode keeps decodes of different sources in the same work folder
            // from overwriting each other.
            var target = await folder.CreateFileAsync($"decoded-{Guid.NewGuid():N}.wav", CreationCollisionOption.ReplaceExisting);
            var profile = MediaEncodingProfile.CreateWav(AudioEncodingQuality.High);
            // Forces 48k stereo 16-bit PCM, so the transcoder's output passes TryReadPcmWav and
            // resamples at a 1:1 ratio.
            profile.Audio = AudioEncodingProperties.CreatePcm((uint)Rate, 2, 16);
            var prepared = await new MediaTranscoder().PrepareFileTranscodeAsync(source, target, profile);
            if (!prepared.CanTranscode) return null;
            await prepared.TranscodeAsync().AsTask(cancellationToken).ConfigureAwait(false);
            return TryReadPcmWav(await File.ReadAllBytesAsync(target.Path, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>Minimal RIFF reader: walks the chunk list (tolerating LIST INFO metadata ahead of <c>data</c>),
    /// accepts 16-bit integer PCM with one to eight channels (the first two are kept), and resamples to 48k float.
    /// Anything else returns null.</summary>
    static float[]? TryReadPcmWav(byte[] bytes)
    {
        if (bytes.Length < 44 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return null;
        int channels = 0, rate = 0, format = 0, bits = 0;
        int offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            var id = bytes.AsSpan(offset, 4);
            // The declared size is capped at the bytes remaining, so a truncated file yields a
            // shorter body instead of reading past the array.
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4, 4)), (uint)(bytes.Length - offset - 8));
            var body = bytes.AsSpan(offset + 8, size);
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
                // WAVE_FORMAT_EXTENSIBLE keeps the real format tag at the start of its subformat
                // GUID, at body offset 24.
                if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]);
            }
            else if (id.SequenceEqual("data"u8))
            {
                // A data chunk seen before any fmt chunk leaves format at 0 and is rejected.
                if (format != 1 || bits != 16 || channels is < 1 or > 8 || rate <= 0) return null;
                return Resample(body, channels, rate);
            }
            // RIFF chunks are padded to an even length, so an odd size skips one extra byte.
            offset += 8 + size + (size & 1);
        }
        return null;
    }

    static float[] Resample(ReadOnlySpan<byte> data, int channels, int rate)
    {
        int frames = data.Length / (2 * channels);
        var left = new float[frames];
        var right = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            var frame = data.Slice(i * 2 * channels);
            float l = BinaryPrimitives.ReadInt16LittleEndian(frame) / 32768f;
            // Mono is copied to both sides. With more than two channels, only the first two are
            // read.
            float r = channels > 1 ? BinaryPrimitives.ReadInt16LittleEndian(frame[2..]) / 32768f : l;
            left[i] = l;
            right[i] = r;
        }
        // 44100 frames at 44.1k become (long)(44100 × 48000 / 44100) = 48000 frames.
        long outFrames = (long)(frames * (double)Rate / rate);
        var result = new float[outFrames * 2];
        double ratio = (double)rate / Rate;
        for (long n = 0; n < outFrames; n++)
        {
            double src = n * ratio;
            // i1 is clamped so the last output frames repeat the final source frame.
            int i0 = (int)src, i1 = Math.Min(i0 + 1, frames - 1);
            float t = (float)(src - i0);
            result[n * 2] = left[i0] + (left[i1] - left[i0]) * t;
            result[n * 2 + 1] = right[i0] + (right[i1] - right[i0]) * t;
        }
        return result;
    }
}
