namespace CydaRio.Models
{
    public enum PlaylistItemType
    {
        /// <summary>A file on this computer; PathOrUrl is its path.</summary>
        LocalFile,
        /// <summary>A Radio Browser station; PathOrUrl is its station UUID.</summary>
        RadioBrowser
    }

    /// <summary>
    /// One track of the music player's playlist.
    /// </summary>
    public class PlaylistItem
    {
        public PlaylistItemType ItemType { get; set; }
        public string Title { get; set; } = string.Empty;
        public string PathOrUrl { get; set; } = string.Empty;
        /// <summary>False when the file was missing when the item was made.</summary>
        public bool Exists { get; set; }
    }
}
