/*
 * Holds the display state of one left-menu entry as WPF dependency properties, so XAML can bind to
 * its text, tooltip, image, icon kind, badge, busy spinner and the view model to show. Setting
 * LocKey looks the key up through Loc and writes the result into both MenuText and ViewHeader, and
 * every later Loc.LanguageChanged event repeats that lookup for the current key. Setting IsBusy
 * drives the read-only SpinnerIsVisible through a property-changed callback, so callers set IsBusy
 * and bind to SpinnerIsVisible.
 */
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace FENDANIA.App.UI.ViewModels
{
    public class MenuItemModel : DependencyObject
    {
        public MenuItemModel()
        {
            // The handler ignores its arguments and re-reads the current LocKey, so a language
            // switch relabels the item without LocKey having to be assigned again.
            Loc.LanguageChanged += (_, _) => ApplyLocalizedText();
        }

        public string LocKey
        {
            get => (string)GetValue(LocKeyProperty);
            set => SetValue(LocKeyProperty, value);
        }

        /// <summary>
        /// The default is null, so nothing is looked up until a key is assigned; WPF runs the
        /// callback only when the value actually changes, so assigning the same key twice does not
        /// trigger a second lookup.
        /// </summary>
        public static readonly DependencyProperty LocKeyProperty =
            DependencyProperty.Register(nameof(LocKey), typeof(string), typeof(MenuItemModel),
                new PropertyMetadata(null, OnLocKeyChanged));

        private static void OnLocKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MenuItemModel m) m.ApplyLocalizedText();
        }

        /// <summary>
        /// A null or empty key returns early, leaving any MenuText or ViewHeader that was set
        /// directly untouched; otherwise both receive the same looked-up string, which overwrites a
        /// header that was set earlier.
        /// </summary>
        private void ApplyLocalizedText()
        {
            if (string.IsNullOrEmpty(LocKey)) return;
            var text = Loc.Get(LocKey);
            MenuText = text;
            ViewHeader = text;
        }

        /// <summary>
        /// Header of the view when the user is viewing it.
        /// </summary>
        public string ViewHeader
        {
            get { return (string)GetValue(ViewHeaderProperty); }
            set { SetValue(ViewHeaderProperty, value); }
        }

        public static readonly DependencyProperty ViewHeaderProperty =
            DependencyProperty.Register(nameof(ViewHeader), typeof(string), typeof(MenuItemModel), new PropertyMetadata(null));

        /// <summary>
        /// The text displayed on the left menu for the user to select this MenuView.
        /// </summary>
        public string MenuText
        {
            get { return (string)GetValue(MenuTextProperty); }
            set { SetValue(MenuTextProperty, value); }
        }

        public static readonly DependencyProperty MenuTextProperty =
            DependencyProperty.Register(nameof(MenuText), typeof(string), typeof(MenuItemModel), new PropertyMetadata(null));

        /// <summary>
        /// The tooltip displayed by the user on the left menu.
        /// </summary>
        public string MenuTooltip
        {
            get { return (string)GetValue(MenuTooltipProperty); }
            set { SetValue(MenuTooltipProperty, value); }
        }

        public static readonly DependencyProperty MenuTooltipProperty =
            DependencyProperty.Register(nameof(MenuTooltip), typeof(string), typeof(MenuItemModel), new PropertyMetadata(null));

        /// <summary>
        /// The view model to display for this MenuView
        /// </summary>
        public ICommonViewModel ViewModel
        {
            get { return (ICommonViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ICommonViewModel), typeof(MenuItemModel),
                new FrameworkPropertyMetadata(default(ICommonViewModel)));

        /// <summary>
        /// The Image displayed by the user on the left menu.
        /// </summary>
        public ImageSource MenuImage
        {
            get => (ImageSource)GetValue(MenuImageProperty);
            set => SetValue(MenuImageProperty, value);
        }

        public static readonly DependencyProperty MenuImageProperty =
            DependencyProperty.Register(nameof(MenuImage), typeof(ImageSource), typeof(MenuItemModel),
                new PropertyMetadata(null));


        /// <summary>
        /// Indicates whether the view model is busy doing work.
        /// </summary>
        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(MenuItemModel),
            new PropertyMetadata(false, OnIsBusyChanged));

        /// <summary>
        /// SpinnerIsVisible has no setter, so this callback is the only place in the class that
        /// writes it; the new bool is converted with ToVisibility and written through
        /// WpfHelper.Invoke at Normal priority rather than directly.
        /// </summary>
        private static void OnIsBusyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MenuItemModel model)
            {
                ZalnoRia.Core.WPF.Helpers.WpfHelper.Invoke(() =>
                {
                    bool value = (bool)e.NewValue;
                    model.SetValue(SpinnerIsVisibleProperty, value.ToVisibility());
                }, DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Indicates whether a spinner should be visible next to the display name of the menu view.
        /// </summary>
        public Visibility SpinnerIsVisible => (Visibility)GetValue(SpinnerIsVisibleProperty);

        /// <summary>
        /// The Collapsed default keeps the spinner hidden at first; because IsBusy defaults to
        /// false, its callback does not run until IsBusy is first set to true.
        /// </summary>
        public static readonly DependencyProperty SpinnerIsVisibleProperty =
            DependencyProperty.Register(nameof(SpinnerIsVisible), typeof(Visibility), typeof(MenuItemModel),
            new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Gets or sets the icon kind.
        /// </summary>
        public FENDANIA.IconPacks.PackIconQIKind Kind
        {
            get { return (FENDANIA.IconPacks.PackIconQIKind)GetValue(IconKindProperty); }
            set { SetValue(IconKindProperty, value); }
        }

        /// <summary>
        /// Registered under the literal name "Kind" so it matches the Kind wrapper property, even
        /// though the field is called IconKindProperty; the default is PackIconQIKind.None.
        /// </summary>
        public static readonly DependencyProperty IconKindProperty =
         DependencyProperty.Register("Kind", typeof(FENDANIA.IconPacks.PackIconQIKind), typeof(MenuItemModel),
             new PropertyMetadata(FENDANIA.IconPacks.PackIconQIKind.None));

        public int? BadgeCount
        {
            get => (int?)GetValue(BadgeCountProperty);
            set => SetValue(BadgeCountProperty, value);
        }

        public static readonly DependencyProperty BadgeCountProperty =
            DependencyProperty.Register(nameof(BadgeCount), typeof(int?), typeof(MenuItemModel), new PropertyMetadata(null));

        public string? BadgeTooltip
        {
            get => (string?)GetValue(BadgeTooltipProperty);
            set => SetValue(BadgeTooltipProperty, value);
        }

        /// <summary>
        /// Registered with typeof(string) because the string? annotation has no separate runtime
        /// type; null is the default, as for BadgeCount.
        /// </summary>
        public static readonly DependencyProperty BadgeTooltipProperty =
            DependencyProperty.Register(nameof(BadgeTooltip), typeof(string), typeof(MenuItemModel), new PropertyMetadata(null));
    }
}
