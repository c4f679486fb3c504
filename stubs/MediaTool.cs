// Not a stand-in itself: runs Debian's ffmpeg and ffprobe, taken from the PATH, for the media
// stand-ins in WinRT/ and MediaFoundation/.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Cyravan.Stubs;

/// <summary>One run of ffmpeg or ffprobe with its standard streams piped; what it says on standard
/// error is kept for the message of a failure.</summary>
internal sealed class MediaTool : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _errors = new();

    private MediaTool(Process process)
    {
        _process = process;
        process.ErrorDataReceived += (_, e) => { lock (_errors) _errors.AppendLine(e.Data); };
        process.BeginErrorReadLine();
    }

    public Stream Input => _process.StandardInput.BaseStream;
    public Stream Output => _process.StandardOutput.BaseStream;

    /// <summary>Starts the tool; null when it can't be started.</summary>
    public static MediaTool? Start(string tool, params IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(tool)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        try { return new MediaTool(Process.Start(info)!); }
        catch (Win32Exception) { return null; }
    }

    /// <summary>Closes the tool's input and reads its output to the end. Cancelling stops the tool
    /// and throws; a run that fails throws a COMException with what the tool said.</summary>
    public async Task<string> RunAsync(CancellationToken cancellationToken = default)
    {
        using var stop = cancellationToken.Register(Stop);
        _process.StandardInput.Close();
        var output = await _process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
        await _process.WaitForExitAsync().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (_process.ExitCode != 0)
        {
            string errors;
            lock (_errors) errors = _errors.ToString().Trim();
            throw new COMException($"{_process.StartInfo.FileName} failed: {errors}");
        }
        return output;
    }

    private void Stop()
    {
        try { _process.Kill(true); } catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        Stop();
        _process.Dispose();
    }
}
