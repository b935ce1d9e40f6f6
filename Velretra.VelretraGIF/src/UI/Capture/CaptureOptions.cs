namespace Velretra.VelretraGIF.UI.Capture
{
    /// <summary>
    /// Per-capture flags; the two nullable audio overrides use null to defer to the saved settings.
    /// </summary>
    public class CaptureOptions
    {
        public bool IsTeams { get; set; }
    
        public bool InvertOpenBrowser { get; set; }

        public bool IsFullScreenCaptureMode { get; set; }

        // Windows の音声記録のオーバーライド（true: 記録, false: 記録しない, null: 設定に従う）
        public bool? RecordSystemAudioOverride { get; set; }

        // マイクの音声記録のオーバーライド（true: 記録, false: 記録しない, null: 設定に従う）
        public bool? RecordMicAudioOverride { get; set; }

        public bool IsWarmupMode { get; set; }
    }
}
