using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Cyravan.Core;
using Microsoft.Graphics.Canvas;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Cyravan.Render.Windows;

/// <summary>
/// Turns a timeline into an MP4 file. Every frame is drawn by the frame
/// renderer and the sound is mixed by the audio mixer; the Windows
/// transcoder encodes both.
/// </summary>
public static class VideoExporter
{
    private const long TicksPerSecond = 10_000_000;
    private const int AudioChunkFrames = 4800; // 100 ms at 48 kHz

    /// <summary>Windows always wants a default stride. It says so itself —
    /// "uncompressed video media requires a use of the default stride,
    /// and one of these values is not set: Default stride".</summary>
    private static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    /// <summary>The job of one export. The <i>what</i> is a timeline and
    /// an <see cref="RenderOptions"/>; the <i>where</i> — the file that
    /// receives the MP4, the folder that catches the intermediate files,
    /// and the progress while it's running — lives here, so the transcoder
    /// is started, waited on and cancelled in exactly one place.</summary>
    public static async Task<ExportResult> ExportAsync(Timeline timeline, string outputPath,
        string workFolder, RenderOptions? options = null, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Without options the export is 1080 high and its width follows the timeline's aspect
        // ratio.
        options ??= RenderOptions.ForAspectRatio(timeline.AspectRatio, 1080);

        // Without anything to draw, or without any time to draw it in,
        // there is no video to make.
        var findings = new List<Finding>();
        if (timeline.Visuals.Count == 0 || timeline.Duration <= TimeSpan.Zero)
        {
            findings.Add(new Finding(Severity.Blocking, "export-empty",
                "There's nothing on the timeline to export."));
            return new ExportResult(false, findings);
        }

        // The work folder must exist before the mixer writes its intermediate files into it.
        Directory.CreateDirectory(workFolder);

        // Audio first: ten minutes of it is nothing, and the length of the
        // file has to be known before the transcoder opens the source.
        var audio = await AudioMixer.MixAsync(timeline, workFolder, findings, cancellationToken)
                                    .ConfigureAwait(false);

        var device = CanvasDevice.GetSharedDevice();
        using var renderer = new FrameRenderer(timeline, device, options.Width, options.Height);
        // Integer division: at 30 fps a frame lasts 333333 ticks, so times drift under a
        // microsecond per frame; rates that don't divide ten million evenly aren't exact.
        var frameTicks = TicksPerSecond / options.FramesPerSecond;
        // Rounded up so a partial last frame is still drawn: 10.02 s at 30 fps gives 301 frames.
        var totalFrames = (long)Math.Ceiling(timeline.Duration.TotalSeconds * options.FramesPerSecond);
        // The mix holds two 16-bit values per frame, one per channel, so halving its length gives
        // stereo frames.
        var totalAudioFrames = audio.Length / 2L;

        // State shared with the sample callback.
        long nextFrame = 0, nextAudioFrame = 0;
        Exception? renderError = null;

        // What the transcoder pulls from: one video track and one audio track.
        var videoProperties = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8,
            (uint)options.Width, (uint)options.Height);
        videoProperties.FrameRate.Numerator = (uint)options.FramesPerSecond;
        videoProperties.FrameRate.Denominator = 1;
        // Four bytes per pixel in BGRA8, so a 1920-wide frame has a stride of 7680.
        videoProperties.Properties[DefaultStride] = (uint)(options.Width * 4);

        var videoStream = new VideoStreamDescriptor(videoProperties);
        var audioStream = new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm(RenderOptions.AudioSampleRate, RenderOptions.AudioChannels, 16));

        var source = new MediaStreamSource(videoStream, audioStream)
        {
            Duration = timeline.Duration,
            BufferTime = TimeSpan.Zero,
            CanSeek = false,
        };

        source.SampleRequested += async (_, args) =>
        {
            // Requests come for either track, in no fixed order.
            var request = args.Request;

            // Audio is checked first so every request for the audio track gets PCM, whatever track
            // order the transcoder asks in.
            if (request.StreamDescriptor == audioStream || request.StreamDescriptor is AudioStreamDescriptor)
            {
                // Returning with no sample set ends the audio track once all mixed frames have
                // been handed over.
                if (nextAudioFrame >= totalAudioFrames)
                {
                    return;
                }
                var frames = (int)Math.Min(AudioChunkFrames, totalAudioFrames - nextAudioFrame);
                // A fresh copy each sample: the request reads the buffer on
                // another thread, and nothing downstream owns this array.
                var bytes = new byte[frames * 4];
                // Four bytes per stereo 16-bit frame, so frame 4800 starts at byte 19200.
                Buffer.BlockCopy(audio, (int)(nextAudioFrame * 4), bytes, 0, bytes.Length);

                var sample = MediaStreamSample.CreateFromBuffer(bytes.AsBuffer(),
                    TimeSpan.FromTicks(nextAudioFrame * TicksPerSecond / RenderOptions.AudioSampleRate));
                sample.Duration = TimeSpan.FromTicks(frames * TicksPerSecond / RenderOptions.AudioSampleRate);
                nextAudioFrame += frames;
                request.Sample = sample;
                return;
            }

            // After cancellation no more video samples are produced, which ends the video track
            // while the awaited transcode reports the cancellation.
            if (nextFrame >= totalFrames || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Drawing a frame is asynchronous — the canvas draws on the GPU
            // and hands its pixels back in a bitmap. The deferral tells the
            // transcoder to wait for the sample rather than to stop the
            // stream: returning without one would end it.
            var deferral = request.GetDeferral();
            try
            {
                // The index is taken before drawing so a frame that fails is skipped rather than
                // retried.
                var index = nextFrame++;
                var frameTime = TimeSpan.FromTicks(index * frameTicks);
                await renderer.RenderAsync(frameTime).ConfigureAwait(false);

                var bytes = renderer.Target.GetPixelBytes();

                var sample = MediaStreamSample.CreateFromBuffer(bytes.AsBuffer(), frameTime);
                sample.Duration = TimeSpan.FromTicks(frameTicks);
                request.Sample = sample;
                progress?.Report((index + 1) / (double)totalFrames);
            }
            catch (Exception ex)
            {
                // The error is kept rather than thrown, since an exception in an async event
                // handler would escape the transcoder; it is turned into a finding after the
                // transcode finishes.
                renderError = ex;
            }
            finally
            {
                // The deferral is completed on every path, or the transcoder would wait for this
                // sample forever.
                deferral.Complete();
            }
        };

        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        profile.Video.Width = (uint)options.Width;
        profile.Video.Height = (uint)options.Height;
        profile.Video.Bitrate = options.VideoBitrate;
        profile.Video.FrameRate.Numerator = (uint)options.FramesPerSecond;
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.PixelAspectRatio.Numerator = 1;
        profile.Video.PixelAspectRatio.Denominator = 1;
        profile.Audio = AudioEncodingProperties.CreateAac(RenderOptions.AudioSampleRate, RenderOptions.AudioChannels, options.AudioBitrate);

        var fullOutput = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullOutput)!);
        // CreateAlways truncates any existing file, so an older export at this path is replaced.
        IRandomAccessStream output = await FileRandomAccessStream.OpenAsync(
            fullOutput, FileAccessMode.ReadWrite, StorageOpenOptions.None,
            FileOpenDisposition.CreateAlways);

        PrepareTranscodeResult prepared;
        try
        {
            var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
            prepared = await transcoder.PrepareMediaStreamSourceTranscodeAsync(source, output, profile);
            if (!prepared.CanTranscode)
            {
                findings.Add(new Finding(Severity.Blocking, "export-unsupported",
                    $"Windows couldn't start the video encoder ({prepared.FailureReason})."));
                return new ExportResult(false, findings);
            }

            try
            {
                await prepared.TranscodeAsync().AsTask(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The stream is closed before deleting, since the open file can't be removed; the
                // finally block then disposes it a second time.
                output.Dispose();
                TryDelete(fullOutput);
                throw;
            }
        }
        finally
        {
            // Runs on every exit, including the early return when the encoder can't start.
            output.Dispose();
        }

        // Placeholders are only a warning: the file is still complete.
        if (renderer.UndecodableVideos.Count > 0)
        {
            findings.Add(new Finding(Severity.Warning, "video-undecodable",
                "Windows can't play " + string.Join(", ", renderer.UndecodableVideos) +
                ", so a placeholder shows there. The media add-on can convert it."));
        }
        // A frame error makes the export fail even though the transcode finished, because the file
        // may be missing frames.
        if (renderError is not null)
        {
            findings.Add(new Finding(Severity.Blocking, "export-frame-failed",
                "A frame couldn't be drawn: " + renderError.Message));
            return new ExportResult(false, findings);
        }
        return new ExportResult(true, findings);
    }

    /// <summary>Draws one frame of the timeline and saves it as a PNG.</summary>
    public static async Task SaveFrameAsync(Timeline timeline, TimeSpan time, string pngPath,
        RenderOptions? options = null)
    {
        options ??= RenderOptions.ForAspectRatio(timeline.AspectRatio, 1080);
        using var renderer = new FrameRenderer(timeline, CanvasDevice.GetSharedDevice(),
            options.Width, options.Height);
        await renderer.RenderAsync(time).ConfigureAwait(false);

        // The full path is used so a relative path with no folder still yields a directory to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pngPath))!);
        await renderer.Target.SaveAsync(Path.GetFullPath(pngPath),
            CanvasBitmapFileFormat.Png).AsTask().ConfigureAwait(false);
    }

    private static void TryDelete(string path)
    {
        // Only file errors are swallowed, so the cancellation being rethrown isn't replaced by a
        // failure to clean up.
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
