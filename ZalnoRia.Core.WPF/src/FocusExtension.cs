using System.Windows;
using System.Windows.Input;

namespace ZalnoRia.Core.WPF
{
    public static class FocusExtension
    {
        /// <summary>
        /// Lets a binding move keyboard focus to the element by setting the value to true.
        /// </summary>
        public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.RegisterAttached(
                "IsFocused",
                typeof(bool),
                typeof(FocusExtension),
                new UIPropertyMetadata(
                    false,
                    OnIsFocusedPropertyChanged));

        /// <summary>
        /// Gets the IsFocused property. This dependency property
        /// indicates whether the element should be focused.
        /// </summary>
        public static bool GetIsFocused(DependencyObject obj)
        {
            return ((bool)obj.GetValue(IsFocusedProperty));
        }

        /// <summary>
        /// Sets the IsFocused property. This dependency property
        /// indicates whether the element should be focused.
        /// </summary>
        public static void SetIsFocused(DependencyObject obj, bool value)
        {
            obj.SetValue(IsFocusedProperty, value);
        }

        /// <summary>
        /// Handles changes to the IsFocused property.
        /// </summary>
        static private void OnIsFocusedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var uiElement = d as UIElement;

            if (uiElement == null)
                return;

            // Only a change to true moves focus, and false does nothing. The callback fires only
            // on a change, so the value must go back to false before another true can refocus.
            if ((bool)e.NewValue)
            {
                // Keyboard.Focus sets keyboard focus, and UIElement.Focus also sets logical focus
                // within the focus scope.
                Keyboard.Focus(uiElement);
                uiElement.Focus(); //also
            }
        }
    }
}
