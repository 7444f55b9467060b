using System.Collections;
using System.Windows;
using System.Windows.Media;
using CydaRio.Models;
using GongSolutions.Wpf.DragDrop;

namespace CydaRio.Views
{
    /// <summary>
    /// Only to-do list manager tasks may be reordered.
    /// </summary>
    public class ToDoTaskDropHandler : IDropTarget
    {
        /// <summary>
        /// Shared instance; it keeps no per-drag state, only the default handler.
        /// </summary>
        public static ToDoTaskDropHandler Instance { get; } = new ToDoTaskDropHandler();
        private readonly IDropTarget _defaultHandler = new DefaultDropHandler();

        public void DragOver(IDropInfo dropInfo)
        {
            if (!IsToDoTaskData(dropInfo.Data))
            {
                dropInfo.Effects = DragDropEffects.None;
                dropInfo.DropTargetAdorner = null;
                // Leaves the event unhandled so another drop target can deal with data that is not
                // a task.
                dropInfo.NotHandled = true;
                return;
            }

            // Task drags between different lists are refused but still count as handled here.
            if (!IsSameTaskList(dropInfo))
            {
                dropInfo.Effects = DragDropEffects.None;
                dropInfo.DropTargetAdorner = null;
                return;
            }

            _defaultHandler.DragOver(dropInfo);
        }

        public void Drop(IDropInfo dropInfo)
        {
            if (!IsToDoTaskData(dropInfo.Data))
            {
                dropInfo.NotHandled = true;
                return;
            }

            if (!IsSameTaskList(dropInfo))
            {
                dropInfo.Effects = DragDropEffects.None;
                return;
            }

            _defaultHandler.Drop(dropInfo);

            // Runs after the default handler has moved the item; if no gadget is found, the new
            // order is not saved.
            ToDoListGadget? gadget = FindGadget(dropInfo);
            gadget?.SyncTaskOrderAndSave();
        }

        private static bool IsToDoTaskData(object? data)
        {
            if (data is ToDoTask)
                return true;

            if (data is IEnumerable enumerable && data is not string)
            {
                // Only the first element is checked, so an empty collection gives false.
                foreach (object? item in enumerable)
                    return item is ToDoTask;
            }

            return false;
        }

        private static bool IsSameTaskList(IDropInfo dropInfo)
        {
            // Reference equality, so two distinct lists with equal contents are still treated as
            // different.
            return dropInfo.DragInfo?.SourceCollection != null
                   && dropInfo.TargetCollection != null
                   && ReferenceEquals(dropInfo.DragInfo.SourceCollection, dropInfo.TargetCollection);
        }

        private static ToDoListGadget? FindGadget(IDropInfo dropInfo)
        {
            DependencyObject? node = dropInfo.VisualTarget;
            while (node != null)
            {
                if (node is ToDoListGadget gadget)
                    return gadget;

                // Climbs visual parents until the root returns null.
                node = VisualTreeHelper.GetParent(node);
            }

            return null;
        }
    }
}
