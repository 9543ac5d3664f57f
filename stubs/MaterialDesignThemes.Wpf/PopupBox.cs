// Stand-in for MaterialDesignThemes.Wpf, which is not served: only the members the project calls,
// written from those callers. A PopupBox is a toggle button showing its Content; checking it opens
// PopupContent in a popup below it, which closes again on a click outside.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MaterialDesignThemes.Wpf
{
    public class PopupBox : ContentControl
    {
        public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(
            nameof(PopupContent), typeof(object), typeof(PopupBox), new PropertyMetadata(null));

        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register(
            nameof(IsPopupOpen), typeof(bool), typeof(PopupBox), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        private static readonly ControlTemplate BoxTemplate = CreateTemplate();

        public PopupBox() => Template = BoxTemplate;

        public object? PopupContent
        {
            get => GetValue(PopupContentProperty);
            set => SetValue(PopupContentProperty, value);
        }

        /// <summary>Whether the popup is shown; the toggle and a click outside the popup change it.</summary>
        public bool IsPopupOpen
        {
            get => (bool)GetValue(IsPopupOpenProperty);
            set => SetValue(IsPopupOpenProperty, value);
        }

        private static ControlTemplate CreateTemplate()
        {
            Binding OpenBinding() => new(nameof(IsPopupOpen)) { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay };
            var toggle = new FrameworkElementFactory(typeof(ToggleButton));
            toggle.SetValue(ContentProperty, new TemplateBindingExtension(ContentProperty));
            toggle.SetBinding(ToggleButton.IsCheckedProperty, OpenBinding());
            var popupContent = new FrameworkElementFactory(typeof(ContentControl));
            popupContent.SetValue(ContentProperty, new TemplateBindingExtension(PopupContentProperty));
            var card = new FrameworkElementFactory(typeof(Border));
            card.SetResourceReference(Border.BackgroundProperty, SystemColors.WindowBrushKey);
            card.SetResourceReference(Border.BorderBrushProperty, SystemColors.ActiveBorderBrushKey);
            card.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            card.AppendChild(popupContent);
            var popup = new FrameworkElementFactory(typeof(Popup));
            popup.SetValue(Popup.StaysOpenProperty, false);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetBinding(Popup.IsOpenProperty, OpenBinding());
            popup.AppendChild(card);
            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(toggle);
            root.AppendChild(popup);
            var template = new ControlTemplate(typeof(PopupBox)) { VisualTree = root };
            template.Seal();
            return template;
        }
    }
}
