using System.Windows;
using System.Windows.Media;

namespace MaintenanceWorker.Forms;

public static partial class DataGridDrag
{
    /// <summary>Prvi predak tipa T u vizualnom stablu (uključujući sam element).</summary>
    static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T)
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }
}
