/*
 * Attached properties animate a FrameworkElement's width between a natural expanded size and a
 * fixed collapsed size. Changing IsExpanded increments a per-element generation counter. If the
 * element is loaded, the change queues BeginTransition at Loaded dispatcher priority with the
 * width measured at the moment of the change. BeginTransition picks start and end widths and
 * animates between them, and CompleteTransition then either clears the local Width or pins it to
 * CollapsedWidth. The generation number lets any later change or load make earlier queued
 * callbacks and animation completions return without acting. An element that is not yet loaded
 * only gets a one-time Loaded handler, which snaps to the final width without animating.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace FENDANIA.App.UI.Behaviors;

/// <summary>
/// Animates the navigation rail between expanded and collapsed widths.
/// </summary>
/// <remarks>
/// Expanded mode leaves <see cref="FrameworkElement.WidthProperty"/> local-value-free so the
/// element can size naturally. Collapsed mode animates to an explicit width and keeps it.
/// Callers can change the property before the rail initializes.
/// </remarks>
public static class NavigationRailTransition
{
    /// <summary>
    /// Weakly keyed, so the stored state does not keep an element alive; GetState creates an entry
    /// on first use.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, TransitionState> States = new();

    private static readonly Duration AnimationDuration =
        new(TimeSpan.FromMilliseconds(180));

    /// <summary>
    /// Defaults to true, so an element with no setting starts expanded and keeps its natural width.
    /// </summary>
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.RegisterAttached(
            "IsExpanded",
            typeof(bool),
            typeof(NavigationRailTransition),
            new PropertyMetadata(true, OnIsExpandedChanged));

    /// <summary>
    /// Defaults to 52; NaN, infinite or negative values fail IsValidCollapsedWidth and are rejected
    /// before the change callback runs.
    /// </summary>
    public static readonly DependencyProperty CollapsedWidthProperty =
        DependencyProperty.RegisterAttached(
            "CollapsedWidth",
            typeof(double),
            typeof(NavigationRailTransition),
            new PropertyMetadata(52d, OnCollapsedWidthChanged),
            IsValidCollapsedWidth);

    public static bool GetIsExpanded(DependencyObject element) =>
        (bool)element.GetValue(IsExpandedProperty);

    public static void SetIsExpanded(DependencyObject element, bool value) =>
        element.SetValue(IsExpandedProperty, value);

    public static double GetCollapsedWidth(DependencyObject element) =>
        (double)element.GetValue(CollapsedWidthProperty);

    public static void SetCollapsedWidth(DependencyObject element, double value) =>
        element.SetValue(CollapsedWidthProperty, value);

    private static bool IsValidCollapsedWidth(object? value) =>
        value is double width && double.IsFinite(width) && width >= 0;

    private static void OnCollapsedWidthChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        // Only a loaded, collapsed element needs its width changed now; an expanded one reads the
        // value on its next collapse, and an unloaded one reads it in OnElementLoaded.
        if (dependencyObject is not FrameworkElement element
            || !element.IsLoaded
            || GetIsExpanded(element))
        {
            return;
        }

        // A running Width animation would take precedence over the new value until it ended, so it
        // is removed first.
        StopAnimation(element);
        element.SetCurrentValue(FrameworkElement.WidthProperty, (double)args.NewValue);
    }

    private static void OnIsExpandedChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not FrameworkElement element)
        {
            return;
        }

        var state = GetState(element);
        // Each change takes a new generation, so callbacks queued for older values do nothing;
        // toggling twice quickly leaves generation 2, and the callback carrying 1 returns at once.
        var generation = ++state.Generation;

        if (!element.IsLoaded)
        {
            // Subscribe at most once however often the value changes before load; the handler
            // reads the latest value itself.
            if (!state.AwaitingLoad)
            {
                state.AwaitingLoad = true;
                element.Loaded += OnElementLoaded;
            }

            return;
        }

        // Read now rather than in the queued callback, so the animation starts from the width
        // shown when the value changed.
        var currentWidth = element.ActualWidth;

        // Deferred to Loaded priority so layout work already pending runs first; the closure
        // carries the generation so staleness can be checked.
        element.Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() => BeginTransition(
                element,
                (bool)args.NewValue,
                currentWidth,
                generation)));
    }

    private static void OnElementLoaded(object sender, RoutedEventArgs args)
    {
        var element = (FrameworkElement)sender;
        element.Loaded -= OnElementLoaded;

        var state = GetState(element);
        state.AwaitingLoad = false;
        // Invalidates any transition or animation completion still pending for this element.
        state.Generation++;
        StopAnimation(element);

        if (GetIsExpanded(element))
        {
            element.ClearValue(FrameworkElement.WidthProperty);
        }
        else
        {
            element.SetCurrentValue(
                FrameworkElement.WidthProperty,
                GetCollapsedWidth(element));
        }
    }

    private static void BeginTransition(
        FrameworkElement element,
        bool isExpanded,
        double previousActualWidth,
        int generation)
    {
        var state = GetState(element);
        if (generation != state.Generation || !element.IsLoaded)
        {
            return;
        }

        var collapsedWidth = GetCollapsedWidth(element);
        var fromWidth = previousActualWidth;
        double toWidth;

        // Expanding clears the local width and measures with unlimited space to find the natural
        // width, which becomes the target; collapsed at 52 with a desired width of 240 animates 52
        // to 240. A start width of 0 or non-finite falls back to the collapsed width.
        if (isExpanded)
        {
            StopAnimation(element);
            element.ClearValue(FrameworkElement.WidthProperty);
            element.Measure(
                new Size(double.PositiveInfinity, double.PositiveInfinity));
            toWidth = Math.Max(collapsedWidth, element.DesiredSize.Width);

            fromWidth = double.IsFinite(fromWidth) && fromWidth > 0
                ? fromWidth
                : collapsedWidth;
        }
        else
        {
            toWidth = collapsedWidth;

            // Without a usable measured width, collapsing starts from the larger of the collapsed
            // width and the last desired width.
            if (!double.IsFinite(fromWidth) || fromWidth <= 0)
            {
                fromWidth = Math.Max(
                    collapsedWidth,
                    element.DesiredSize.Width);
            }
        }

        // Less than half a unit of travel is not animated; the final state is applied directly.
        if (Math.Abs(fromWidth - toWidth) < 0.5)
        {
            CompleteTransition(element, isExpanded, generation);
            return;
        }

        // Holds the start width as the base value while the animation runs; CompleteTransition
        // replaces it with the final state.
        element.SetCurrentValue(FrameworkElement.WidthProperty, fromWidth);

        var animation = new DoubleAnimation(fromWidth, toWidth, AnimationDuration)
        {
            FillBehavior = FillBehavior.Stop,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
        };
        // The completion handler carries the generation too, so an animation overtaken by a newer
        // change does not apply its end state.
        animation.Completed += (_, _) =>
            CompleteTransition(element, isExpanded, generation);

        element.BeginAnimation(
            FrameworkElement.WidthProperty,
            animation,
            HandoffBehavior.SnapshotAndReplace);
    }

    private static void CompleteTransition(
        FrameworkElement element,
        bool isExpanded,
        int generation)
    {
        var state = GetState(element);
        if (generation != state.Generation
            || GetIsExpanded(element) != isExpanded)
        {
            return;
        }

        StopAnimation(element);

        // CollapsedWidth is read again here, so a change made during the animation is the one
        // kept.
        if (isExpanded)
        {
            element.ClearValue(FrameworkElement.WidthProperty);
        }
        else
        {
            element.SetCurrentValue(
                FrameworkElement.WidthProperty,
                GetCollapsedWidth(element));
        }
    }

    /// <summary>
    /// Passing null removes the animation on Width, so the local or default value applies again.
    /// </summary>
    private static void StopAnimation(FrameworkElement element) =>
        element.BeginAnimation(FrameworkElement.WidthProperty, null);

    private static TransitionState GetState(FrameworkElement element) =>
        States.GetValue(element, static _ => new TransitionState());

    private sealed class TransitionState
    {
        public int Generation { get; set; }

        public bool AwaitingLoad { get; set; }
    }
}
