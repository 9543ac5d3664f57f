using System.Windows;
using System.Windows.Controls;

namespace ZalnoRia.Core.WPF
{
    public static class BoolExtensions
    {
        /// <summary>
        /// Shared converter instance for the <see cref="ToVisibility"/> extension. Cached
        /// so the same stateless converter isn't re-instantiated on every call.
        /// </summary>
        private static readonly BooleanToVisibilityConverter BoolConverter = new();

        public static Visibility ToVisibility(this bool value)
        {
            // The converter maps true to Visible and false to Collapsed.
            return (Visibility)BoolConverter.Convert(value, null, null, null);
        }
    }
}
