// Stand-in for gong-wpf-dragdrop (not served here): the handler used when a control names none,
// and the one handlers fall back to.
using System;
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Moves an item dragged from an items control to the insert index of the target collection.
    /// </summary>
    public class DefaultDropHandler : IDropTarget
    {
        public virtual void DragOver(IDropInfo dropInfo)
        {
            if (dropInfo.DragInfo != null && dropInfo.TargetCollection is IList { IsReadOnly: false, IsFixedSize: false })
            {
                dropInfo.Effects = DragDropEffects.Move;
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
            }
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            if (dropInfo.DragInfo == null || dropInfo.TargetCollection is not IList target || dropInfo.Data == null) return;

            int insertIndex = dropInfo.InsertIndex;
            if (dropInfo.DragInfo.SourceCollection is IList source && source.IndexOf(dropInfo.Data) is int oldIndex and >= 0)
            {
                // Taking the item out first shifts the later positions of its own list down by one.
                if (ReferenceEquals(source, target) && oldIndex < insertIndex) insertIndex--;
                source.RemoveAt(oldIndex);
            }
            target.Insert(Math.Clamp(insertIndex, 0, target.Count), dropInfo.Data);
        }
    }
}
