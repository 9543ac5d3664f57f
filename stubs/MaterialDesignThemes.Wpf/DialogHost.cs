// Stand-in for MaterialDesignThemes.Wpf, which is not served: only the members the project calls,
// written from those callers. A DialogHost shows one dialog at a time as an overlay above its own
// content; the dialog content is shown through a ContentControl, so DataTemplates in resources pick
// its view as anywhere else in WPF.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public class DialogClosingEventArgs(object? parameter) : RoutedEventArgs
    {
        /// <summary>The close result: the CloseDialogCommand parameter, or null from Close(identifier).</summary>
        public object? Parameter { get; } = parameter;
    }

    public class DialogOpenedEventArgs : RoutedEventArgs
    {
    }

    /// <summary>
    /// Hosts dialogs above its content. While loaded it can be found by its Identifier: Show opens a dialog in the
    /// host with that identifier and completes with the close parameter when the dialog closes, either by
    /// CloseDialogCommand routed up from inside the host (its CommandParameter is the result) or by Close(identifier)
    /// (result null).
    /// </summary>
    public class DialogHost : ContentControl
    {
        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));

        private static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            "DialogContent", typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        private static readonly DependencyProperty DialogVisibilityProperty = DependencyProperty.Register(
            "DialogVisibility", typeof(Visibility), typeof(DialogHost), new PropertyMetadata(Visibility.Collapsed));

        private static readonly List<DialogHost> LoadedHosts = [];
        private static readonly ControlTemplate HostTemplate = CreateTemplate();

        private TaskCompletionSource<object?>? _session;
        private DialogClosingEventHandler? _closing;
        private IInputElement? _focusBeforeOpen;

        public DialogHost()
        {
            Template = HostTemplate;
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (_, e) => CloseDialog(e.Parameter), (_, e) => e.CanExecute = _session is not null));
            Loaded += (_, _) =>
            {
                lock (LoadedHosts)
                {
                    if (!LoadedHosts.Contains(this))
                        LoadedHosts.Add(this);
                }
            };
            Unloaded += (_, _) =>
            {
                lock (LoadedHosts)
                    LoadedHosts.Remove(this);
            };
        }

        public object? Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public static Task<object?> Show(object content, object dialogIdentifier)
            => Find(dialogIdentifier).Open(content, null, null);

        public static Task<object?> Show(object content, object dialogIdentifier, DialogClosingEventHandler closingEventHandler)
            => Find(dialogIdentifier).Open(content, null, closingEventHandler);

        public static Task<object?> Show(object content, object dialogIdentifier, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
            => Find(dialogIdentifier).Open(content, openedEventHandler, closingEventHandler);

        /// <summary>Whether a loaded host with this identifier has a dialog open; false when there is no such host.</summary>
        public static bool IsDialogOpen(object dialogIdentifier) => Matching(dialogIdentifier).Any(host => host._session is not null);

        /// <summary>Closes the open dialog of the host with this identifier; its Show completes with null.</summary>
        public static void Close(object dialogIdentifier)
        {
            var host = Find(dialogIdentifier);
            if (host._session is null)
                throw new InvalidOperationException($"The DialogHost '{dialogIdentifier}' has no open dialog.");
            host.CloseDialog(null);
        }

        private static DialogHost[] Matching(object dialogIdentifier)
        {
            lock (LoadedHosts)
                return LoadedHosts.Where(host => Equals(host.Identifier, dialogIdentifier)).ToArray();
        }

        private static DialogHost Find(object dialogIdentifier) => Matching(dialogIdentifier) switch
        {
            [var host] => host,
            [] => throw new InvalidOperationException($"No loaded DialogHost has the identifier '{dialogIdentifier}'."),
            _ => throw new InvalidOperationException($"More than one loaded DialogHost has the identifier '{dialogIdentifier}'."),
        };

        private Task<object?> Open(object content, DialogOpenedEventHandler? opened, DialogClosingEventHandler? closing)
        {
            if (_session is not null)
                throw new InvalidOperationException($"The DialogHost '{Identifier}' already has an open dialog.");
            var session = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _session = session;
            _closing = closing;
            _focusBeforeOpen = Keyboard.FocusedElement;
            SetValue(DialogContentProperty, content);
            SetValue(DialogVisibilityProperty, Visibility.Visible);
            opened?.Invoke(this, new DialogOpenedEventArgs());
            // Keyboard focus goes into the dialog once its view is built, so Tab stays in it and
            // CloseDialogCommand executed without a target routes from there up to this host.
            Dispatcher.InvokeAsync(() =>
            {
                if (_session == session && GetTemplateChild("PART_Dialog") is UIElement dialog)
                    dialog.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }, DispatcherPriority.Input);
            return session.Task;
        }

        /// <summary>Calls the closing handler while the dialog is still shown, then hides it and completes Show with the parameter.</summary>
        private void CloseDialog(object? parameter)
        {
            if (_session is not { } session)
                return;
            var closing = _closing;
            _session = null;
            _closing = null;
            closing?.Invoke(this, new DialogClosingEventArgs(parameter));
            if (_session is null) // the closing handler may have opened the next dialog
            {
                ClearValue(DialogContentProperty);
                ClearValue(DialogVisibilityProperty);
                _focusBeforeOpen?.Focus();
                _focusBeforeOpen = null;
            }
            session.SetResult(parameter);
        }

        /// <summary>The main window drags an open dialog by moving the host's first child with a TranslateTransform.</summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (VisualChildrenCount > 0 && GetVisualChild(0) is UIElement root)
                root.RenderTransform = new TranslateTransform();
        }

        /// <summary>A Grid with the host's content and, above it, a scrim holding the dialog card.</summary>
        private static ControlTemplate CreateTemplate()
        {
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            var dialog = new FrameworkElementFactory(typeof(ContentControl), "PART_Dialog");
            dialog.SetValue(ContentProperty, new TemplateBindingExtension(DialogContentProperty));
            dialog.SetValue(FocusableProperty, false);
            var card = new FrameworkElementFactory(typeof(Border));
            card.SetResourceReference(Border.BackgroundProperty, SystemColors.WindowBrushKey);
            card.SetResourceReference(TextElement.ForegroundProperty, SystemColors.WindowTextBrushKey);
            card.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            card.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            card.AppendChild(dialog);
            var scrim = new FrameworkElementFactory(typeof(Border));
            var scrimBrush = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            scrimBrush.Freeze();
            scrim.SetValue(Border.BackgroundProperty, scrimBrush);
            scrim.SetValue(VisibilityProperty, new TemplateBindingExtension(DialogVisibilityProperty));
            scrim.AppendChild(card);
            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(content);
            root.AppendChild(scrim);
            var template = new ControlTemplate(typeof(DialogHost)) { VisualTree = root };
            template.Seal();
            return template;
        }
    }
}
