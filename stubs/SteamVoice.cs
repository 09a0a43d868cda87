// Stand-in for Steam voice (Steamworks.NET's SteamUser voice calls as the game's Il2Cpp interop
// exposes them): the microphone is a 16-bit PCM WAV file the host names, heard at real-time pace
// from when recording starts. A "compressed" frame is "SVF1", its rate and sample count (int32
// each) and the 16-bit mono samples.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSteamworks
{
    public enum EVoiceResult
    {
        k_EVoiceResultOK, k_EVoiceResultNotInitialized, k_EVoiceResultNotRecording, k_EVoiceResultNoData,
        k_EVoiceResultBufferTooSmall, k_EVoiceResultDataCorrupted,
    }

    public static partial class SteamUser
    {
        /// <summary>The microphone: a WAV file (16-bit PCM, mono or stereo, any rate); none is silence.</summary>
        public static string MicrophoneWav;

        private const int NativeRate = 24000;
        private const int Header = 12;
        private static short[] _mic = Array.Empty<short>();
        private static Stopwatch _since;
        private static long _taken;

        public static void StartVoiceRecording()
        {
            _mic = MicrophoneWav != null && File.Exists(MicrophoneWav) ? ReadWav(MicrophoneWav) : Array.Empty<short>();
            _since = Stopwatch.StartNew();
            _taken = 0;
        }

        /// <summary>
        /// Recording ends at once here: GetVoice returns NotRecording straight away and any untaken
        /// samples are lost. Steam instead keeps recording briefly after this call, and GetVoice
        /// should be called until it returns k_EVoiceResultNotRecording.
        /// </summary>
        public static void StopVoiceRecording() => _since = null;

        public static uint GetVoiceOptimalSampleRate() => NativeRate;

        public static EVoiceResult GetAvailableVoice(out uint pcbCompressed)
        {
            pcbCompressed = 0;
            if (_since == null) return EVoiceResult.k_EVoiceResultNotRecording;
            long n = Available();
            if (n == 0) return EVoiceResult.k_EVoiceResultNoData;
            pcbCompressed = (uint)(Header + n * 2);
            return EVoiceResult.k_EVoiceResultOK;
        }

        public static EVoiceResult GetVoice(bool bWantCompressed, Il2CppStructArray<byte> pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten)
        {
            nBytesWritten = 0;
            if (_since == null) return EVoiceResult.k_EVoiceResultNotRecording;
            long n = Math.Min(Available(), ((long)cbDestBufferSize - Header) / 2);
            if (n <= 0) return Available() == 0 ? EVoiceResult.k_EVoiceResultNoData : EVoiceResult.k_EVoiceResultBufferTooSmall;
            var frame = new byte[Header + n * 2];
            Encoding.ASCII.GetBytes("SVF1").CopyTo(frame, 0);
            BitConverter.GetBytes(NativeRate).CopyTo(frame, 4);
            BitConverter.GetBytes((int)n).CopyTo(frame, 8);
            Buffer.BlockCopy(_mic, (int)_taken * 2, frame, Header, (int)n * 2);
            _taken += n;
            for (int i = 0; i < frame.Length; i++) pDestBuffer[i] = frame[i];
            nBytesWritten = (uint)frame.Length;
            return EVoiceResult.k_EVoiceResultOK;
        }

        public static EVoiceResult DecompressVoice(Il2CppStructArray<byte> pCompressed, uint cbCompressed, Il2CppStructArray<byte> pDestBuffer,
            uint cbDestBufferSize, out uint nBytesWritten, uint nDesiredSampleRate)
        {
            nBytesWritten = 0;
            var frame = new byte[cbCompressed];
            for (int i = 0; i < frame.Length; i++) frame[i] = pCompressed[i];
            if (frame.Length < Header || Encoding.ASCII.GetString(frame, 0, 4) != "SVF1") return EVoiceResult.k_EVoiceResultDataCorrupted;
            int rate = BitConverter.ToInt32(frame, 4), n = BitConverter.ToInt32(frame, 8);
            if (rate <= 0 || n < 0 || Header + (long)n * 2 != frame.Length) return EVoiceResult.k_EVoiceResultDataCorrupted;
            var samples = new short[n];
            Buffer.BlockCopy(frame, Header, samples, 0, n * 2);
            short[] pcm = Resample(samples, rate, (int)nDesiredSampleRate);
            nBytesWritten = (uint)(pcm.Length * 2);
            if (nBytesWritten > cbDestBufferSize) return EVoiceResult.k_EVoiceResultBufferTooSmall;
            for (int i = 0; i < pcm.Length; i++) { pDestBuffer[2 * i] = (byte)pcm[i]; pDestBuffer[2 * i + 1] = (byte)(pcm[i] >> 8); }
            return EVoiceResult.k_EVoiceResultOK;
        }

        // Samples heard since recording started and not yet taken.
        private static long Available() =>
            Math.Max(0, Math.Min(_mic.Length, (long)(_since.Elapsed.TotalSeconds * NativeRate)) - _taken);

        // The file's samples, channels mixed to mono, at NativeRate.
        private static short[] ReadWav(string path)
        {
            var r = new BinaryReader(File.OpenRead(path));
            using (r)
            {
                r.ReadBytes(12);
                int channels = 1, rate = NativeRate;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        r.ReadInt16();
                        channels = r.ReadInt16();
                        rate = r.ReadInt32();
                        r.ReadBytes(size - 8);
                    }
                    else if (id == "data")
                    {
                        int frames = Math.Min(size, (int)(r.BaseStream.Length - r.BaseStream.Position)) / (2 * channels);
                        var mono = new short[frames];
                        for (int f = 0; f < frames; f++)
                        {
                            int sum = 0;
                            for (int c = 0; c < channels; c++) sum += r.ReadInt16();
                            mono[f] = (short)(sum / channels);
                        }
                        return Resample(mono, rate, NativeRate);
                    }
                    else r.ReadBytes(size + (size & 1));
                }
            }
            return Array.Empty<short>();
        }

        private static short[] Resample(short[] s, int from, int to)
        {
            if (from == to || s.Length == 0) return s;
            var o = new short[(int)((long)s.Length * to / from)];
            for (int i = 0; i < o.Length; i++)
            {
                double p = (double)i * from / to;
                int a = (int)p;
                int b = Math.Min(a + 1, s.Length - 1);
                o[i] = (short)Math.Round(s[a] + (s[b] - s[a]) * (p - a));
            }
            return o;
        }
    }
}
