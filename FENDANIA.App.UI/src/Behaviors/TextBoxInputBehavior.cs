/*
 * Turns a TextBox into a whole-number or time editor through attached properties. Moving Kind away
 * from None hooks handlers that filter typed, pasted and dropped digits, step the value with the
 * Up and Down keys, and commit the text on Return or when focus is lost. Moving Kind back to None
 * unhooks them. Committed values go through SetBoundValue, which raises a per-TextBox flag so the
 * value-changed callbacks skip their own reformat while the write is in progress. The display text
 * is then rebuilt from the stored value. With AutoSize on a Time box, Width is sized to the widest
 * minute of the day, and a signature string caches that measurement.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace FENDANIA.App.UI.Behaviors;

public static class TextBoxInputBehavior
{
    /// <summary>
    /// Holds per-TextBox state without keeping the TextBox alive. Entries are created lazily by
    /// GetOrCreateValue in several places and are removed only in Detach.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, InputState> States = new();

    /// <summary>
    /// Every other behavior keys off this value. OnKindChanged attaches handlers only on a None to
    /// non-None transition.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached("Kind", typeof(TextBoxInputKind), typeof(TextBoxInputBehavior),
            new PropertyMetadata(TextBoxInputKind.None, OnKindChanged));

    /// <summary>
    /// Typed as object so it can bind to a source of any numeric type.
    /// SetNumericValuePreservingType converts written values back to the runtime type of the
    /// current value.
    /// </summary>
    public static readonly DependencyProperty NumericValueProperty =
        DependencyProperty.RegisterAttached("NumericValue", typeof(object), typeof(TextBoxInputBehavior),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnNumericValueChanged));

    /// <summary>
    /// DateTime.MinValue is the default, so an unbound Time box formats that value.
    /// </summary>
    public static readonly DependencyProperty TimeValueProperty =
        DependencyProperty.RegisterAttached("TimeValue", typeof(DateTime), typeof(TextBoxInputBehavior),
            new FrameworkPropertyMetadata(DateTime.MinValue, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTimeValueChanged));

    /// <summary>
    /// Minimum and Maximum bound both parsing and stepping, and default to the full int range.
    /// Minimum is also the fallback when the bound value cannot be converted to int.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.RegisterAttached("Minimum", typeof(int), typeof(TextBoxInputBehavior),
            new PropertyMetadata(int.MinValue));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.RegisterAttached("Maximum", typeof(int), typeof(TextBoxInputBehavior),
            new PropertyMetadata(int.MaxValue));

    /// <summary>
    /// The coerce callback raises any value below 1 to 1, so 0 or -5 become 1. The step direction
    /// comes from the key pressed, not from the sign of this value.
    /// </summary>
    public static readonly DependencyProperty StepperProperty =
        DependencyProperty.RegisterAttached("Stepper", typeof(int), typeof(TextBoxInputBehavior),
            new PropertyMetadata(1, null, (_, value) => Math.Max(1, (int)value)));

    /// <summary>
    /// Takes effect only while Kind is Time, because RefreshAutoWidth returns early for other
    /// kinds.
    /// </summary>
    public static readonly DependencyProperty AutoSizeProperty =
        DependencyProperty.RegisterAttached("AutoSize", typeof(bool), typeof(TextBoxInputBehavior),
            new PropertyMetadata(false, OnAutoSizeChanged));

    public static TextBoxInputKind GetKind(DependencyObject element) => (TextBoxInputKind)element.GetValue(KindProperty);
    public static void SetKind(DependencyObject element, TextBoxInputKind value) => element.SetValue(KindProperty, value);

    public static object? GetNumericValue(DependencyObject element) => element.GetValue(NumericValueProperty);
    public static void SetNumericValue(DependencyObject element, object? value) => element.SetValue(NumericValueProperty, value);

    public static DateTime GetTimeValue(DependencyObject element) => (DateTime)element.GetValue(TimeValueProperty);
    public static void SetTimeValue(DependencyObject element, DateTime value) => element.SetValue(TimeValueProperty, value);

    public static int GetMinimum(DependencyObject element) => (int)element.GetValue(MinimumProperty);
    public static void SetMinimum(DependencyObject element, int value) => element.SetValue(MinimumProperty, value);

    public static int GetMaximum(DependencyObject element) => (int)element.GetValue(MaximumProperty);
    public static void SetMaximum(DependencyObject element, int value) => element.SetValue(MaximumProperty, value);

    public static int GetStepper(DependencyObject element) => (int)element.GetValue(StepperProperty);
    public static void SetStepper(DependencyObject element, int value) => element.SetValue(StepperProperty, value);

    public static bool GetAutoSize(DependencyObject element) => (bool)element.GetValue(AutoSizeProperty);
    public static void SetAutoSize(DependencyObject element, bool value) => element.SetValue(AutoSizeProperty, value);

    /// <summary>
    /// Commits the current display text to the configured source value.  Invalid input is written back
    /// in culture-aware canonical display format and leaves the source value unchanged.
    /// </summary>
    public static bool Commit(TextBox textBox)
    {
        ArgumentNullException.ThrowIfNull(textBox);

        // None, and any kind not listed here, returns false and leaves both the text and the value
        // untouched.
        return GetKind(textBox) switch
        {
            TextBoxInputKind.WholeNumber => CommitInteger(textBox),
            TextBoxInputKind.Time => CommitTime(textBox),
            _ => false,
        };
    }

    private static void OnKindChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        // Setting Kind on anything other than a TextBox throws, including a reset to None.
        if (dependencyObject is not TextBox textBox)
        {
            throw new InvalidOperationException("TextBoxInputBehavior can only be used with a TextBox.");
        }

        var oldKind = (TextBoxInputKind)args.OldValue;
        var newKind = (TextBoxInputKind)args.NewValue;

        // Attaching only on the None transition keeps a WholeNumber to Time switch from
        // subscribing every handler a second time.
        if (oldKind == TextBoxInputKind.None && newKind != TextBoxInputKind.None)
        {
            Attach(textBox);
        }
        else if (oldKind != TextBoxInputKind.None && newKind == TextBoxInputKind.None)
        {
            // Detach already restores the width and drops the state, and a None box has no format,
            // so the rest is skipped.
            Detach(textBox);
            return;
        }

        // Auto width applies only to Time, and RefreshAutoWidth returns early for other kinds, so
        // the overridden width must be put back here.
        if (oldKind == TextBoxInputKind.Time && newKind != TextBoxInputKind.Time)
        {
            RestoreAutoWidth(textBox);
        }

        FormatCurrentValue(textBox);
        RefreshAutoWidth(textBox);
    }

    private static void OnNumericValueChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs _)
    {
        // IsUpdatingValue is true only inside SetBoundValue. The caller of SetBoundValue reformats
        // afterwards, so reformatting here as well would be redundant.
        if (dependencyObject is TextBox textBox && GetKind(textBox) == TextBoxInputKind.WholeNumber &&
            States.GetOrCreateValue(textBox).IsUpdatingValue is false)
        {
            FormatCurrentValue(textBox);
        }
    }

    private static void OnTimeValueChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs _)
    {
        if (dependencyObject is TextBox textBox && GetKind(textBox) == TextBoxInputKind.Time &&
            States.GetOrCreateValue(textBox).IsUpdatingValue is false)
        {
            FormatCurrentValue(textBox);
            // The layout signature does not include the value, so this usually returns at the
            // cache check unless fonts, culture or DPI have changed.
            RefreshAutoWidth(textBox);
        }
    }

    private static void OnAutoSizeChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not TextBox textBox)
        {
            return;
        }

        if ((bool)args.NewValue)
        {
            RefreshAutoWidth(textBox);
        }
        else
        {
            RestoreAutoWidth(textBox);
        }
    }

    private static void Attach(TextBox textBox)
    {
        InputState state = States.GetOrCreateValue(textBox);
        // The lambda is stored so that Detach can unsubscribe this exact delegate instance,
        // because a new lambda would not match.
        state.LayoutUpdatedHandler ??= (_, _) => RefreshAutoWidth(textBox);

        textBox.Loaded += OnLoaded;
        // LayoutUpdated fires often, so RefreshAutoWidth relies on its signature check to stay
        // cheap.
        textBox.LayoutUpdated += state.LayoutUpdatedHandler;
        textBox.PreviewTextInput += OnPreviewTextInput;
        textBox.PreviewKeyDown += OnPreviewKeyDown;
        textBox.LostKeyboardFocus += OnLostKeyboardFocus;
        textBox.PreviewDrop += OnPreviewDrop;
        DataObject.AddPastingHandler(textBox, OnPasting);
    }

    private static void Detach(TextBox textBox)
    {
        textBox.Loaded -= OnLoaded;
        // TryGetValue is used so that detaching never creates state just to tear it down.
        if (States.TryGetValue(textBox, out InputState? state) && state.LayoutUpdatedHandler is not null)
        {
            textBox.LayoutUpdated -= state.LayoutUpdatedHandler;
        }

        textBox.PreviewTextInput -= OnPreviewTextInput;
        textBox.PreviewKeyDown -= OnPreviewKeyDown;
        textBox.LostKeyboardFocus -= OnLostKeyboardFocus;
        textBox.PreviewDrop -= OnPreviewDrop;
        DataObject.RemovePastingHandler(textBox, OnPasting);

        // Puts back the Width that was captured before the behavior took it over. Removing the
        // state afterwards means a later Attach starts with OwnsWidth false and no cached
        // signature.
        if (States.TryGetValue(textBox, out state) && state.OwnsWidth)
        {
            textBox.SetCurrentValue(FrameworkElement.WidthProperty, state.OriginalWidth);
        }

        States.Remove(textBox);
    }

    private static void OnLoaded(object sender, RoutedEventArgs _)
        => FormatAndSize((TextBox)sender);

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs args)
    {
        var textBox = (TextBox)sender;
        // Only whole numbers filter keystrokes. Time text is free-form and is validated only on
        // commit.
        if (GetKind(textBox) == TextBoxInputKind.WholeNumber &&
            !TextBoxInputCodec.ContainsOnlyDecimalDigits(args.Text))
        {
            args.Handled = true;
        }
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs args)
    {
        var textBox = (TextBox)sender;
        if (GetKind(textBox) != TextBoxInputKind.WholeNumber)
        {
            return;
        }

        // Tries UnicodeText first, then plain Text. Any rejected content cancels the whole paste
        // rather than filtering it.
        var data = args.DataObject.GetData(System.Windows.DataFormats.UnicodeText) as string ??
                   args.DataObject.GetData(System.Windows.DataFormats.Text) as string;
        if (!TextBoxInputCodec.ContainsOnlyDecimalDigits(data))
        {
            args.CancelCommand();
        }
    }

    private static void OnPreviewDrop(object sender, DragEventArgs args)
    {
        var textBox = (TextBox)sender;
        if (GetKind(textBox) != TextBoxInputKind.WholeNumber)
        {
            return;
        }

        var data = args.Data.GetData(System.Windows.DataFormats.UnicodeText) as string ??
                   args.Data.GetData(System.Windows.DataFormats.Text) as string;
        if (!TextBoxInputCodec.ContainsOnlyDecimalDigits(data))
        {
            // Marking the preview event handled keeps the TextBox from inserting the dropped text.
            args.Handled = true;
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs args)
    {
        var textBox = (TextBox)sender;
        switch (args.Key)
        {
            // Return commits whatever is typed, and the result is ignored. Marking these keys
            // handled keeps the TextBox from also processing them, for example as caret movement.
            case Key.Return:
                Commit(textBox);
                args.Handled = true;
                break;
            case Key.Up:
                Step(textBox, 1);
                args.Handled = true;
                break;
            case Key.Down:
                Step(textBox, -1);
                args.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Leaving the box commits, so invalid text is replaced by the formatted current value rather
    /// than left on screen.
    /// </summary>
    private static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs _)
        => Commit((TextBox)sender);

    private static bool CommitInteger(TextBox textBox)
    {
        // On failure the text reverts to the stored value and the source is not written.
        if (!TextBoxInputCodec.TryParseInteger(textBox.Text, GetMinimum(textBox), GetMaximum(textBox), out int value))
        {
            FormatCurrentValue(textBox);
            return false;
        }

        SetNumericValuePreservingType(textBox, value);
        // Reformatting after a successful write shows the canonical form of what was stored.
        FormatCurrentValue(textBox);
        return true;
    }

    private static bool CommitTime(TextBox textBox)
    {
        DateTime current = GetTimeValue(textBox);
        // The current bound time is passed to the parser together with the text. A failed parse
        // reverts the display.
        if (!TextBoxInputCodec.TryParseTime(textBox.Text, CultureInfo.CurrentCulture, current, out DateTime value))
        {
            FormatCurrentValue(textBox);
            return false;
        }

        SetBoundValue(textBox, TimeValueProperty, value);
        FormatCurrentValue(textBox);
        return true;
    }

    private static void Step(TextBox textBox, int direction)
    {
        // For example, a Stepper of 5 with the Down key gives a delta of -5.
        int delta = GetStepper(textBox) * direction;
        switch (GetKind(textBox))
        {
            case TextBoxInputKind.WholeNumber:
            {
                // Picks the base for the step. If the bound value converts, the typed text is used
                // when it parses within range, otherwise the bound value is used. If the bound
                // value does not convert, the base is Minimum and the typed text is ignored. For
                // example, with a bound value of 10, typed text "15" and a Stepper of 5, pressing
                // Up steps from 15.
                int current = TryGetCurrentInteger(textBox, out int currentValue)
                    ? TextBoxInputCodec.TryParseInteger(textBox.Text, GetMinimum(textBox), GetMaximum(textBox), out int typedValue)
                        ? typedValue
                        : currentValue
                    : GetMinimum(textBox);
                int stepped = TextBoxInputCodec.StepInteger(current, delta, GetMinimum(textBox), GetMaximum(textBox));
                SetNumericValuePreservingType(textBox, stepped);
                break;
            }
            case TextBoxInputKind.Time:
            {
                DateTime current = GetTimeValue(textBox);
                // Unparseable typed text is ignored and the step starts from the bound time.
                if (TextBoxInputCodec.TryParseTime(textBox.Text, CultureInfo.CurrentCulture, current, out DateTime typedValue))
                {
                    current = typedValue;
                }

                SetBoundValue(textBox, TimeValueProperty, TextBoxInputCodec.StepTime(current, delta));
                break;
            }
        }

        // The text is rebuilt after stepping, so any partially typed input is replaced by the new
        // value.
        FormatCurrentValue(textBox);
    }

    private static bool TryGetCurrentInteger(TextBox textBox, out int value)
    {
        try
        {
            // Convert.ToInt32 returns 0 for null and rounds fractional values, so 2.5 becomes 2
            // and 3.7 becomes 4. A value that is not IConvertible, a non-numeric string, or an
            // out-of-range value lands in the catch below.
            value = Convert.ToInt32(GetNumericValue(textBox), CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            // The out value is Minimum, but callers such as FormatCurrentValue check the false
            // result first and skip the update.
            value = GetMinimum(textBox);
            return false;
        }
    }

    private static void SetNumericValuePreservingType(TextBox textBox, int value)
    {
        object? current = GetNumericValue(textBox);
        // A null current value is replaced by a boxed int. Otherwise the result keeps the source's
        // type, so a long source receives a long 7 rather than an int 7.
        object numericValue = current is null
            ? value
            : Convert.ChangeType(value, current.GetType(), CultureInfo.InvariantCulture);
        SetBoundValue(textBox, NumericValueProperty, numericValue);
    }

    private static void SetBoundValue(TextBox textBox, DependencyProperty property, object? value)
    {
        InputState state = States.GetOrCreateValue(textBox);
        // The flag is raised before the write so that the value-changed callbacks do not reformat
        // mid-update, and finally clears it even if UpdateSource throws.
        state.IsUpdatingValue = true;
        try
        {
            // SetCurrentValue changes the value while leaving any binding on the property in
            // place, whereas SetValue would replace it.
            textBox.SetCurrentValue(property, value);

            // Two-way bindings created in code may use UpdateSourceTrigger=Explicit. Commit that
            // expression explicitly; otherwise PropertyChanged never reaches the view-model.
            BindingExpressionBase? expression = BindingOperations.GetBindingExpression(textBox, property);
            expression?.UpdateSource();
        }
        finally
        {
            state.IsUpdatingValue = false;
        }
    }

    private static void FormatAndSize(TextBox textBox)
    {
        FormatCurrentValue(textBox);
        RefreshAutoWidth(textBox);
    }

    private static void FormatCurrentValue(TextBox textBox)
    {
        // A WholeNumber value that cannot be converted, or a None kind, leaves the text as it is.
        switch (GetKind(textBox))
        {
            case TextBoxInputKind.WholeNumber when TryGetCurrentInteger(textBox, out int value):
                textBox.Text = TextBoxInputCodec.FormatInteger(value);
                break;
            case TextBoxInputKind.Time:
                textBox.Text = TextBoxInputCodec.FormatTime(GetTimeValue(textBox), CultureInfo.CurrentCulture);
                break;
        }

        // The caret moves to the end after every format, even when the text itself did not change.
        textBox.CaretIndex = textBox.Text.Length;
    }

    private static void RefreshAutoWidth(TextBox textBox)
    {
        if (!GetAutoSize(textBox) || GetKind(textBox) != TextBoxInputKind.Time)
        {
            return;
        }

        InputState state = States.GetOrCreateValue(textBox);
        // The width is captured only once, before the first override, so later refreshes do not
        // record the behavior's own width as the original. NaN is the default value for Width.
        if (!state.OwnsWidth)
        {
            state.OriginalWidth = textBox.Width;
            state.OwnsWidth = true;
        }

        CultureInfo culture = CultureInfo.CurrentCulture;
        var dpi = VisualTreeHelper.GetDpi(textBox);
        // Combines every input that affects the measured width. The value is left out because
        // every minute of the day is measured anyway, so an unchanged signature means the previous
        // width still holds.
        string signature = string.Join("|",
            culture.Name,
            TextBoxInputCodec.GetMinuteTimePattern(culture),
            textBox.FontFamily.Source,
            textBox.FontSize.ToString("R", CultureInfo.InvariantCulture),
            textBox.FontStyle,
            textBox.FontWeight,
            textBox.FontStretch,
            textBox.FlowDirection,
            dpi.PixelsPerDip.ToString("R", CultureInfo.InvariantCulture),
            textBox.Padding,
            textBox.BorderThickness,
            textBox.MinWidth.ToString("R", CultureInfo.InvariantCulture),
            textBox.MaxWidth.ToString("R", CultureInfo.InvariantCulture));

        if (state.LayoutSignature == signature)
        {
            return;
        }

        state.LayoutSignature = signature;
        var typeface = new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch);

        // Measure every possible minute along a virtual day: culture-specific separators, AM/PM
        // markers, right-to-left display, and any digit variants are included. The trailing slack
        // covers the caret and TextBox's own right edge, so typed characters do not get clipped.
        double maxTextWidth = TextBoxInputCodec.GetFormattedMinuteTimes(culture)
            .Distinct(StringComparer.CurrentCulture)
            .Max(time => new FormattedText(
                    time,
                    culture,
                    textBox.FlowDirection,
                    typeface,
                    textBox.FontSize,
                    Brushes.Black,
                    dpi.PixelsPerDip)
                .WidthIncludingTrailingWhitespace);

        // For example, padding of 2 plus 2, a border of 1 plus 1 and a CaretWidth of 1 give
        // 2+2+1+1+max(4, 3) = 10, so text 61.3 wide yields Ceiling(71.3) = 72.
        double trailingSlack = textBox.Padding.Left + textBox.Padding.Right +
                               textBox.BorderThickness.Left + textBox.BorderThickness.Right +
                               Math.Max(4.0, SystemParameters.CaretWidth + 2.0);
        double desiredWidth = Math.Ceiling(maxTextWidth + trailingSlack);
        // Math.Min is applied before Math.Max, so MinWidth wins when it exceeds MaxWidth.
        desiredWidth = Math.Max(textBox.MinWidth, Math.Min(textBox.MaxWidth, desiredWidth));
        textBox.SetCurrentValue(FrameworkElement.WidthProperty, desiredWidth);
    }

    private static void RestoreAutoWidth(TextBox textBox)
    {
        if (!States.TryGetValue(textBox, out InputState? state) || !state.OwnsWidth)
        {
            return;
        }

        textBox.SetCurrentValue(FrameworkElement.WidthProperty, state.OriginalWidth);
        state.OwnsWidth = false;
        // Clearing the signature makes the next refresh re-measure and capture the original width
        // again, instead of returning at the cache check.
        state.LayoutSignature = null;
    }

    /// <summary>
    /// Per-TextBox bookkeeping stored in States.
    /// </summary>
    private sealed class InputState
    {
        /// <summary>
        /// Re-entrancy flag that is true only while SetBoundValue is writing.
        /// </summary>
        public bool IsUpdatingValue { get; set; }
        /// <summary>
        /// True while the behavior has overridden Width. OriginalWidth holds the value to restore
        /// when the override ends.
        /// </summary>
        public bool OwnsWidth { get; set; }
        public double OriginalWidth { get; set; } = double.NaN;
        /// <summary>
        /// Cache key for the last width measurement. Null forces the next refresh to re-measure.
        /// </summary>
        public string? LayoutSignature { get; set; }
        public EventHandler? LayoutUpdatedHandler { get; set; }
    }
}
