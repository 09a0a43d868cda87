using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace V2T
{
    /// <summary>
    /// Plays received voices on the Windows default output device. It uses a WASAPI shared-mode client, with NAudio's
    /// WDL resampler converting to the device's mix format. If that fails, it falls back to WinMM.
    /// <para>
    /// Each speaker's packets are buffered for a jitter window and released only once the window is full, so the
    /// playout has something to play from. The mixer then reads them on demand at the device's pace.
    /// </para>
    /// <para>The output route is watched. The output is reopened against the device Windows has now when the
    /// default device changes, when the output stops, or when the output has stopped taking audio. Each reopen is
    /// logged with its cause and its result. Stopping the player outright (the toggle off) does not count as a loss
    /// and does not trigger a reopen.</para>
    /// </summary>
    internal sealed class VoicePlayback : IDisposable
    {
        /// The jitter window: packets are buffered for this long before being played out. [voice] jitter_ms in the
        /// config, clamped.
        const int DefaultJitterMs = 200, MinJitterMs = 60, MaxJitterMs = 600;

        /// Extra held audio tolerated above the target before the excess is discarded.
        const int SlackMs = 150;

        /// A buffer found empty sooner than this after the last packet counts as a dry spell. A longer gap counts
        /// as the speaker pausing.
        const double TalkspurtGapMs = 400d;

        /// <summary>
        /// Guards _streams, the output chain and Ready. Start, Enqueue, Reopen, Dispose and the
        /// speaker queries all take it.
        /// </summary>
        readonly object _lock = new object();
        MixingSampleProvider _mixer;
        VolumeSampleProvider _gain;
        OutputTap _tap;
        IWavePlayer _out;            // shared mode, at the device's own mix format
        WaveFormat _format;          // mono float at the decoded sample rate
        /// <summary>
        /// Grows to the largest discard so far and never shrinks.
        /// </summary>
        byte[] _scratch = new byte[1024 * 16];

        readonly Dictionary<string, Stream> _streams = new Dictionary<string, Stream>(StringComparer.Ordinal);

        float _volume = 1f;          // 0..2, applied in the mixer
        int _jitterMs = DefaultJitterMs;

        // Where the output was opened, so it can be reopened against the current default device when Windows
        // switches it (or when the open one stops). Written in Start/OpenOutput, read by the watcher thread.
        int _latencyMs = 100;
        bool _preferWasapi = true;
        string _tapPath;
        string _outId;               // the opened WASAPI endpoint's ID, or "winmm"
        internal static volatile string OutputName = "";

        // Hooked on the opened output: stopping because the device went away, which is not our doing (we only stop it
        // on dispose, at which point it is detached first), so it signals the watcher rather than being invisible.
        volatile bool _outLost;
        /// <summary>
        /// Written by ReadClock on the audio thread and read by the watcher, always through
        /// Interlocked.
        /// </summary>
        long _lastReadTicks;         // Stopwatch time of the output's last read pass, for detecting a stopped device
        System.Threading.Thread _watch;
        volatile bool _stopWatch;
        const int StallMs = 2000;    // audio pulled from the chain less often than this is taken as stopped

        public bool Ready { get; private set; }

        public float Volume
        {
            get { return _volume; }
            set
            {
                // Clamped: 3 becomes 2 and -1 becomes 0. A reopened output picks up _volume again
                // in OpenOutput.
                _volume = Math.Max(0, Math.Min(2, value));
                if (_gain != null) _gain.Volume = _volume;   // MixingSampleProvider itself exposes no volume
            }
        }

        /// Open the output. Called once the player toggle is on. It is reopened when Windows switches the default
        /// device or the output stops, and calling it again while open does nothing.
        /// <paramref name="preferWasapi"/> and <paramref name="latencyMs"/> are the [voice] output_method and
        /// output_latency_ms config values. <paramref name="tapPath"/> is a .wav path that records everything
        /// written to the device; null turns recording off.
        public bool Start(int sampleRate, int latencyMs, int jitterMs, bool preferWasapi, string tapPath)
        {
            // Held across opening the output as well as its Ready flag: the watcher thread reopens it (Reopen) and must
            // not be able to do that while this is partway through or the two would open it twice and orphan one.
            lock (_lock)
            {
                // A second call returns true and ignores the new settings.
                if (Ready) return true;
                try
                {
                    // 0 or less means 200 ms. Otherwise clamped: 30 becomes 60 and 1000 becomes
                    // 600.
                    _jitterMs = ClampInt(jitterMs > 0 ? jitterMs : DefaultJitterMs, MinJitterMs, MaxJitterMs);
                    latencyMs = ClampInt(latencyMs, 20, 200);
                    _format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
                    _mixer = new MixingSampleProvider(_format) { ReadFully = true };   // silence rather than stalling
                    _latencyMs = latencyMs; _preferWasapi = preferWasapi; _tapPath = tapPath;

                    var how = OpenOutput(latencyMs, preferWasapi, tapPath);
                    // Cleanup also drops the mixer, so Ready stays false.
                    if (_out == null) { Cleanup(); return false; }

                    _out.Play();
                    // Stamped before Ready, so the watcher does not read the initial 0 as a stall
                    // of the whole uptime.
                    Interlocked.Exchange(ref _lastReadTicks, System.Diagnostics.Stopwatch.GetTimestamp());
                    Ready = true;
                    MelonLoader.MelonLogger.Msg("[voice] playback started (" + sampleRate + " Hz, " + how
                                                + ", " + _jitterMs + " ms jitter buffer)");
                    // Cleared so a player started again after Dispose gets a running watcher.
                    _stopWatch = false;
                    _watch = new System.Threading.Thread(WatchOutput);
                    _watch.IsBackground = true;
                    _watch.Name = "V2T voice output";
                    // The watcher makes Core Audio calls, so it runs in the MTA.
                    _watch.TrySetApartmentState(System.Threading.ApartmentState.MTA);
                    _watch.Start();
                    return true;
                }
                catch (Exception e)
                {
                    MelonLoader.MelonLogger.Error("[voice] playback failed to start: " + e.Message);
                    Cleanup();
                    return false;
                }
            }
        }

        /// Try WASAPI (at the device's own mix format) then WinMM; sets _out (null when neither exists). Returns a
        /// description of how it is set up. Caller holds _lock.
        string OpenOutput(int latencyMs, bool preferWasapi, string tapPath)
        {
            // A fresh gain stage over the same mixer on every open, so the speakers' queues
            // survive a reopen.
            _gain = new VolumeSampleProvider(_mixer) { Volume = _volume };

            if (preferWasapi)
            {
                try
                {
                    var device = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    var mix = device.AudioClient.MixFormat;   // what the device is configured for

                    // Resample up front with NAudio's WDL resampler rather than asking WASAPI to do it.
                    ISampleProvider feed = _gain;
                    // Example: voices decoded at 24000 Hz on a 48000 Hz device pass through the
                    // resampler. At equal rates it is skipped.
                    if (mix.SampleRate != _format.SampleRate)
                        feed = new WdlResamplingSampleProvider(feed, mix.SampleRate);
                    // The tap records the signal as it is handed to the device, after resampling and upmixing.
                    if (mix.Channels >= 2)
                        feed = new MonoToStereoSampleProvider(feed);
                    if (tapPath != null)
                    {
                        _tap = new OutputTap(feed, tapPath, 60);
                        feed = _tap;
                    }
                    // Every output path ends in a ReadClock, so the stall check works the same for
                    // WASAPI and WinMM.
                    feed = new ReadClock(feed, this);   // outermost: marks when the output actually pulls audio

                    // Shared mode, so the device stays available to the rest of the system.
                    var w = new WasapiOut(device, AudioClientShareMode.Shared, true, latencyMs);
                    // _out is set before Init so the catch below can dispose a half-built output.
                    _out = w;
                    w.Init(feed);
                    w.PlaybackStopped += OnOutputStopped;
                    _outId = device.ID;
                    OutputName = device.FriendlyName ?? "";
                    return "WASAPI " + latencyMs + " ms -> " + device.FriendlyName + " @ " + mix.SampleRate + " Hz";
                }
                catch (Exception we)
                {
                    MelonLoader.MelonLogger.Warning("[voice] WASAPI unavailable (" + we.Message + "), falling back to WinMM");
                    // The gain stage built above is reused by the WinMM path.
                    try { _out?.Dispose(); } catch { }
                    _out = null;
                }
            }

            try
            {
                ISampleProvider feed = _gain;
                if (tapPath != null)
                {
                    _tap = new OutputTap(feed, tapPath, 60);
                    feed = _tap;
                }
                feed = new ReadClock(feed, this);
                // The latency is spread over four buffers.
                var w = new WaveOutEvent { DesiredLatency = latencyMs, NumberOfBuffers = 4 };
                w.Init(feed);
                w.PlaybackStopped += OnOutputStopped;
                _out = w;
                _outId = "winmm";                   // Windows-chosen output device, not tracked by ID
                OutputName = "Windows default";
                return "WinMM " + latencyMs + " ms device buffer";
            }
            catch (Exception e)
            {
                MelonLoader.MelonLogger.Error("[voice] no usable output device: " + e.Message);
                _out = null;
                return "none";
            }
        }

        /// Feed a decoded chunk (mono int16 PCM at the playback sample rate) in for a given speaker.
        public void Enqueue(string speaker, byte[] pcm, int length)
        {
            // Chunks that arrive before Start or after Dispose are dropped without a sound.
            if (!Ready || pcm == null || length <= 0) return;
            lock (_lock)
            {
                Stream s;
                if (!_streams.TryGetValue(speaker, out s))
                {
                    // One stream per speaker, created on their first chunk. The jitter wrapper
                    // always returns a full count, so the mixer never drops it.
                    s = new Stream();
                    // 16-bit mono at the playback rate, matching the PCM handed in.
                    s.Buffer = new BufferedWaveProvider(new WaveFormat(_format.SampleRate, 16, 1))
                    {
                        // The overflow case (which would drop our own oldest unheard audio) is handled below by
                        // discarding to the target instead, so this stays the quiet safety net.
                        DiscardOnBufferOverflow = true,
                    };
                    // The mixer pulls from the jitter wrapper. The wrapper holds back the start of a talkspurt until
                    // the window is full, and pads short reads with silence.
                    s.Jitter = new JitterStream(s.Buffer, MsToBytes(_jitterMs));
                    _streams[speaker] = s;
                    try { _mixer.AddMixerInput(s.Jitter); }
                    catch (Exception e) { MelonLoader.MelonLogger.Error("[voice] AddMixerInput: " + e.Message); }
                    MelonLoader.MelonLogger.Msg("[voice] hearing " + speaker);
                }

                var now = DateTime.UtcNow;
                // Empty again less than 400 ms after the last chunk counts as dry. A longer gap is
                // the speaker pausing and is not counted.
                if (s.Buffer.BufferedBytes == 0 && s.LastAdd != default(DateTime)
                    && (now - s.LastAdd).TotalMilliseconds < TalkspurtGapMs)
                    s.Starves++;   // momentarily dry: a jitter/clock gap, not the speaker pausing (see TalkspurtGapMs)
                s.LastAdd = now;

                try
                {
                    s.Buffer.AddSamples(pcm, 0, length);
                    // If the speaker's clock runs faster than ours, the queue creeps upward; discard to the target
                    // plus slack rather than letting the buffered end grow without bound.
                    int target = MsToBytes(_jitterMs);
                    // Example at 48000 Hz: target 200 ms = 19200 bytes, slack 150 ms = 14400
                    // bytes. Above 33600 bytes held, the oldest audio is cut back to 19200.
                    if (s.Buffer.BufferedBytes > target + MsToBytes(SlackMs))
                    {
                        Discard(s.Buffer, s.Buffer.BufferedBytes - target);
                        s.Trims++;
                    }
                }
                catch { }
            }
        }

        void Discard(BufferedWaveProvider buf, int bytes)
        {
            if (_scratch.Length < bytes) _scratch = new byte[bytes];
            // Reading consumes the oldest bytes, which is how they are discarded.
            buf.Read(_scratch, 0, bytes);
        }

        /// <summary>
        /// Example: 48000 Hz, 200 ms gives 48000 × 2 × 200 / 1000 = 19200 bytes.
        /// </summary>
        int MsToBytes(int ms) { return _format.SampleRate * 2 /*bytes per sample*/ * ms / 1000; }

        static int ClampInt(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// Buffered audio per speaker, and how their jitter buffers are behaving, for the digest log line.
        public string DescribeBuffers()
        {
            lock (_lock)
            {
                if (_streams.Count == 0) return null;
                var sb = new System.Text.StringBuilder();
                foreach (var kv in _streams)
                {
                    var s = kv.Value;
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(VoiceNames.NameFor(kv.Key)).Append(' ')
                      .Append(s.Buffer.BufferedBytes * 1000 / (_format.SampleRate * 2)).Append("ms held");
                    var j = s.Jitter;
                    if (j != null && j.Reads > 0)
                        sb.Append(" [").Append(j.ShortReads).Append('/').Append(j.Reads)
                          .Append(" short reads, ").Append(j.ZeroSamples * 1000L / _format.SampleRate).Append("ms silence inserted]");
                    if (s.Starves > 0 || s.Trims > 0)
                        sb.Append(" (").Append(s.Starves).Append(" dry, ").Append(s.Trims).Append(" trims)");
                }
                return sb.ToString();
            }
        }

        /// The output tap's cadence accounting, for the digest; null when no tap is recording.
        public string OutputCadence() { return _tap != null ? _tap.Cadence() : null; }

        public bool IsSpeaking(string speaker)
        {
            lock (_lock)
            {
                Stream s;
                return _streams.TryGetValue(speaker, out s) && s.Buffer.BufferedBytes > 0;
            }
        }

        public string[] ActiveSpeakers()
        {
            lock (_lock)
            {
                var speaking = new List<string>();
                foreach (var kv in _streams)
                    if (kv.Value.Buffer.BufferedBytes > 0) speaking.Add(kv.Key);
                return speaking.ToArray();
            }
        }

        // The hook only flags it: doing the reopen from here would be from within the output's own callback.
        void OnOutputStopped(object sender, StoppedEventArgs e)
        {
            if (_stopWatch || !object.ReferenceEquals(sender, _out)) return;   // our own Stop, or an output already replaced
            _outLost = true;
            try { MelonLoader.MelonLogger.Msg("[voice] output stopped" + (e != null && e.Exception != null ? " (" + e.Exception.Message + ")" : "") + " - reopening"); }
            catch { }
        }

        /// Watches the output's route. It reopens the output (see <see cref="Reopen"/>) when the Windows default
        /// device changes, when the opened output stops, or when audio is no longer being pulled from it. It polls
        /// about once a second.
        void WatchOutput()
        {
            MMDeviceEnumerator en = null;
            try { en = new MMDeviceEnumerator(); } catch { }
            string lastFailure = null;
            while (!_stopWatch)
            {
                // Sleeps in 50 ms steps so a stop request is seen within about 50 ms, well inside
                // Dispose's 3 s wait.
                for (int i = 0; i < 1000 && !_stopWatch; i += 50) System.Threading.Thread.Sleep(50);
                if (_stopWatch || !Ready) continue;
                try
                {
                    string defId = null, defName = null;
                    // The default device is checked only on the WASAPI path. A WinMM output is
                    // never reopened for a default-device change.
                    if (en != null && _preferWasapi)
                    {
                        try
                        {
                            if (en.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                                using (var d = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) { defId = d.ID; defName = d.FriendlyName; }
                        }
                        catch { }   // a device change can make the query fail for a moment
                    }
                    // Stopwatch ticks to ms.
                    long stalledMs = (System.Diagnostics.Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastReadTicks))
                                     * 1000 / System.Diagnostics.Stopwatch.Frequency;

                    string reason = null;
                    // The first matching cause wins, and that is the one logged.
                    if (_out == null) reason = "no output open";
                    else if (_outLost) reason = "the output device stopped";
                    else if (stalledMs > StallMs) reason = "the output device stopped taking audio for " + (stalledMs / 1000.0).ToString("0.0") + " s";
                    else if (defId != null && _outId != null && _outId != "winmm" && defId != _outId)
                        reason = "Windows default output is now " + defName;

                    // A failed reopen leaves _out null, so the next pass tries again with "no
                    // output open".
                    if (reason != null) Reopen(reason, ref lastFailure);
                }
                catch (Exception e) { if (lastFailure != e.Message) { lastFailure = e.Message; MelonLoader.MelonLogger.Warning("[voice] output watcher: " + e.Message); } }
            }
            try { if (en != null) en.Dispose(); } catch { }
        }

        /// Retarget the output. The current output is torn down, while the mixer and the speakers' queues feeding
        /// it are kept. The output is then opened again against the default device. The cause and the result are
        /// logged.
        void Reopen(string reason, ref string lastFailure)
        {
            IWavePlayer stopped; OutputTap tap;
            lock (_lock)
            {
                // A null mixer means Cleanup has run and the player is stopped for good.
                if (_mixer == null) return;          // stopped for good while we were deciding
                stopped = _out; tap = _tap;
                _out = null; _tap = null;
            }
            // Outside the lock: Stop/Dispose can wait on the device's service thread, and the voice path
            // (Enqueue, ActiveSpeakers) takes the same lock.
            try { if (stopped != null) stopped.Stop(); } catch { }
            try { if (stopped != null) stopped.Dispose(); } catch { }
            try { if (tap != null) tap.Dispose(); } catch { }

            string how = null;
            lock (_lock)
            {
                if (_mixer == null) return;          // stopped while the old output was being closed
                // Cleared before opening, so a stop from the old output does not trigger a second
                // reopen.
                _outLost = false;
                how = OpenOutput(_latencyMs, _preferWasapi, _tapPath);
                if (_out != null)
                {
                    try { _out.Play(); }
                    catch (Exception e)
                    {
                        how = null;
                        try { _out.Dispose(); } catch { }
                        _out = null;
                        // Cleared so the next failure is logged.
                        lastFailure = null;
                        MelonLoader.MelonLogger.Warning("[voice] reopened output would not play: " + e.Message);
                    }
                    // A fresh stamp gives the new output the full 2 s before it can count as
                    // stalled.
                    Interlocked.Exchange(ref _lastReadTicks, System.Diagnostics.Stopwatch.GetTimestamp());
                }
            }
            if (_out != null)
            {
                lastFailure = null;
                MelonLoader.MelonLogger.Msg("[voice] output reopened (" + reason + "): " + how);
            }
            else if (lastFailure != reason)
            {
                lastFailure = reason;
                MelonLoader.MelonLogger.Warning("[voice] no output device right now (" + reason + "); retrying every second");
            }
        }

        void Cleanup()
        {
            try { _out?.Stop(); } catch { }
            try { _out?.Dispose(); } catch { }
            try { _tap?.Dispose(); } catch { }
            _out = null; _mixer = null; _gain = null; _tap = null;
            _streams.Clear();
            Ready = false;
        }

        public void Dispose()
        {
            _stopWatch = true;
            try { _watch?.Join(3000); } catch { }  // the watcher may be halfway through reopening; let it finish rather than race
            _watch = null;
            lock (_lock) { Cleanup(); }
        }

        // --- internals ---

        sealed class Stream
        {
            public BufferedWaveProvider Buffer;
            public JitterStream Jitter;
            public DateTime LastAdd;
            public int Starves;
            public int Trims;
        }

        /// One speaker's input to the mixer. It plays silence until the queue holds a full jitter window. After
        /// that it reads from the queue. A read that finds the queue short is padded with silence up to the full
        /// count, and the stream waits for a full window again.
        sealed class JitterStream : ISampleProvider
        {
            readonly BufferedWaveProvider _buf;
            readonly ISampleProvider _src;

            public JitterStream(BufferedWaveProvider buf, int primeBytes)
            {
                _buf = buf; _buf.ReadFully = false;   // reads may return whatever is buffered; the remainder is silence
                _src = buf.ToSampleProvider();
                _primeBytes = primeBytes;
            }
            readonly int _primeBytes;
            bool _primed;

            // Diagnostics for the digest.
            public long Reads, ShortReads, ZeroSamples, Reprimes;

            public WaveFormat WaveFormat { get { return _src.WaveFormat; } }

            public int Read(float[] buffer, int offset, int count)
            {
                Reads++;
                // Until the window has filled, play silence: this is the start of a talkspurt.
                if (!_primed)
                {
                    // Example: a 200 ms window at 48000 Hz needs 19200 bytes queued before
                    // anything plays.
                    if (_buf.BufferedBytes < _primeBytes) { Array.Clear(buffer, offset, count); return count; }
                    _primed = true;
                }
                int n = _src.Read(buffer, offset, count);
                if (n < count)
                {
                    // The shortfall becomes silence in this read.
                    Array.Clear(buffer, offset + n, count - n);
                    ShortReads++; ZeroSamples += (count - n);
                    // Wait for a full window again before resuming.
                    _primed = false; Reprimes++;
                }
                return count;   // always a full count, so the mixer keeps this input
            }
        }

        /// Stamps <see cref="_lastReadTicks"/> on every read the output pulls. When an output stops pulling, the
        /// stamp ages, and the watcher treats the output as stalled after two seconds.
        sealed class ReadClock : ISampleProvider
        {
            readonly ISampleProvider _src;
            readonly VoicePlayback _owner;

            public ReadClock(ISampleProvider src, VoicePlayback owner) { _src = src; _owner = owner; }

            public WaveFormat WaveFormat { get { return _src.WaveFormat; } }

            public int Read(float[] buffer, int offset, int count)
            {
                // Interlocked keeps the 64-bit stamp whole while the watcher thread reads it.
                Interlocked.Exchange(ref _owner._lastReadTicks, System.Diagnostics.Stopwatch.GetTimestamp());
                return _src.Read(buffer, offset, count);
            }
        }
    }
}
