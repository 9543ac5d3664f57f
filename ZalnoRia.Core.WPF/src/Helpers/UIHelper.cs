using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace ZalnoRia.Core.WPF.Helpers;

public static class UIHelper
{
    /// <summary>True inside a XAML designer rather than the running program.</summary>
    public static bool IsInDesignModeStatic => DesignerProperties.GetIsInDesignMode(new DependencyObject());

    /// <summary>Every descendant of the parent in the visual tree that is a T, depth first.</summary>
    public static IEnumerable<T> FindChilds<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                yield return match;

            foreach (var descendant in FindChilds<T>(child))
                yield return descendant;
        }
    }
}
