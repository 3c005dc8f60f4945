/*
 * Adds drag-to-reorder to a DataGrid by wiring four handlers that share a captured start point. A
 * press on a row records the start point, and movement past a small threshold starts a Move drag
 * of that row's item. A drop on another row moves the item to that row's index in the collection,
 * selects it and invokes the callback. Each call attaches a new set of handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaintenanceWorker.Forms;

/// <summary>
/// Drag-to-reorder za WPF DataGrid. Povuci red pritiskom negdje osim u Button.
/// Nakon drop-a, novi redoslijed se reflektuje u items ObservableCollection-u i poziva onReordered callback.
/// </summary>
public static partial class DataGridDrag
{
    public static void EnableReorder<T>(DataGrid grid, ObservableCollection<T> items, Action? onReordered = null)
    {
        Point? start = null;

        grid.PreviewMouseLeftButtonDown += (s, e) =>
        {
            // Ignore ako je kliknuto na Button unutar reda.
            if (FindAncestor<Button>(e.OriginalSource as DependencyObject) != null)
            {
                start = null;
                return;
            }
            var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            // A press outside any row clears the start point, so no drag can begin.
            start = row != null ? e.GetPosition(null) : null;
        };

        grid.PreviewMouseMove += (s, e) =>
        {
            if (!start.HasValue || e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(null);
            // The drag starts only after a move of 6 pixels on either axis, e.g. from (10,10) to
            // (14,17).
            if (Math.Abs(pos.X - start.Value.X) < 6 && Math.Abs(pos.Y - start.Value.Y) < 6) return;

            var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row?.Item is not T item) return;
            if (!items.Contains(item)) return;

            // Clearing the start point means one press starts at most one drag.
            start = null;
            DragDrop.DoDragDrop(row, item, DragDropEffects.Move);
        };

        grid.DragOver += (s, e) =>
        {
            e.Effects = e.Data.GetDataPresent(typeof(T)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };

        grid.Drop += (s, e) =>
        {
            if (e.Data.GetData(typeof(T)) is not T source) return;
            if (FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is not T target) return;

            int from = items.IndexOf(source);
            int to = items.IndexOf(target);
            if (from < 0 || to < 0 || from == to) return;

            // The item takes the target's index; dragging index 0 onto index 3 shifts items 1–3 up
            // by one.
            items.Move(from, to);
            grid.SelectedItem = source;
            e.Handled = true;
            onReordered?.Invoke();
        };
    }
}
