/*
 * Reads how long a stored video runs, in seconds, through Windows Media Foundation. A file it
 * can't open or measure gives null, so the step shows no natural duration.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace SOLLERIA.App.Services;

internal static class VideoDuration
{
    public static double? Read(string path)
    {
        try
        {
            using var reader = new MediaFoundationReader(path);
            var seconds = reader.TotalTime.TotalSeconds;
            return seconds > 0 ? seconds : null;
        }
        catch (Exception error) when (error is COMException or IOException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
