using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CydaRio.Models;
using GongSolutions.Wpf.DragDrop;

namespace CydaRio.Views
{
    /// <summary>
    /// Edits the music player's playlist: tracks are reordered by dragging and files dropped from
    /// the shell are inserted.
    /// </summary>
    public partial class MusicPlayerPlaylistDialog : Window
    {
        private readonly ObservableCollection<PlaylistItem> _playlist;

        public MusicPlayerPlaylistDialog(ObservableCollection<PlaylistItem> playlist)
        {
            InitializeComponent();
            _playlist = playlist;
            TrackListBox.ItemsSource = _playlist;
        }

        /// <summary>
        /// Files dragged in from the shell are accepted as a copy with the insert line; anything
        /// else, such as a track being reordered, is left to the default handler.
        /// </summary>
        public void PlaylistDrop_DragOver(IDropInfo dropInfo, IDropTarget defaultHandler)
        {
            if (GetDroppedFiles(dropInfo) != null)
            {
                dropInfo.Effects = DragDropEffects.Copy;
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                return;
            }
            defaultHandler.DragOver(dropInfo);
        }

        /// <summary>
        /// Dropped files become tracks at the insert index, in the order they were dropped;
        /// anything else is left to the default handler.
        /// </summary>
        public void PlaylistDrop_Drop(IDropInfo dropInfo, IDropTarget defaultHandler)
        {
            string[]? files = GetDroppedFiles(dropInfo);
            if (files == null)
            {
                defaultHandler.Drop(dropInfo);
                return;
            }

            int index = Math.Clamp(dropInfo.InsertIndex, 0, _playlist.Count);
            foreach (string path in files)
            {
                _playlist.Insert(index++, new PlaylistItem
                {
                    ItemType = PlaylistItemType.LocalFile,
                    Title = Path.GetFileName(path),
                    PathOrUrl = path,
                    Exists = File.Exists(path)
                });
            }
        }

        private static string[]? GetDroppedFiles(IDropInfo dropInfo)
        {
            return dropInfo.Data is IDataObject data && data.GetDataPresent(DataFormats.FileDrop)
                ? data.GetData(DataFormats.FileDrop) as string[]
                : null;
        }
    }
}
