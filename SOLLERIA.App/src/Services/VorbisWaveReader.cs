/*
 * Reads an Ogg Vorbis file as a NAudio WaveStream of 32-bit float samples, decoded by NVorbis, so
 * .ogg sounds open the same way as the files AudioFileReader reads.
 */
using NAudio.Wave;
using NVorbis;

namespace SOLLERIA.App.Services;

internal sealed class VorbisWaveReader : WaveStream
{
    private readonly VorbisReader _reader;
    private float[] _samples = [];

    public VorbisWaveReader(string file)
    {
        _reader = new VorbisReader(file);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    /// <summary>Bytes of all frames: samples per channel times the size of one frame.</summary>
    public override long Length => _reader.TotalSamples * WaveFormat.BlockAlign;

    public override long Position
    {
        get => _reader.SamplePosition * WaveFormat.BlockAlign;
        set => _reader.SamplePosition = value / WaveFormat.BlockAlign;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Only whole frames are read, so the decoder always gets a multiple of the channel count.
        var wanted = count / WaveFormat.BlockAlign * _reader.Channels;
        if (_samples.Length < wanted) _samples = new float[wanted];
        var read = _reader.ReadSamples(_samples, 0, wanted);
        Buffer.BlockCopy(_samples, 0, buffer, offset, read * sizeof(float));
        return read * sizeof(float);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}
