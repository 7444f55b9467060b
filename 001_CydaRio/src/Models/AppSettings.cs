namespace CydaRio.Models
{
    /// <summary>
    /// Sidebar settings; a new instance holds the defaults the settings dialogs reset to.
    /// </summary>
    public class AppSettings
    {
        /// <summary>Folder under Skin holding the recycle bin's empty.png and full.png.</summary>
        public string RecycleBinSkinFolder { get; set; } = "RecycleBin-1";
        public bool RecycleBinIsOpenOnDoubleClick { get; set; } = false;
    }
}
