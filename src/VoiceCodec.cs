using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSteamworks;
using MelonLoader;

namespace V2T
{
    /// <summary>
    /// Steam voice: the microphone captured and compressed by Steam, and received frames
    /// decompressed to 16-bit mono PCM at SampleRate.
    /// </summary>
    internal static class VoiceCodec
    {
        private static bool _ready, _warned;
        private static Il2CppStructArray<byte> _out, _in, _pcm;
        // Steam's complaints since the last Stats, by what it said.
        private static readonly Dictionary<string, int> _trouble = new Dictionary<string, int>();

        public static uint SampleRate { get; private set; }
        public static bool IsRecording { get; private set; }

        /// <summary>Opens Steam voice; false while Steam cannot give it yet.</summary>
        public static bool Init(bool quiet)
        {
            if (_ready) return true;
            try
            {
                uint rate = SteamUser.GetVoiceOptimalSampleRate();
                if (rate == 0) return false;
                SampleRate = rate;
                _out = new Il2CppStructArray<byte>(8192);
                _in = new Il2CppStructArray<byte>(8192);
                _pcm = new Il2CppStructArray<byte>(rate * 2);
                _ready = true;
                MelonLogger.Msg("[voice] Steam voice ready, " + rate + " Hz");
                return true;
            }
            catch (Exception ex)
            {
                if (!quiet && !_warned) { MelonLogger.Warning("[voice] Steam voice not available yet: " + ex.Message); _warned = true; }
                return false;
            }
        }

        public static bool EnsureInit() => Init(true);

        public static void StartRecording()
        {
            if (!_ready || IsRecording) return;
            SteamUser.StartVoiceRecording();
            IsRecording = true;
        }

        public static void StopRecording()
        {
            if (!IsRecording) return;
            SteamUser.StopVoiceRecording();
            IsRecording = false;
        }

        /// <summary>The next compressed frame from the microphone; null when there is none.</summary>
        public static byte[] ReadCompressed()
        {
            if (!IsRecording) return null;
            EVoiceResult r = SteamUser.GetAvailableVoice(out uint size);
            if (r == EVoiceResult.k_EVoiceResultOK && size > _out.Length) _out = new Il2CppStructArray<byte>(size);
            if (r == EVoiceResult.k_EVoiceResultOK) r = SteamUser.GetVoice(true, _out, (uint)_out.Length, out size);
            if (r != EVoiceResult.k_EVoiceResultOK) { Note(r, "reading"); return null; }
            return Copy(_out, (int)size);
        }

        /// <summary>One received frame as PCM at SampleRate; null when Steam could not decode it.</summary>
        public static byte[] Decompress(byte[] data, int length)
        {
            if (!_ready || data == null || length <= 0) return null;
            if (length > _in.Length) _in = new Il2CppStructArray<byte>(length);
            for (int i = 0; i < length; i++) _in[i] = data[i];
            EVoiceResult r = SteamUser.DecompressVoice(_in, (uint)length, _pcm, (uint)_pcm.Length, out uint written, SampleRate);
            if (r == EVoiceResult.k_EVoiceResultBufferTooSmall)
            {
                _pcm = new Il2CppStructArray<byte>(written);
                r = SteamUser.DecompressVoice(_in, (uint)length, _pcm, (uint)_pcm.Length, out written, SampleRate);
            }
            if (r != EVoiceResult.k_EVoiceResultOK) { Note(r, "decoding"); return null; }
            return Copy(_pcm, (int)written);
        }

        /// <summary>What went wrong with the microphone or the decoder since last asked; null when nothing.</summary>
        public static string Stats()
        {
            if (_trouble.Count == 0) return null;
            string s = "Steam voice: " + string.Join(", ", _trouble.Select(kv => kv.Key + " x" + kv.Value));
            _trouble.Clear();
            return s;
        }

        // No data is the normal answer between words.
        private static void Note(EVoiceResult r, string what)
        {
            if (r == EVoiceResult.k_EVoiceResultNoData) return;
            string key = what + " " + r.ToString().Replace("k_EVoiceResult", "");
            _trouble[key] = _trouble.TryGetValue(key, out int n) ? n + 1 : 1;
        }

        private static byte[] Copy(Il2CppStructArray<byte> from, int length)
        {
            var b = new byte[length];
            for (int i = 0; i < length; i++) b[i] = from[i];
            return b;
        }
    }
}
