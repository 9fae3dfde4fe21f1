/*
 * Enumerates active audio render endpoints, checks that one can be opened, and plays WAV or MP3
 * bytes on it through WASAPI shared mode on a dedicated worker thread. PlayAsync limits concurrent
 * playbacks with a shared counter, then waits in two phases: a startup window of at most 5 s for
 * the worker to report that playback began, then the caller's timeout plus a grace period. The
 * worker reports its outcome through a TaskCompletionSource. Device-removal COM codes become
 * RelaySpeechOutputUnavailableException and other failures become RelaySpeechException; on
 * cancellation or timeout the worker's stop token is signalled and the caller waits briefly for it
 * to end.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SOLLERIA.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SOLLERIA.App.Services;

internal static class RelaySpeechOutput
{
    /// <summary>
    /// Used twice: as extra time past the caller's timeout once playback has started, and as the
    /// wait for the worker after stop is signalled.
    /// </summary>
    private static readonly TimeSpan TeardownGrace = TimeSpan.FromSeconds(3);
    private const int LatencyMilliseconds = 80;
    /// <summary>
    /// Endpoints past this count are disposed without being listed; the cap applies in enumeration
    /// order, before sorting.
    /// </summary>
    private const int MaxDevices = 64;
    /// <summary>
    /// activeWorkers is raised per accepted PlayAsync call and lowered only when that worker thread
    /// exits or fails to start, so a worker still blocked keeps its slot.
    /// </summary>
    private const int MaxActiveWorkers = 4;
    /// <summary>
    /// These two HRESULTs are the codes IsDeviceGone treats as a removed or invalid device.
    /// </summary>
    private const int DeviceInvalidated = unchecked((int)0x88890004);
    private const int ElementNotFound = unchecked((int)0x80070490);
    private static int activeWorkers;


    /// <summary>
    /// Each endpoint's ID and name are read and the endpoint disposed; the list is sorted by name,
    /// ignoring case, and the default device's name is read separately.
    /// </summary>
    public static SpeechOutputInventory ListDevices()
    {
        using MMDeviceEnumerator enumerator = new();
        List<SpeechOutputDevice> devices = [];

        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                if (devices.Count < MaxDevices)
                    devices.Add(new SpeechOutputDevice(device.ID, ReadName(device)));
            }
        }

        devices.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name));
        return new SpeechOutputInventory(devices, ReadDefaultName(enumerator));
    }

    /// <summary>
    /// Opens the endpoint and disposes it at once; a null or empty id means the default multimedia
    /// endpoint, and OpenActive rejects ids that are not active render devices.
    /// </summary>
    public static void EnsureAvailable(string deviceId)
    {
        try
        {
            using MMDeviceEnumerator enumerator = new();
            using MMDevice _ = string.IsNullOrEmpty(deviceId)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : OpenActive(enumerator, deviceId);
        }
        catch (COMException exception) when (IsDeviceGone(exception)) { throw new RelaySpeechOutputUnavailableException(); }
        catch (COMException) { throw new RelaySpeechException(); }
    }

    public static async Task PlayAsync(
        byte[] audio,
        double volume,
        string deviceId,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        double ratio = 1)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Incrementing before comparing means two racing callers can't both take the last slot;
        // for example, with four running, the fifth call raises the count to 5, undoes it and
        // throws.
        if (Interlocked.Increment(ref activeWorkers) > MaxActiveWorkers)
        {
            Interlocked.Decrement(ref activeWorkers);
            throw new RelaySpeechException();
        }
        // A separate source lets timeouts, not only the caller's token, stop the worker.
        CancellationTokenSource stop = new();
        TaskCompletionSource finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Out-of-range volume is clamped, e.g. 1.5 becomes 1 and -0.2 becomes 0.
        float gain = (float)Math.Clamp(volume, 0, 1);
        // The worker turns every outcome into a state of finished: cancelled, unavailable device,
        // or RelaySpeechException for anything else.
        Thread worker = new(() =>
        {
            try
            {
                PlayOnWorker(audio, gain, deviceId, timeout, stop.Token, started, ratio);
                finished.TrySetResult();
            }
            catch (OperationCanceledException) { finished.TrySetCanceled(); }
            catch (RelaySpeechOutputUnavailableException exception) { finished.TrySetException(exception); }
            catch (COMException exception) when (IsDeviceGone(exception))
            {
                finished.TrySetException(new RelaySpeechOutputUnavailableException());
            }
            catch (Exception)
            {
                finished.TrySetException(new RelaySpeechException());
            }
            finally { Interlocked.Decrement(ref activeWorkers); }
        })
        { IsBackground = true, Name = "SOLLERIA speech output" };
        worker.SetApartmentState(ApartmentState.MTA);
        try
        {
            worker.Start();
        }
        catch (Exception exception) when (exception is ThreadStartException or OutOfMemoryException)
        {
            Interlocked.Decrement(ref activeWorkers);
            throw new RelaySpeechException();
        }
        // Completes when the caller cancels, after first signalling the worker to stop.
        TaskCompletionSource cancelled = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(() =>
        {
            stop.Cancel();
            cancelled.TrySetResult();
        });

        using CancellationTokenSource teardownCancellation = new();
        // The finally cancels any Task.Delay still pending, whichever branch completed.
        try
        {
            // The startup window is the smaller of timeout and 5 s, e.g. 2 s stays 2 s and 30 s
            // becomes 5 s.
            TimeSpan startupTimeout = timeout < TimeSpan.FromSeconds(5) ? timeout : TimeSpan.FromSeconds(5);
            Task first = await Task.WhenAny(
                finished.Task,
                cancelled.Task,
                started.Task,
                Task.Delay(startupTimeout,
                teardownCancellation.Token)).ConfigureAwait(false);
            Task completion = first;
            // Only after a confirmed start does the full wait apply: timeout plus grace, e.g. 30 s
            // becomes 33 s.
            if (first == started.Task)
            {
                completion = await Task.WhenAny(
                    finished.Task,
                    cancelled.Task,
                    Task.Delay(timeout + TeardownGrace, teardownCancellation.Token)).ConfigureAwait(false);
            }
            // Reached on cancellation or either timeout; the worker's slot stays counted until it
            // actually exits.
            if (completion != finished.Task)
            {
                stop.Cancel();
                // Bounded cleanup capacity remains reserved while this suspected native call completes.
                await Task.WhenAny(finished.Task, Task.Delay(TeardownGrace, teardownCancellation.Token));
            }
            // Caller cancellation wins and surfaces as OperationCanceledException even if playback
            // also finished.
            cancellationToken.ThrowIfCancellationRequested();
            // A worker still running after the grace period is reported as a failure without
            // further waiting.
            if (!finished.Task.IsCompleted) throw new RelaySpeechException();
        }
        finally { teardownCancellation.Cancel(); }

        // A worker cancelled only by the internal stop, as after a timeout, surfaces as
        // RelaySpeechException.
        try { await finished.Task.ConfigureAwait(false); }
        catch (OperationCanceledException) { throw new RelaySpeechException(); }
    }

    /// <summary>
    /// Picks a WAV reader when RelaySpeech.IsWav accepts the bytes and an MP3 reader otherwise,
    /// applies gain through a sample provider, and blocks until playback stops, times out or is
    /// cancelled.
    /// </summary>
    private static void PlayOnWorker(
        byte[] audio,
        float gain,
        string deviceId,
        TimeSpan timeout,
        CancellationToken stop,
        TaskCompletionSource started,
        double ratio)
    {
        using MMDeviceEnumerator enumerator = new();
        using MMDevice device = string.IsNullOrEmpty(deviceId)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : OpenActive(enumerator, deviceId);
        using MemoryStream input = new(audio, writable: false);
        using NAudio.Wave.WaveStream reader = RelaySpeech.IsWav(audio)
            ? new NAudio.Wave.WaveFileReader(input)
            : new NAudio.Wave.Mp3FileReader(input);
        VolumeSampleProvider volume = new(reader.ToSampleProvider()) { Volume = gain };
        using ManualResetEventSlim stopped = new(false);
        // Written by the PlaybackStopped handler on another thread, hence the Volatile reads and
        // writes.
        Exception? failure = null;
        using WasapiOut output = new(device, AudioClientShareMode.Shared, true, LatencyMilliseconds);
        output.PlaybackStopped += (_, args) =>
        {
            Volatile.Write(ref failure, args.Exception);
            stopped.Set();
        };
        // A ratio other than 1 plays the samples at a scaled rate, which WASAPI resamples.
        output.Init((ratio == 1 ? (ISampleProvider)volume : new PacedSampleProvider(volume, (int)Math.Round(volume.WaveFormat.SampleRate * ratio))).ToWaveProvider());
        // Checked after Init and before Play, so a stop during device setup never starts audio.
        stop.ThrowIfCancellationRequested();
        output.Play();
        // Signalled only after Play returns, which moves PlayAsync to its longer wait.
        started.TrySetResult();
        // A 10 s clip with a 30 s timeout waits at most 14 s; a zero-length clip or one longer
        // than the timeout allows waiting until the timeout.
        TimeSpan audioDuration = reader.TotalTime / ratio + TimeSpan.FromSeconds(4);
        TimeSpan maximumWait = audioDuration < timeout && reader.TotalTime > TimeSpan.Zero
            ? audioDuration
            : timeout;
        // False means the wait expired; a signalled stop throws OperationCanceledException from
        // Wait instead.
        if (!stopped.Wait(maximumWait, stop))
            throw new RelaySpeechException();
        if (Volatile.Read(ref failure) is { } error)
        {
            if (error is COMException exception && IsDeviceGone(exception))
                throw new RelaySpeechOutputUnavailableException();
            throw new RelaySpeechException();
        }
    }

    /// <summary>
    /// Disposes the device before throwing when it is not an active render endpoint.
    /// </summary>
    private static MMDevice OpenActive(MMDeviceEnumerator enumerator, string deviceId)
    {
        MMDevice device = enumerator.GetDevice(deviceId);
        if (device.State == DeviceState.Active && device.DataFlow == DataFlow.Render) return device;
        device.Dispose();
        throw new RelaySpeechOutputUnavailableException();
    }

    private static bool IsDeviceGone(COMException exception) =>
        exception.HResult is ElementNotFound or DeviceInvalidated;

    /// <summary>
    /// Falls back to the device ID when the friendly name can't be read.
    /// </summary>
    private static string ReadName(MMDevice device)
    {
        try { return device.FriendlyName; }
        catch (COMException) { return device.ID; }
    }

    /// <summary>
    /// Returns an empty string when there is no default endpoint or it can't be queried.
    /// </summary>
    private static string ReadDefaultName(MMDeviceEnumerator enumerator)
    {
        try
        {
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                return string.Empty;
            using MMDevice device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.FriendlyName;
        }
        catch (COMException) { return string.Empty; }
    }
}

/// <summary>The same samples announced at another rate, so they play faster or slower.</summary>
internal sealed class PacedSampleProvider(ISampleProvider source, int rate) : ISampleProvider
{
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, source.WaveFormat.Channels);
    public int Read(Span<float> buffer) => source.Read(buffer);
}

/// <summary>An active audio output: its endpoint id and friendly name.</summary>
public sealed record SpeechOutputDevice(string Id, string Name);

/// <summary>The listed outputs, sorted by name, and the name of the system's default output.</summary>
public sealed record SpeechOutputInventory(IReadOnlyList<SpeechOutputDevice> Devices, string DefaultName);
