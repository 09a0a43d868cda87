using System;
using System.Diagnostics;
using System.IO;
using MelonLoader;
using NAudio.Wave;

namespace V2T;

/// Records the translated audio the game is about to send to your microphone, so it can
/// be listened to. `Read()` only copies samples into memory, up to a cap, and the file
/// is written when the tap is disposed: a read callback that touched the disk could miss
/// its own deadline.
internal sealed class OutputTap : ISampleProvider, IDisposable
{
    private readonly ISampleProvider _src;
    private readonly string _path;
    private readonly int _capBytes;
    private readonly MemoryStream _mem = new();
    private readonly object _lock = new();
    private byte[] _scratch = new byte[8192];

    // How the engine is reading us, so a drop can be blamed on something instead of guessed at.
    private long _lastRead;
    /// <summary>
    /// Guarded by _stat rather than _lock, so Cadence never waits for sample copying.
    /// </summary>
    private long _reads, _lateReads;
    private double _sumMs, _maxMs;
    private readonly object _stat = new();

    public OutputTap(ISampleProvider src, string path, int seconds)
    {
        _src = src;
        _path = path;
        // Bytes of 16-bit PCM, e.g. 48000 Hz × 2 channels × 2 bytes × 10 s = 1,920,000.
        _capBytes = src.WaveFormat.SampleRate * src.WaveFormat.Channels * 2 * seconds;
        MelonLogger.Msg($"[voice] output tap armed, up to {seconds}s -> {path}");
    }

    public WaveFormat WaveFormat => _src.WaveFormat;

    /// How often the engine has been calling us back since the last call; resets the
    /// counts. Null when there have been no reads.
    public string Cadence()
    {
        lock (_stat)
        {
            if (_reads == 0)
            {
                return null;
            }
            string s = $"{_sumMs / _reads:F1} ms mean, {_maxMs:F1} ms worst, {_lateReads}/{_reads} late over {_reads} reads";
            _reads = _lateReads = 0;
            _sumMs = _maxMs = 0;
            return s;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        long now = Stopwatch.GetTimestamp();
        lock (_stat)
        {
            // The first read has nothing to measure against, so it only sets the timestamp.
            if (_lastRead != 0)
            {
                double ms = (now - _lastRead) * 1000.0 / Stopwatch.Frequency;
                _reads++; _sumMs += ms;
                if (ms > _maxMs) { _maxMs = ms; }
                if (ms > 40) { _lateReads++; }  // one 20 ms buffer plus room for some jitter
            }
            _lastRead = now;
        }
        int n = _src.Read(buffer, offset, count);
        if (n <= 0)
        {
            return n;
        }
        lock (_lock)
        {
            // Checked before writing, so the stream can end up to one read's worth (n × 2 bytes)
            // over the cap.
            if (_mem.Length >= _capBytes)
            {
                return n;
            }
            int need = n * 2;
            if (_scratch.Length < need)
            {
                // The scratch buffer only grows; later smaller reads reuse it.
                _scratch = new byte[need];
            }
            for (int i = 0; i < n; i++)
            {
                // Clamp on the float so out-of-range samples do not wrap when cast to short.
                float f = buffer[offset + i];
                if (f > 1f) { f = 1f; }
                else if (f < -1f) { f = -1f; }
                // Scaling by 32767 maps -1 to -32767, so -32768 is never produced.
                short s = (short)(f * 32767f);
                // Each sample is written as little-endian 16-bit.
                _scratch[i * 2]     = (byte)(s & 0xFF);
                _scratch[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            _mem.Write(_scratch, 0, need);
        }
        return n;
    }

    public void Dispose()
    {
        byte[] data;
        lock (_lock)
        {
            // Only the copy is taken under the lock; the file is written outside it.
            data = _mem.ToArray();
        }
        if (data.Length == 0)
        {
            // Nothing was recorded, so no file is created.
            return;
        }
        try
        {
            var fmt = _src.WaveFormat;
            using var d = new WavDump(_path, fmt.SampleRate, fmt.Channels);
            d.Write(data, data.Length);
            // The count covers every channel, since each sample takes 2 bytes.
            MelonLogger.Msg($"[voice] output tap wrote {data.Length / 2} samples to {_path}");
        }
        catch (Exception e)
        {
            MelonLogger.Error($"[voice] output tap: {e.Message}");
        }
    }
}
