// Stand-in for gong-wpf-dragdrop (not served here): the drop target contract and the details of
// one drag that the attached properties in DragDrop.cs hand to a drop handler.
using System;
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Receives DragOver and Drop from an items control whose DragDrop.DropHandler it is.
    /// </summary>
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    /// <summary>
    /// The source of a drag started from an items control.
    /// </summary>
    public interface IDragInfo
    {
        /// <summary>The items source of the control the drag started from.</summary>
        IEnumerable? SourceCollection { get; }
    }

    public interface IDropInfo
    {
        /// <summary>The dragged item, or the data object of a drag that came from elsewhere, such as files from the shell.</summary>
        object? Data { get; }
        /// <summary>The items control under the mouse.</summary>
        UIElement? VisualTarget { get; }
        /// <summary>Set by DragOver to allow the drop; None refuses it.</summary>
        DragDropEffects Effects { get; set; }
        /// <summary>The adorner type (DropTargetAdorners) shown while dragging over; null shows none.</summary>
        Type? DropTargetAdorner { get; set; }
        /// <summary>Set to leave the event to other drop targets.</summary>
        bool NotHandled { get; set; }
        /// <summary>Null when the drag didn't start from an items control.</summary>
        IDragInfo? DragInfo { get; }
        /// <summary>The items source of the target control.</summary>
        IEnumerable? TargetCollection { get; }
        /// <summary>Where in the target collection the dropped item goes.</summary>
        int InsertIndex { get; }
    }

    /// <summary>
    /// The adorners a handler may ask for while dragging over.
    /// </summary>
    public static class DropTargetAdorners
    {
        /// <summary>A line at the insert position.</summary>
        public static Type Insert { get; } = typeof(DropTargetInsertionAdorner);
    }
}
