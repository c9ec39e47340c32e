/*
 * Walks up from source, using visual parents for Visual and Visual3D nodes and logical parents
 * otherwise, and returns the first T (possibly source itself) or null.
 */
using System.Windows;
using System.Windows.Media;

namespace Talrivo.Desktop.Ui;

public static class VisualTree
{
    public static T? Ancestor<T>(object? source) where T : DependencyObject
    {
        var node = source as DependencyObject;
        while (node != null && node is not T)
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        return node as T;
    }
}
