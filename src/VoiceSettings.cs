namespace V2T
{
    /// <summary>The voice processing chain's settings, filled from the preferences every frame.</summary>
    internal sealed class VoiceSettings
    {
        public float HighPassHz;
        public bool Denoise;
        public float DenoiseOpenDb, DenoiseRatio, DenoiseDepthDb, DenoiseHoldMs;
        public bool AutoLevel;
        public float TargetDb;
        public bool Compress;
        public float ThresholdDb, Ratio, AttackMs, ReleaseMs;
    }
}
