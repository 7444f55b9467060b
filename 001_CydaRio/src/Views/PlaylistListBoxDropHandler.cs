/*
 * Routes drag-and-drop events from GongSolutions.Wpf.DragDrop: when the drop's visual target sits
 * inside a MusicPlayerPlaylistDialog window, DragOver and Drop go to that dialog along with a
 * default handler; otherwise the library's DefaultDropHandler handles them directly.
 */
using GongSolutions.Wpf.DragDrop;
using System.Windows;
using System.Windows.Controls;

namespace CydaRio.Views
{
    public class PlaylistListBoxDropHandler : IDropTarget
    {
        /// <summary>
        /// One shared instance, whose only state is the default handler.
        /// </summary>
        public static PlaylistListBoxDropHandler Instance { get; } = new PlaylistListBoxDropHandler();

        public void DragOver(IDropInfo dropInfo)
        {
            var dlg = GetDialog(dropInfo);
            if (dlg != null)
            {
                dlg.PlaylistDrop_DragOver(dropInfo, _defaultHandler);
                return;
            }
            _defaultHandler.DragOver(dropInfo);
        }

        public void Drop(IDropInfo dropInfo)
        {
            var dlg = GetDialog(dropInfo);
            if (dlg != null)
            {
                dlg.PlaylistDrop_Drop(dropInfo, _defaultHandler);
                return;
            }
            _defaultHandler.Drop(dropInfo);
        }

        /// <summary>
        /// Returns null when no visual target exists or its window is another type, which sends
        /// callers to the default handler.
        /// </summary>
        private static MusicPlayerPlaylistDialog? GetDialog(IDropInfo dropInfo)
        {
            var visualTarget = dropInfo.VisualTarget;
            if (visualTarget == null) return null;

            return Window.GetWindow(visualTarget) as MusicPlayerPlaylistDialog;
        }

        /// <summary>
        /// Handed to the dialog's methods as well as used for the fallback path.
        /// </summary>
        private readonly IDropTarget _defaultHandler = new DefaultDropHandler();
    }
}
