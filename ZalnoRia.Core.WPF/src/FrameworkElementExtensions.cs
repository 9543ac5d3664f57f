using System.Windows;
using System.Windows.Media;

namespace ZalnoRia.Core.WPF;

public static class FrameworkElementExtensions
{
    /// <summary>
    /// Method to get a named visual child of an element
    /// </summary>
    public static FrameworkElement? GetTemplateChildByName(this DependencyObject parent, string name)
    {
        // Depth-first search in which each child is tested before its descendants, and the first
        // match in visual-tree order wins. The parent itself is never tested, and null means no
        // match.
        var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            // if the child is a framework element with the requested name
            if ((child is FrameworkElement element) && (element.Name == name))
                return element;

            // recursively drill down the tree
            var foundElement = GetTemplateChildByName(child, name);

            if (foundElement != null)
            {
                return foundElement;
            }
        }

        return null;
    }
}
