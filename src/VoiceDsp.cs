using System;

namespace V2T
{
    /*
     * Voice clarity processing chain, applied to 16-bit mono PCM in place:
     *
     *     cleanup  high-pass        -> low rumble / mic handling out
     *              noise gate       -> learns the room's floor, mutes the spaces between words
     *     clarity  auto-level      -> holds speech at a loudness you set, from a whisper to a shout
     *              compressor/limiter -> evens out the peaks and keeps it off the ceiling
     */
    internal sealed class VoiceDsp
    {
        private readonly int _rate;

        /// <summary>
        /// Filter history and envelopes carry over between calls, so one instance should process
        /// one continuous stream.
        /// </summary>
        private double _b0, _b1, _b2, _a1, _a2, _x1, _x2, _y1, _y2;
        private float _gEnv;             // key envelope for the noise gate
        private int   _hold;             // samples left to hold the gate open after speech
        private float _env;              // peak envelope for the compressor
        private float _atk, _rel;

        private float _hpHz = -1f;
        private float _lvl = 0.01f, _noise = 0.01f, _gate = 1f;
        private float _rms = 0.02f, _agcGain = 1f, _grAvg = 1f;
        private float _atkMs = -1f, _relMs = -1f;
        private float _limGain = 1f;

        public VoiceDsp(int sampleRate) => _rate = Math.Max(8000, sampleRate);

        // For the debug log.
        public float NoiseFloorDb => 20f * (float)Math.Log10(Math.Max(1e-6f, _noise));
        public float GateReductionDb => 20f * (float)Math.Log10(Math.Max(1e-6f, _gate));

        // Recomputed only when the cutoff changes.
        private void DesignHighPass(float hz)
        {
            _hpHz = hz;
            if (hz <= 0f) return;
            double w = 2.0 * Math.PI * hz / _rate;
            double cosw = Math.Cos(w);
            double sinw = Math.Sin(w);
            double alpha = sinw / (2.0 * 0.707);  // Butterworth Q
            double b0 = (1.0 + cosw) / 2.0;
            double b1 = -(1.0 + cosw);
            double b2 = (1.0 + cosw) / 2.0;
            double a0 = 1.0 + alpha;
            double a1 = -2.0 * cosw;
            double a2 = 1.0 - alpha;
            _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0; _a1 = a1 / a0; _a2 = a2 / a0;
        }

        public float Process(byte[] pcm, int length, VoiceSettings cfg)
        {
            // _hpHz starts at -1 so the first call always designs the filter. A cutoff of zero or
            // below skips the filter but keeps its history.
            if (cfg.HighPassHz != _hpHz) DesignHighPass(cfg.HighPassHz);

            if (cfg.AttackMs != _atkMs) { _atkMs = cfg.AttackMs; _atk = Coef(_atkMs / 1000f); }
            if (cfg.ReleaseMs != _relMs) { _relMs = cfg.ReleaseMs; _rel = Coef(_relMs / 1000f); }

            // A trailing odd byte is left untouched.
            int n = length / 2;
            if (n <= 0) return 0f;

            float thr = Db2Lin(cfg.ThresholdDb);
            float target = Db2Lin(cfg.TargetDb);
            float ratio = Math.Max(1f, cfg.Ratio);
            float hpHz = cfg.HighPassHz;
            float atkK = _atk, relK = _rel;

            // gate-local coefficients
            float keyAtkK = Coef(0.002f);   // key envelope attack 2 ms: opens at the start of a word
            float keyRelK = Coef(0.1f);
            float lvlK = Coef(0.03f);
            float nFallK = Coef(0.25f);
            float nRiseK = Coef(4f);
            float gOpenK = Coef(0.003f);
            float gCloseK = Coef(0.08f);

            // auto-level-local coefficients
            float rmsK = Coef(0.3f);
            float agcK = Coef(2f);

            float limRelK = Coef(0.05f);

            float openSensitivity = Db2Lin(Math.Max(0f, cfg.DenoiseOpenDb));
            float expRatio = Math.Max(1f, cfg.DenoiseRatio);
            float depth = Db2Lin(Math.Min(0f, cfg.DenoiseDepthDb));
            // At 16000 Hz, 100 ms holds the gate open for 1600 samples.
            int holdSamples = (int)(Math.Max(0f, cfg.DenoiseHoldMs) * 0.001f * _rate);
            float grAvgK = Coef(0.5f);
            float closedGain = Db2Lin(-60f); // lowest level the gate will ever open at
            float peak = 0f;

            for (int i = 0; i < n; i++)
            {
                int isamp = i * 2;
                // Little-endian signed 16-bit; the short cast restores the sign.
                short raw = (short)(pcm[isamp] | (pcm[isamp + 1] << 8));
                float x = raw / 32768f;

                if (hpHz > 0f)
                {
                    double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
                    _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
                    x = (float)y;
                }

                float a = Math.Abs(x);

                // --- 1. noise gate ---
                if (cfg.Denoise)
                {
                    _lvl += (a - _lvl) * lvlK;
                    // The floor falls within 0.25 s but takes 4 s to rise, so speech barely lifts
                    // it while a quieter room is picked up quickly.
                    _noise += (_lvl - _noise) * (_lvl < _noise ? nFallK : nRiseK);
                    _noise = Clamp(_noise, 1e-5f, 0.05f);
                    _gEnv += (a - _gEnv) * (a > _gEnv ? keyAtkK : keyRelK);

                    float openAt = Math.Max(_noise * openSensitivity, closedGain);
                    float gTar;
                    if (_gEnv >= openAt)
                    {
                        gTar = 1f;
                        _hold = holdSamples;
                    }
                    else if (_hold > 0)
                    {
                        gTar = 1f;
                        _hold--;
                    }
                    else
                    {
                        // Expander with a floor rather than a hard mute, so the tail of a word that dips below
                        // the onset threshold is attenuated instead of cut off.
                        gTar = (float)Math.Pow(_gEnv / Math.Max(openAt, 1e-7f), expRatio - 1f);
                        if (gTar < depth) gTar = depth;
                    }
                    _gate += (gTar - _gate) * (gTar > _gate ? gOpenK : gCloseK);
                }

                // --- 2. auto-level ---
                // The level estimate only follows samples above a small threshold, so between words it holds
                // its last value instead of dipping and pumping the gain up.
                if (cfg.AutoLevel)
                {
                    if (a > 0.003f) _rms += (a - _rms) * rmsK;
                    if (_rms > 0.0005f)
                    {
                        // Gain is bounded to 0.25..8 (-12..+18 dB). A target of -20 dB (0.1) at
                        // rms 0.02 asks for 5.
                        float want = Clamp(target / _rms, 0.25f, 8f);
                        _agcGain += (want - _agcGain) * agcK;
                    }
                    x *= _agcGain;
                    a = Math.Abs(x);
                }

                // --- 3. compressor ---
                if (cfg.Compress)
                {
                    _env += (a - _env) * (a > _env ? atkK : relK);
                    float gain = 1f;
                    // With the envelope at twice the threshold and ratio 4, gain is 2^-0.75 ≈
                    // 0.59, leaving it 1.5 dB over instead of 6.
                    if (_env > thr) gain = (float)Math.Pow(_env / thr, 1f / ratio - 1f);
                    _grAvg += (gain - _grAvg) * grAvgK;               // settled gain-riding, 500 ms

                    // Makeup gain against the SETTLED reduction, capped at +12 dB.
                    x *= gain * Clamp(1f / Math.Max(_grAvg, 0.05f), 1f, 4f);
                    a = Math.Abs(x);
                }

                // --- 4. limiter ---
                // Instant attack, 50 ms release.
                if (a > 0.99f)
                {
                    float lim = 0.99f / a;
                    if (lim < _limGain) _limGain = lim;
                }
                else if (_limGain < 1f)
                {
                    _limGain += (1f - _limGain) * limRelK;
                }
                x *= _limGain;
                // The gate is applied after the limiter, so it only lowers the level and never
                // feeds the limiter's detection.
                if (cfg.Denoise)
                    x *= _gate;

                // Keeps the short cast below within range.
                if (x > 1f) x = 1f; else if (x < -1f) x = -1f;
                float ax = Math.Abs(x);
                if (ax > peak) peak = ax;

                short o = (short)(x * 32767f);
                pcm[isamp] = (byte)(o & 0xFF);
                pcm[isamp + 1] = (byte)(o >> 8 & 0xFF);
            }
            // Peak of the processed output, 0..1.
            return peak;
        }

        /// <summary>
        /// One-pole smoothing step reaching about 63% of the way in the given time; times under 0.5
        /// ms are raised to 0.5 ms. At 16000 Hz, 2 ms gives 1 - exp(-1/32) ≈ 0.031 per sample.
        /// </summary>
        private float Coef(float seconds) => 1f - (float)Math.Exp(-1.0 / (Math.Max(0.0005f, seconds) * _rate));
        private static float Db2Lin(float db) => (float)Math.Pow(10.0, db / 20.0);
        private static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    }
}
