using System;
using System.IO;

namespace V2T
{
    /// <summary>
    /// Dumps PCM to a .wav on disk, for proving whether the audio is corrupt or
    /// whether playback is broken. Writes valid PCM16 MONO RIFF as it goes, patching
    /// the header sizes periodically so a crash still leaves a playable file.
    ///
    /// Mono, not mic+meeting, on purpose: two channels of unrelated signals played
    /// through one output are indistinguishable from tearing, and a clean file that
    /// sounds terrible would convict the player when it was this file.
    /// </summary>
    internal sealed class WavDump : System.IDisposable
    {
        private FileStream _fs;
        private int _dataBytes;
        private int _writes;
        private readonly short _channels;

        public WavDump(string path, int sampleRate, int channels = 1)
        {
            // Fewer than one channel is raised to one so the header stays valid.
            _channels = (short)System.Math.Max(1, channels);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
                WriteHeader(sampleRate);
                MelonLoader.MelonLogger.Msg("[voice] dumping audio to " + path);
            }
            catch (System.Exception e)
            {
                MelonLoader.MelonLogger.Error("[voice] could not open " + path + ": " + e.Message);
                // With no stream, Write and Dispose do nothing, so a failed open never throws into
                // the caller.
                _fs = null;
            }
        }

        private void WriteHeader(int rate)
        {
            short bits = 16, fmt = 1;
            short ch = _channels;
            // For example, 48,000 Hz mono gives 48,000 × 1 × 2 = 96,000 bytes/s and a block align
            // of 2.
            int bytesPerSec = rate * ch * (bits / 8);
            Ascii("RIFF"); I32(0);          // chunk size, patched
            Ascii("WAVE");
            Ascii("fmt "); I32(16); I16(fmt); I16(ch);
            I32(rate); I32(bytesPerSec); I16((short)(ch * (bits / 8))); I16(bits);
            Ascii("data"); I32(0);          // data size, patched
        }

        public void Write(byte[] pcm, int length)
        {
            if (_fs == null || pcm == null || length <= 0) return;
            // Sizes are patched on every 16th write. A crash loses only the declared length of
            // audio written since the last patch.
            try { _fs.Write(pcm, 0, length); _dataBytes += length; if ((++_writes & 15) == 0) Patch(); }
            catch { }
        }

        private void Patch()
        {
            try
            {
                long pos = _fs.Position;
                // The header is 44 bytes. The RIFF size at offset 4 is file length minus 8 (36 +
                // data), and the data size is at offset 40.
                _fs.Seek(4, SeekOrigin.Begin); I32(36 + _dataBytes);
                _fs.Seek(40, SeekOrigin.Begin); I32(_dataBytes);
                // Back to the end so the next Write appends. The flush puts the patched sizes on
                // disk.
                _fs.Seek(pos, SeekOrigin.Begin); _fs.Flush();
            }
            catch { }
        }

        private void Ascii(string s)
        {
            foreach (char c in s) _fs.WriteByte((byte)c);
        }

        /// <summary>
        /// Little-endian, as RIFF requires.
        /// </summary>
        private void I32(int v) { _fs.WriteByte((byte)v); _fs.WriteByte((byte)(v >> 8)); _fs.WriteByte((byte)(v >> 16)); _fs.WriteByte((byte)(v >> 24)); }
        private void I16(short v) { _fs.WriteByte((byte)v); _fs.WriteByte((byte)(v >> 8)); }

        public void Dispose()
        {
            if (_fs == null) return;
            try { Patch(); _fs.Dispose(); } catch { }
            _fs = null;
        }
    }
}
