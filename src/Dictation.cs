using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MelonLoader;
using NAudio.Wave;
using UnityEngine;
using Whisper.net;

namespace V2T
{
    /// <summary>
    /// Speech to text. The microphone is recorded all the time (16 kHz mono) into a short ring,
    /// so an utterance starts PreRollMs before the talk key went down (or before voice activation
    /// heard speech). It ends TailMs after the release, whisper transcribes it on a worker thread,
    /// and the words go to the game's chat as your own message. All Hud calls are made on the
    /// game's thread: the worker hands its results back through a queue.
    /// </summary>
    internal sealed class Dictation
    {
        private const int Rate = 16000;
        private const float Silence = 0.005f;   // the Hud's SilenceFloor: below it the mic heard nothing

        private readonly object _lock = new object();
        /// <summary>
        /// The one-slot ring keeps OnData's indexing valid until Start sizes the real ring.
        /// </summary>
        private float[] _ring = new float[1];
        private int _ringAt, _ringFill;
        private List<float> _utt;               // the utterance being recorded, null between them
        private int _maxSamples, _afterRelease = -1;   // samples captured since the release, -1 before it
        private float _peak, _lastPeak;
        private bool _fresh;

        private volatile string _mic;
        private string _modelDir;

        private bool _open, _toText, _capped;
        private float _pressedAt, _releasedAt = -1f;
        private int _utterance, _previewedAt, _busy;
        private bool _previewing;
        private float _floorDb = float.NaN, _speechAt = -100f;
        private List<string> _names;

        private readonly BlockingCollection<Job> _jobs = new BlockingCollection<Job>();
        private readonly ConcurrentQueue<Action> _done = new ConcurrentQueue<Action>();
        private readonly Dictionary<string, WhisperFactory> _models = new Dictionary<string, WhisperFactory>();
        private WaveInEvent _wave;

        private sealed class Job
        {
            public int Utterance;
            public bool Final;
            public float[] Audio;
            public string Model, Language, Prompt;
            public bool Translate;
            public List<string> Names;
            public string Text, Error;
        }

        /// <summary>The microphone being recorded; null until it is open.</summary>
        public string MicName => _mic;

        /// <summary>Opens the microphone on a thread of its own and starts the whisper worker.
        /// Models are read from modelDir, the one for the current language at once.</summary>
        public void Start(string modelDir)
        {
            _modelDir = modelDir;
            // For example, PreRollMs 500 gives 8000 samples. Max(1, …) keeps the modulo in OnData
            // away from zero.
            _ring = new float[Math.Max(1, Prefs.PreRollMs.Value * Rate / 1000)];
            new Thread(OpenMic) { IsBackground = true, Name = "V2T microphone" }.Start();
            new Thread(Work) { IsBackground = true, Name = "V2T whisper", Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
            string first = ModelFor(Languages.Current);
            if (!string.IsNullOrWhiteSpace(first) && File.Exists(Path.Combine(modelDir, first)))
                _jobs.Add(new Job { Model = Path.Combine(modelDir, first) });
            else
                MelonLogger.Warning("[stt] no speech model " + first + " in " + modelDir);
        }

        private void OpenMic()
        {
            try
            {
                // 16-bit mono at 16 kHz with 50 ms buffers is about 800 samples, or 1600 bytes,
                // per callback.
                var wave = new WaveInEvent { WaveFormat = new WaveFormat(Rate, 16, 1), BufferMilliseconds = 50 };
                wave.DataAvailable += OnData;
                wave.StartRecording();
                // _wave is set only after recording started, so Stop never touches a device that
                // failed to open.
                _wave = wave;
                _mic = WaveInEvent.GetCapabilities(wave.DeviceNumber).ProductName;
                Hud.SetDevice(_mic);
                MelonLogger.Msg("[stt] recording from " + _mic);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[stt] the microphone could not be opened: " + ex.Message);
            }
        }

        // The capture thread: into the pre-roll ring, and into the utterance while one is open.
        private void OnData(object sender, WaveInEventArgs e)
        {
            lock (_lock)
            {
                _fresh = true;
                // Samples are whole byte pairs; an odd trailing byte is skipped.
                for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                {
                    // Little-endian signed 16-bit scaled to [-1, 1). For example, 0x8000 gives -1
                    // and 0x4000 gives 0.5.
                    float v = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8)) / 32768f;
                    if (Math.Abs(v) > _peak) _peak = Math.Abs(v);
                    _ring[_ringAt] = v;
                    _ringAt = (_ringAt + 1) % _ring.Length;
                    if (_ringFill < _ring.Length) _ringFill++;
                    // Samples past _maxSamples are dropped, and the tail counter counts only the
                    // samples kept.
                    if (_utt != null && _utt.Count < _maxSamples)
                    {
                        _utt.Add(v);
                        if (_afterRelease >= 0) _afterRelease++;
                    }
                }
            }
        }

        /// <summary>
        /// Once a frame. keyDown is the talk key as the player holds it; in voice activated mode
        /// speech opens and closes the utterance instead. Returns whether you are talking now.
        /// </summary>
        public bool Update(bool keyDown)
        {
            float now = Time.unscaledTime;
            float peak;
            lock (_lock)
            {
                // The peak is taken since the last frame that had new data, then reset for the
                // next frame.
                if (_fresh) { _lastPeak = _peak; _peak = 0f; _fresh = false; }   // frames without new sound keep the last level
                peak = _lastPeak;
            }
            Hud.Tick(peak);

            bool talking = InputMode.IsVoiceActivated ? VoiceOpen(peak, now) : keyDown;
            // _capped stops an utterance that hit the length cap from reopening at once while the
            // key is still held. It clears only when talking stops.
            if (!talking) _capped = false;
            if (talking && !_open && !_capped) Begin(now);
            else if (!talking && _open) Release(now);

            if (_open && _toText && Recorded >= _maxSamples) { Release(now); _capped = true; }
            if (_open && _toText && Prefs.LivePreview.Value) Preview();
            if (_releasedAt >= 0f && TailDone(now)) Finish();

            while (_done.TryDequeue(out var apply)) apply();
            Perf.NoteTranscribing(_busy > 0);
            return talking;
        }

        // Voice activation: speech is ThresholdDb over the room's floor, and holds for HangoverMs.
        private bool VoiceOpen(float peak, float now)
        {
            // For example, peak 0.01 is -40 dB. The 1e-5 clamp keeps silence at -100 dB rather
            // than minus infinity.
            float db = 20f * Mathf.Log10(Math.Max(peak, 1e-5f));
            if (float.IsNaN(_floorDb) || db < _floorDb) _floorDb = db;
            else _floorDb += 1.5f * Time.unscaledDeltaTime;   // the floor creeps up to a louder room
            if (db > _floorDb + InputMode.ThresholdDb) _speechAt = now;
            // For example, with HangoverMs 500, talking stays true for half a second after the
            // last loud frame.
            return now - _speechAt < InputMode.HangoverMs / 1000f;
        }

        private int Recorded { get { lock (_lock) return _utt?.Count ?? 0; } }

        private void Begin(float now)
        {
            _toText = TalkMode.TextEnabled && Hud.InSession;
            if (!_toText && !TalkMode.VoiceEnabled) return;
            // The previous utterance is handed off before _utt is replaced below.
            if (_releasedAt >= 0f) Finish();   // the last one's tail is cut short
            _open = true;
            _pressedAt = now;
            Hud.Done();
            // The argument is 1 for voice only, 2 for voice and text, and 0 for text only.
            Hud.Listening(!_toText ? 1 : TalkMode.VoiceEnabled ? 2 : 0);
            // Voice-only presses never touch the buffer or the utterance counter.
            if (!_toText) return;
            _utterance++;
            _previewedAt = 0;
            _releasedAt = -1f;
            _names = CrewNames();
            lock (_lock)
            {
                _maxSamples = Math.Max(1, Prefs.MaxRecordSeconds.Value) * Rate;
                // The pre-roll is limited by what the ring holds. For example, 300 ms is 4800
                // samples, fewer just after the mic opened.
                int take = Math.Min(_ringFill, Prefs.PreRollMs.Value * Rate / 1000);
                _utt = new List<float>(_maxSamples);
                // Samples are copied oldest first: i = take is the sample take positions behind
                // the write index.
                for (int i = take; i > 0; i--) _utt.Add(_ring[(_ringAt - i + _ring.Length) % _ring.Length]);
                _afterRelease = -1;
            }
        }

        private void Release(float now)
        {
            _open = false;
            if (!_toText) { Hud.Clear(); return; }
            // A press shorter than MinHoldMs discards the audio and sends nothing.
            if ((now - _pressedAt) * 1000f < Prefs.MinHoldMs.Value)
            {
                lock (_lock) _utt = null;
                if (Prefs.Verbose.Value) MelonLogger.Msg("[stt] press too short, dropped");
                if (InputMode.IsVoiceActivated) Hud.Clear(); else Hud.Rejected("too short");
                return;
            }
            // From here OnData counts tail samples.
            lock (_lock) _afterRelease = 0;
            _releasedAt = now;
        }

        // The tail is counted in samples; a microphone that stopped delivering gets a second.
        private bool TailDone(float now)
        {
            // For example, TailMs 400 ends after 6400 samples, or 1.4 s after release if samples
            // stop arriving.
            lock (_lock)
                return _utt == null || _afterRelease >= Prefs.TailMs.Value * Rate / 1000 || _utt.Count >= _maxSamples
                    || now - _releasedAt > Prefs.TailMs.Value / 1000f + 1f;
        }

        private void Finish()
        {
            _releasedAt = -1f;
            float[] audio;
            lock (_lock) { audio = _utt?.ToArray() ?? new float[0]; _utt = null; _afterRelease = -1; }
            if (audio.Length == 0) { Reject("nothing heard - no sound from " + (_mic ?? "the microphone")); return; }
            // Audio whose loudest sample stays under Silence is rejected without a whisper pass.
            if (audio.Max(a => Math.Abs(a)) < Silence) { Reject("silence - nothing to transcribe"); return; }
            var job = NewJob(audio, true);
            if (job == null) return;
            Hud.Transcribing();
            // _busy counts queued audio jobs; Done decrements it once per job.
            _busy++;
            _jobs.Add(job);
        }

        // A rough transcript of what has been said so far, at most one pass at a time.
        private void Preview()
        {
            int have = Recorded;
            // A preview needs at least one second of audio and half a second more than the last
            // preview, and only one may be in flight.
            if (_previewing || have < Rate || have - _previewedAt < Rate / 2) return;
            float[] audio;
            lock (_lock) audio = _utt.ToArray();
            var job = NewJob(audio, false);
            if (job == null) return;
            _previewedAt = have;
            _previewing = true;
            _busy++;
            _jobs.Add(job);
        }

        private void Reject(string why)
        {
            MelonLogger.Msg("[stt] not sent: " + why);
            Hud.Rejected(why);
        }

        /// <summary>The model file for a language: the English one for "en", the multilingual one
        /// otherwise (blank disables every other language).</summary>
        private static string ModelFor(string lang) =>
            lang == "en" ? Prefs.ModelEnglish.Value : Prefs.ModelMultilingual.Value;

        private Job NewJob(float[] audio, bool final)
        {
            string lang = Languages.Current;
            string file = ModelFor(lang);
            string path = string.IsNullOrWhiteSpace(file) ? null : Path.Combine(_modelDir ?? "", file);
            if (path == null || !File.Exists(path))
            {
                if (final) Reject(path == null ? "no model for " + Languages.DisplayName(lang) + " (ModelMultilingual is blank)"
                                               : "no speech model " + file);
                return null;
            }
            bool translate = Prefs.TranslateToEnglish.Value && lang != "en";
            string prompt = GameTerms.Prompt(lang, translate);
            if (Prefs.NameHints.Value && _names.Count > 0)
                prompt = string.Join(", ", _names) + "." + (prompt == null ? "" : " " + prompt);
            return new Job { Utterance = _utterance, Final = final, Audio = audio, Model = path, Language = lang,
                             Translate = translate, Prompt = prompt, Names = _names };
        }

        private static List<string> CrewNames() =>
            (ChatBridge.SessionMembers() ?? new List<(string Id, string Name)>())
                .Select(m => (m.Name ?? "").Trim()).Where(n => n.Length > 0).Distinct().ToList();

        // The worker: one whisper pass at a time, loading each model the first time it is needed.
        private void Work()
        {
            foreach (var job in _jobs.GetConsumingEnumerable())
            {
                try
                {
                    // _models is touched only on this worker thread, so it needs no lock.
                    if (!_models.TryGetValue(job.Model, out var factory))
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        _models[job.Model] = factory = WhisperFactory.FromPath(job.Model);
                        MelonLogger.Msg("[stt] loaded " + Path.GetFileName(job.Model) + " in " + sw.ElapsedMilliseconds + " ms");
                    }
                    if (job.Audio == null) continue;
                    var text = new StringBuilder();
                    var builder = factory.CreateBuilder()
                        .WithLanguage(job.Language)
                        .WithThreads(Math.Max(1, Prefs.Threads.Value))
                        .WithSegmentEventHandler(s => text.Append(s.Text));
                    if (job.Translate) builder = builder.WithTranslate();
                    if (!string.IsNullOrEmpty(job.Prompt)) builder = builder.WithPrompt(job.Prompt);
                    using (var processor = builder.Build()) processor.Process(job.Audio);
                    // Bracketed tags become spaces and the ends are trimmed.
                    job.Text = Regex.Replace(text.ToString(), @"\[[^\]]*\]", " ").Trim();   // [BLANK_AUDIO] and the like
                }
                catch (Exception ex)
                {
                    job.Error = ex.Message;
                    MelonLogger.Error("[stt] whisper failed: " + ex);
                }
                // Model-load jobs queue no Done, which keeps _busy balanced.
                if (job.Audio != null) _done.Enqueue(() => Done(job));
            }
        }

        private void Done(Job job)
        {
            _busy--;
            // current means this is the latest utterance and no new one is recording. A stale
            // final result is still sent, but only a current one updates the Hud.
            bool current = job.Utterance == _utterance && !_open;
            if (!job.Final)
            {
                _previewing = false;
                // A preview is shown only while its own utterance is still open.
                if (job.Utterance == _utterance && _open && !string.IsNullOrEmpty(job.Text)) Hud.Preview(job.Text);
                return;
            }
            if (job.Error != null) { if (current) Reject("speech model failed"); return; }
            if (string.IsNullOrEmpty(job.Text)) { if (current) Reject("nothing heard"); return; }

            string text = GameTerms.Snap(job.Text);
            if (Prefs.SnapNames.Value) text = SnapNames(text, job.Names);
            // The text is cut again after snapping, because a snapped name can be longer than the
            // word it replaced.
            if (text.Length > ChatBridge.MaxLength) text = text.Substring(0, ChatBridge.MaxLength).TrimEnd();
            if (!ChatBridge.Send(text))
            {
                if (current) Reject("not sent - " + ChatBridge.Describe(ChatBridge.CheckReady(out _)));
                return;
            }
            if (current) Hud.Result(text);
        }

        /// <summary>Words one or two letters away from a crew name (same first letter, five letters
        /// or more) are written as the name.</summary>
        internal static string SnapNames(string text, List<string> names)
        {
            if (names == null || names.Count == 0) return text;
            return Regex.Replace(text, @"[\p{L}\p{Nd}][\p{L}\p{Nd}'_\-]*", m =>
            {
                string heard = m.Value;
                foreach (string name in names)
                {
                    // Names and words under five letters, a different first letter, or an exact
                    // match are skipped.
                    if (name.Length < 5 || heard.Length < 5 || char.ToLowerInvariant(heard[0]) != char.ToLowerInvariant(name[0])
                        || heard == name)
                        continue;
                    // Names of eight letters or more allow two edits; shorter names allow one. For
                    // example, "Marcos" snaps to "Marcus".
                    if (Distance(heard.ToLowerInvariant(), name.ToLowerInvariant()) <= (name.Length >= 8 ? 2 : 1))
                    {
                        if (Prefs.Verbose.Value) MelonLogger.Msg($"[stt] name \"{heard}\" -> \"{name}\"");
                        return name;
                    }
                }
                return heard;
            });
        }

        /// <summary>
        /// Levenshtein distance: each insertion, deletion or substitution costs 1.
        /// </summary>
        private static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }

        /// <summary>Closes the microphone and lets the worker finish.</summary>
        public void Stop()
        {
            try { _wave?.StopRecording(); _wave?.Dispose(); } catch { }
            // CompleteAdding ends the worker's loop once the queued jobs are done.
            _jobs.CompleteAdding();
        }
    }
}
