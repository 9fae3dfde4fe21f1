/*
 * Starts a Python helper script through the py launcher, hidden and with all three standard
 * streams redirected, then waits for its first stdout line to report a port. The loopback endpoint
 * uses the port read from that line, not the one passed on the command line. Any startup failure
 * of the caught kinds stops the process and returns null. Dispose ends the process by closing its
 * stdin, waiting 500 ms and then killing it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace SOLLERIA.App.Services;

/// <summary>
/// Owns the private speech-to-speech relay for the lifetime of app settings.
/// The process is never exposed outside its loopback listener.
/// </summary>
internal sealed class LocalSpeechRelay : IDisposable
{
    private readonly Process _process;

    internal bool IsRunning => !_process.HasExited;
    internal RelaySpeechEndpoint Endpoint { get; }

    private LocalSpeechRelay(Process process, RelaySpeechEndpoint endpoint)
    {
        _process = process;
        Endpoint = endpoint;
    }

    internal static async Task<LocalSpeechRelay?> TryStartAsync(string applicationDirectory)
    {
        Process? process = null;
        try
        {
            var workerPath = Path.Combine(
                applicationDirectory,
                "App", "Relay", "speech_relay_helper.py");
            // A missing script returns null without starting any process.
            if (!File.Exists(workerPath)) return null;

            process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "py",
                    Arguments =
                        $"-3 \"{workerPath}\" --port {RelaySpeech.DefaultLoopbackPort}",
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                },
            };
            if (!process.Start()) return null;

            using var timeout = new CancellationTokenSource(
                RelaySpeech.ReadyTimeout,
                TimeProvider.System);
            // The read times out after ReadyTimeout with OperationCanceledException. A
            // closed stdout gives null, which AsSpan turns into an empty span instead of throwing.
            var ready = (await process.StandardOutput.ReadLineAsync(timeout.Token)
                        .ConfigureAwait(false)).AsSpan().Trim();
            var prefix = RelaySpeech.ReadyLinePrefix.AsSpan();
            if (!ready.StartsWith(prefix, StringComparison.Ordinal)) throw new IOException();
            // Only the text after the prefix is parsed, and the default integer style allows
            // surrounding whitespace, so " 5123" gives 5123.
            var port = int.Parse(ready[prefix.Length..], CultureInfo.InvariantCulture);
            var endpoint = RelaySpeech.CreateEndpoint(
                RelaySpeech.DefaultLoopbackHost,
                port);

            // Keep stderr drained so an upstream worker failure cannot fill its
            // pipe and deadlock the relay.
            _ = process.StandardError.ReadToEndAsync();
            return new LocalSpeechRelay(process, endpoint);
        }
        catch (Exception exception) when (
            exception is FormatException or IOException or OperationCanceledException or Win32Exception)
        {
            // The process is null if the failure came before it was created. If py cannot be
            // launched, Start throws Win32Exception and Stop still disposes the process.
            Stop(process);
            return null;
        }
    }

    public void Dispose() => Stop(_process);

    private static void Stop(Process? process)
    {
        if (process is null) return;
        try
        {
            process.StandardInput.Close();
            // Closing stdin first gives the helper end of input. If it has not exited within 500
            // ms, it is killed.
            if (!process.WaitForExit(500)) process.Kill();
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or Win32Exception)
        {
            // The relay is best-effort and must never block SOLLERIA shutdown.
        }
        finally
        {
            process.Dispose();
        }
    }
}
