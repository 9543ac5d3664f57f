/*
 * WPF control that draws one icon chosen by PackIconQIKind. Setting Kind, directly or through the
 * base class's SetKind, fires the property callback, which calls UpdateData to look the kind up in
 * the shared path-data index and store the result in Data. The static constructor points the
 * default style at this type so a style keyed on PackIconQI is applied.
 */
using System.Windows;
using MahApps.Metro.IconPacks;

namespace FENDANIA.IconPacks
{
    /// <summary>
    /// A control to display FENDANIA icons.
    /// </summary>
    [MetaData("Material Design Icons", "https://pictogrammers.com/library/mdi/", "https://github.com/Templarian/MaterialDesign?tab=License-1-ov-file#readme")]
    public class PackIconQI : PackIconControlBase
    {
        /// <seealso cref="Kind" />
        public static readonly DependencyProperty KindProperty
            = DependencyProperty.Register("Kind", typeof(PackIconQIKind), typeof(PackIconQI),
                new PropertyMetadata(PackIconQIKind.None, KindPropertyChangedCallback));

        /// <seealso cref="CornerRadius" />
        public static readonly DependencyProperty CornerRadiusProperty
            = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(PackIconQI),
                new PropertyMetadata(new CornerRadius()));

        /// <seealso cref="KindProperty" />
        public PackIconQIKind Kind
        {
            get => (PackIconQIKind)this.GetValue(KindProperty);
            set => this.SetValue(KindProperty, value);
        }


        static PackIconQI()
        {
            // Without this override the control keeps the base class's default style key and does
            // not pick up a style keyed on PackIconQI.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIconQI),
                            new FrameworkPropertyMetadata(typeof(PackIconQI)));
        }

        /// <inheritdoc />
        protected override void SetKind<TKind>(TKind iconKind)
        {
            // SetCurrentValue changes the value without replacing a binding or local value already
            // set on Kind.
            this.SetCurrentValue(KindProperty, iconKind);
        }

        /// <inheritdoc />
        protected override void UpdateData()
        {
            // None is the property default, so a freshly created control clears Data instead of
            // doing a lookup.
            if (this.Kind != PackIconQIKind.None)
            {
                string pathData = null;
                // If the index is null the call is skipped, and if the kind has no entry
                // TryGetValue writes null; either way Data ends up null.
                PackIconDataFactory<PackIconQIKind>.DataIndex.Value?.TryGetValue(this.Kind, out pathData);
                this.Data = pathData;
            }
            else
            {
                this.Data = null;
            }
        }

        private static void KindPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == e.OldValue)
                return;

            ((PackIconQI)dependencyObject).UpdateData();
        }


        public PackIconQI()
        { }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)this.GetValue(CornerRadiusProperty);
            set => this.SetValue(CornerRadiusProperty, value);
        }
    }
}
