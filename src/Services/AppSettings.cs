using System.Text.Json.Serialization;

namespace SelfCTRL.Services
{
    /// <summary>
    /// What settings.json holds. The defaults are MainWindow's own, so a missing file opens the
    /// window exactly as a first start does.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// "Wave" or "Fixed", as SaveButton_Click writes it.
        /// </summary>
        public string Effect { get; set; } = "Fixed";
        public byte UnderR { get; set; }
        public byte UnderG { get; set; } = 255;
        public byte UnderB { get; set; }
        public int UnderBrightness { get; set; } = 100;
        public byte OverR { get; set; } = 255;
        public byte OverG { get; set; }
        public byte OverB { get; set; }
        public int OverBrightness { get; set; } = 100;
        public double ThresholdDb { get; set; } = -30;
        public string? MicId { get; set; }
        public bool NoLedMode { get; set; }

        /// <summary>
        /// Effect read as the enum OnLoaded wants; it is not stored a second time, and anything
        /// but "Wave" counts as Fixed.
        /// </summary>
        [JsonIgnore]
        public EffectMode EffectMode => Effect == "Wave" ? EffectMode.Wave : EffectMode.Fixed;
    }
}
