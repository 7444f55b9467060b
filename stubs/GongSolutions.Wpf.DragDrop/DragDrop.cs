// Stand-in for gong-wpf-dragdrop (not served here): the attached properties IsDragSource,
// IsDropTarget and DropHandler. A drag starts from an items control's item; the target's DragOver
// and Drop go to its drop handler, which decides the effect and the insert adorner.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement element) => (bool)element.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement element, bool value) => element.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(UIElement element) => (bool)element.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement element, bool value) => element.SetValue(IsDropTargetProperty, value);
        public static IDropTarget? GetDropHandler(UIElement element) => (IDropTarget?)element.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement element, IDropTarget? value) => element.SetValue(DropHandlerProperty, value);

        private static readonly IDropTarget DefaultHandler = new DefaultDropHandler();

        /// <summary>The item pressed on, until the mouse moves far enough to start the drag.</summary>
        private static DragInfo? _pressed;
        private static Point _pressPoint;
        /// <summary>The drag in progress; DoDragDrop blocks until it ends, in this process.</summary>
        private static DragInfo? _dragging;
        private static Adorner? _adorner;

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only an ItemsControl is hooked here, and setting the property back to false unhooks
            // nothing, whereas gong-wpf-dragdrop accepts any UIElement and removes its mouse
            // handlers when the property turns false.
            if (d is not ItemsControl control || !(bool)e.NewValue) return;

            control.PreviewMouseLeftButtonDown += (_, args) =>
            {
                _pressed = null;
                if (args.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(control, source) is { } container)
                {
                    _pressed = new DragInfo(control.ItemContainerGenerator.ItemFromContainer(container), control.ItemsSource ?? control.Items);
                    _pressPoint = args.GetPosition(control);
                }
            };
            control.PreviewMouseLeftButtonUp += (_, _) => _pressed = null;
            control.PreviewMouseMove += (_, args) =>
            {
                if (_pressed == null || args.LeftButton != MouseButtonState.Pressed) return;
                Vector moved = args.GetPosition(control) - _pressPoint;
                if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;

                _dragging = _pressed;
                _pressed = null;
                try
                {
                    System.Windows.DragDrop.DoDragDrop(control, _dragging.Data, DragDropEffects.Move | DragDropEffects.Copy);
                }
                finally
                {
                    _dragging = null;
                    RemoveAdorner();
                }
            };
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // As with drag sources, an element that is not an ItemsControl is ignored and clearing
            // the property leaves the handlers attached, unlike the library, which unhooks them.
            if (d is not ItemsControl control || !(bool)e.NewValue) return;

            control.AllowDrop = true;
            control.PreviewDragOver += (_, args) => HandleDrag(control, args, false);
            control.PreviewDrop += (_, args) => HandleDrag(control, args, true);
            control.PreviewDragLeave += (_, _) => RemoveAdorner();
        }

        private static void HandleDrag(ItemsControl control, DragEventArgs e, bool drop)
        {
            IDropTarget handler = GetDropHandler(control) ?? DefaultHandler;
            var dropInfo = new DropInfo(control, e, _dragging);
            RemoveAdorner();
            if (drop)
            {
                handler.Drop(dropInfo);
            }
            else
            {
                handler.DragOver(dropInfo);
                if (dropInfo.DropTargetAdorner == DropTargetAdorners.Insert && AdornerLayer.GetAdornerLayer(control) is { } layer)
                {
                    _adorner = new DropTargetInsertionAdorner(control, dropInfo.InsertY);
                    layer.Add(_adorner);
                }
            }
            e.Effects = dropInfo.Effects;
            e.Handled = !dropInfo.NotHandled;
        }

        private static void RemoveAdorner()
        {
            if (_adorner != null) AdornerLayer.GetAdornerLayer(_adorner.AdornedElement)?.Remove(_adorner);
            _adorner = null;
        }
    }

    internal sealed class DragInfo : IDragInfo
    {
        public DragInfo(object? data, IEnumerable? sourceCollection)
        {
            Data = data;
            SourceCollection = sourceCollection;
        }

        public object? Data { get; }
        public IEnumerable? SourceCollection { get; }
    }

    internal sealed class DropInfo : IDropInfo
    {
        /// <summary>
        /// The insert index is the item under the mouse, or the one after it when the mouse is on
        /// its lower half; below the last item it is the end of the list.
        /// </summary>
        public DropInfo(ItemsControl target, DragEventArgs e, DragInfo? dragInfo)
        {
            VisualTarget = target;
            DragInfo = dragInfo;
            Data = dragInfo != null ? dragInfo.Data : e.Data;
            TargetCollection = target.ItemsSource ?? target.Items;
            InsertIndex = target.Items.Count;

            if (target.InputHitTest(e.GetPosition(target)) is DependencyObject hit
                && ItemsControl.ContainerFromElement(target, hit) is FrameworkElement container)
            {
                // This stub splits an item only into upper and lower halves; the library also
                // handles items laid out horizontally by comparing against their left and right
                // halves.
                bool lowerHalf = e.GetPosition(container).Y > container.ActualHeight / 2;
                InsertIndex = target.ItemContainerGenerator.IndexFromContainer(container) + (lowerHalf ? 1 : 0);
                InsertY = container.TranslatePoint(new Point(0, lowerHalf ? container.ActualHeight : 0), target).Y;
            }
            else if (target.Items.Count > 0 && target.ItemContainerGenerator.ContainerFromIndex(target.Items.Count - 1) is FrameworkElement last)
            {
                InsertY = last.TranslatePoint(new Point(0, last.ActualHeight), target).Y;
            }
        }

        public object? Data { get; }
        public UIElement? VisualTarget { get; }
        public DragDropEffects Effects { get; set; } = DragDropEffects.None;
        public Type? DropTargetAdorner { get; set; }
        public bool NotHandled { get; set; }
        public IDragInfo? DragInfo { get; }
        public IEnumerable? TargetCollection { get; }
        public int InsertIndex { get; }
        /// <summary>Where the insert line is drawn, in the target's coordinates.</summary>
        public double InsertY { get; }
    }

    /// <summary>
    /// A line across the target at the insert position.
    /// </summary>
    internal sealed class DropTargetInsertionAdorner : Adorner
    {
        private static readonly Pen LinePen = new Pen(Brushes.DodgerBlue, 2);
        private readonly double _y;

        public DropTargetInsertionAdorner(UIElement adornedElement, double y) : base(adornedElement)
        {
            _y = y;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawLine(LinePen, new Point(0, _y), new Point(AdornedElement.RenderSize.Width, _y));
        }
    }
}
