using System;
using MelonLoader;

namespace V2T
{
    /*
     * Reads the microphone DIRECTLY through WASAPI, bypassing Unity and Steam's voice processing.
     *
     * The captured audio is converted to mono 16-bit PCM at the requested rate before it is handed on.
     */
    internal sealed class VoiceLoopback : IDisposable
    {
        public string DeviceName { get; private set; } = "?";
        public bool Ready { get; private set; }

        /// <summary>
        /// Owns the capture device from Start until Dispose. NAudio raises DataAvailable, and so
        /// OnData, on its own capture thread, not on the caller's.
        /// </summary>
        private NAudio.CoreAudioApi.WasapiCapture _cap;
        private Action<byte[], int> _sink;
        private int _srcRate, _srcCh, _dstRate;

        // Linear-interpolation resampler state. WASAPI shared mode is usually 48 kHz but is NOT guaranteed to
        // be: many USB headsets run 44.1 kHz. Resampling keeps the output at the target rate regardless of the
        // device's mix rate.
        private double _phase;
        private float _prev;
        private bool _havePrev;
        /// <summary>
        /// OnData reads this on the capture thread and SetPassing writes it, so it is volatile.
        /// While it is false, packets are dropped whole and the device keeps running.
        /// </summary>
        private volatile bool _passing;

        // A device whose name contains `preferName` is used if there is one, otherwise the default capture
        // device. Returns false if the capture could not be started.
        public bool Start(int targetRate, Action<byte[], int> sink, string preferName)
        {
            try
            {
                var enumr = new NAudio.CoreAudioApi.MMDeviceEnumerator();

                NAudio.CoreAudioApi.MMDeviceCollection all =
                    enumr.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture,
                                                  NAudio.CoreAudioApi.DeviceState.Active);

                NAudio.CoreAudioApi.MMDevice dev = null;
                // The first match in enumeration order wins. With no name given, or no match, the
                // default Multimedia capture endpoint is used.
                if (!string.IsNullOrWhiteSpace(preferName))
                {
                    foreach (NAudio.CoreAudioApi.MMDevice d in all)
                    {
                        if (d.FriendlyName.IndexOf(preferName, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            dev = d;
                            break;
                        }
                    }
                    if (dev == null)
                        MelonLogger.Warning("[voice] no capture device matching \"" + preferName + "\", using the default");
                }
                dev ??= enumr.GetDefaultAudioEndpoint(
                    NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Multimedia);

                // Logged unconditionally so a bug report always shows which device was actually opened.
                foreach (NAudio.CoreAudioApi.MMDevice d in all)
                {
                    MelonLogger.Msg("[voice]   capture candidate: \"" + d.FriendlyName + "\""
                                    + (d.ID == dev.ID ? "   <- using this" : ""));
                }

                _sink = sink;
                _dstRate = targetRate;
                DeviceName = dev.FriendlyName;

                _cap = new NAudio.CoreAudioApi.WasapiCapture(dev);
                // The shared-mode mix format sets the rate, the channel count and the sample type.
                // OnData converts from whatever it turns out to be.
                _srcRate = _cap.WaveFormat.SampleRate;
                _srcCh = _cap.WaveFormat.Channels;
                _cap.DataAvailable += OnData;
                _cap.StartRecording();

                Ready = true;
                MelonLogger.Msg($"[voice] direct capture from \"{DeviceName}\" " +
                                $"({_srcRate} Hz {_srcCh}ch -> {_dstRate} Hz mono), no Steam processing");
                return true;
            }
            catch (Exception e) { MelonLogger.Error("[voice] direct capture failed: " + e.Message); Ready = false; return false; }
        }

        // Enable/disable without releasing the device, so reopening it never causes a pause.
        public void SetPassing(bool on)
        {
            if (on == _passing) return;
            // The reset happens before _passing turns true. With _havePrev false, a new run's
            // first sample interpolates from src[0], not from audio left over from an earlier run.
            if (on) { _phase = 0; _havePrev = false; }     // fresh resampler state on every open
            _passing = on;
        }

        private void OnData(object sender, NAudio.Wave.WaveInEventArgs e)
        {
            if (!_passing || _sink == null || e.BytesRecorded <= 0) return;

            try
            {
                var fmt = _cap.WaveFormat;
                int frames;
                float[] src;

                // Only 32-bit float and 16-bit integer formats are handled. A packet in any other
                // format is dropped.
                if (fmt.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat && fmt.BitsPerSample == 32)
                {
                    // Only the first channel of each interleaved frame is kept; channels are not
                    // mixed. The integer division drops a trailing partial frame.
                    frames = e.BytesRecorded / (4 * _srcCh);
                    src = new float[frames];
                    for (int i = 0; i < frames; i++) src[i] = BitConverter.ToSingle(e.Buffer, i * _srcCh * 4);
                }
                else if (fmt.BitsPerSample == 16)
                {
                    frames = e.BytesRecorded / (2 * _srcCh);
                    src = new float[frames];
                    for (int i = 0; i < frames; i++) src[i] = BitConverter.ToInt16(e.Buffer, i * _srcCh * 2) / 32768f;
                }
                else return;

                if (frames == 0) return;

                // --- Linear-interpolation resample src (_srcRate) -> mono int16 @ _dstRate -----------
                // Each output step advances `ratio` source frames (fractional). When ratio is exactly 1 (a
                // native-48 kHz device) the interpolation degenerates to a near pass-through.
                double ratio = (double)_srcRate / _dstRate;
                // Position p runs one sample behind src: p = 0 is the previous packet's last
                // sample and p = n is src[n-1]. That way interpolation never needs a sample from
                // after this packet. Example: 44.1 kHz into 48 kHz gives ratio 0.91875, and a
                // 441-frame packet at phase 0 gives ceil(441 / 0.91875) = 480 samples.
                int outCount = (int)Math.Ceiling((frames - _phase) / ratio);   // every step before `frames`, so the carried phase stays >= 0
                // When downsampling, a very small packet can fall entirely inside one step. Then
                // nothing is output and the phase moves back by the packet length.
                if (outCount <= 0) { _phase -= frames; return; }

                var pcm = new byte[outCount * 2];
                int oi = 0;

                for (int k = 0; k < outCount; k++)
                {
                    double pos = _phase + k * ratio;
                    int idx = (int)pos;
                    double frac = pos - idx;

                    // idx is at most frames - 1 here, so s1 always reads inside this packet.
                    float s0 = idx > 0 ? src[idx - 1] : (_havePrev ? _prev : src[0]);
                    float s1 = idx < frames ? src[idx] : src[frames - 1];
                    float v = (float)(s0 + (s1 - s0) * frac);

                    // The clamp stops the cast to short from wrapping a loud sample to the
                    // opposite sign.
                    if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
                    short s = (short)(v * 32767f);
                    // Written little-endian, low byte first.
                    pcm[oi++] = (byte)(s & 0xFF);
                    pcm[oi++] = (byte)((s >> 8) & 0xFF);
                }

                // The result lies in [0, ratio), because outCount is the smallest count that
                // reaches frames. In the 441-frame example it is 480 * 0.91875 - 441 = 0.
                _phase = _phase + outCount * ratio - frames;   // carry the fractional remainder to the next packet
                _prev = src[frames - 1];
                _havePrev = true;
                _sink(pcm, pcm.Length);
            }
            catch (Exception ex) { MelonLogger.Error("[voice] direct capture: " + ex.Message); }
        }

        public void Dispose()
        {
            // Each step has its own try, so a failed stop still releases the device.
            try { _cap?.StopRecording(); } catch { }
            try { _cap?.Dispose(); } catch { }
            _cap = null;
            Ready = false;
        }
    }
}
