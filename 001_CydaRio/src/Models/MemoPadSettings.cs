namespace CydaRio.Models
{
    /// <summary>
    /// The memo pad gadget's look; a new instance holds the defaults the settings dialog resets to.
    /// </summary>
    public class MemoPadSettings
    {
        public string FontColor { get; set; } = "#000000";
        public string BackgroundColor { get; set; } = "#FFFF80";
        public string Height { get; set; } = "140";
        public string FontFamily { get; set; } = "Segoe UI";
        public string FontSize { get; set; } = "14";
    }
}
