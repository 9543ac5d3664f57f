/*
 * Turns notification launch arguments into app actions. The codec writes an action id and a
 * non-empty event id as "action=…&event=…" and reads that form back strictly. The router first
 * raises the main window through the activator, then decodes the arguments and finds the handler
 * registered for the action. Under a lock, it claims the activation once, so a duplicate callback
 * does nothing. Next, the handler's relevance check drops stale events before the handler runs.
 * Failures are logged rather than rethrown, and ResetClaim allows a claimed action and event to
 * run again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Notifications;

/// <summary>
/// A decoded activation of one of this application's notification buttons.
/// </summary>
public sealed record NotificationActivation(
    NotificationActionId ActionId,
    Guid EventId);

/// <summary>
/// Parses and formats the notification arguments without knowing the UI layout.
/// </summary>
public static class NotificationActivationCodec
{
    /// <summary>
    /// TryDecode rejects longer input before splitting it.
    /// </summary>
    private const int MaximumArgumentLength = 256;

    /// <summary>
    /// Formats an activation deterministically.
    /// </summary>
    public static string Encode(NotificationActionId actionId, Guid eventId)
    {
        // Enum.IsDefined rejects numeric casts that name no member, so every encoded action can be
        // decoded again.
        if (!Enum.IsDefined(actionId))
            throw new ArgumentOutOfRangeException(nameof(actionId));
        if (eventId == Guid.Empty)
            throw new ArgumentException("A notification event id is required.", nameof(eventId));
        // The "N" format writes the id as 32 hex digits without hyphens, which is the exact form
        // TryDecode requires through ParseExact "N".
        return $"action={actionId}&event={eventId:N}";
    }

    /// <summary>
    /// Attempts to decode a notification's launch arguments.
    /// </summary>
    public static bool TryDecode(
        string? arguments,
        out NotificationActivation? activation)
    {
        activation = null;
        // Null, whitespace and over-length input all fail before any parsing.
        if (string.IsNullOrWhiteSpace(arguments) || arguments.Length > MaximumArgumentLength)
            return false;

        var parts = arguments.Split('&');
        // Only one '&' is allowed: input such as "a=1&b=2&" splits into three parts and is
        // rejected.
        if (parts.Length != 2)
            return false;

        string? actionText = null;
        string? eventText = null;
        foreach (var part in parts)
        {
            var separator = part.IndexOf('=');
            // A separator index of -1 means there is no '=' and 0 means an empty key; an '=' in
            // the last position means an empty value.
            if (separator <= 0 || separator == part.Length - 1)
                return false;
            var key = part[..separator];
            var value = part[(separator + 1)..];
            // Each key is accepted once and the two pairs may come in either order; a repeated or
            // unknown key fails the whole decode.
            if (key == "action" && actionText is null)
                actionText = value;
            else if (key == "event" && eventText is null)
                eventText = value;
            else
                return false;
        }

        // Parsing is case-sensitive. Enum.TryParse also accepts numeric text such as "7", so
        // IsDefined must still reject numbers that name no member. The event must be non-empty and
        // in "N" format, matching Encode.
        if (!Enum.TryParse(actionText, ignoreCase: false, out NotificationActionId actionId) ||
            !Enum.IsDefined(actionId) ||
            !Guid.TryParseExact(eventText, "N", out var eventId) ||
            eventId == Guid.Empty)
        {
            return false;
        }

        activation = new NotificationActivation(actionId, eventId);
        return true;
    }
}

/// <summary>
/// Raises the application's existing main window on its owning dispatcher.
/// </summary>
public sealed class WpfNotificationWindowActivator : INotificationWindowActivator
{
    public ValueTask RestoreAndFocusAsync(CancellationToken cancellationToken = default)
    {
        // With no running application or dispatcher, the call completes without raising any
        // window.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return ValueTask.CompletedTask;

        // Window members must be touched on the dispatcher's thread; the returned task completes
        // when the lambda has run there.
        return new ValueTask(dispatcher.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Application.Current?.MainWindow is not { } window)
                return;
            if (!window.IsVisible)
                window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            // Setting Topmost on and then off brings the window above others and leaves it with
            // normal stacking afterwards.
            window.Topmost = true;
            window.Topmost = false;
        }).Task);
    }
}

/// <summary>
/// Routes background process activations to the single live controller for each action.
/// Durable event ids prevent a stale notification from claiming a newer state transition.
/// </summary>
public sealed class NotificationActionRouter : INotificationActionRouter
{
    /// <summary>
    /// This pairs a check for whether an event is still the one on display with the work to run for
    /// it.
    /// </summary>
    private sealed record NotificationActionHandler(
        Func<Guid, bool> IsRelevant,
        Func<Guid, CancellationToken, ValueTask> ExecuteAsync);

    private readonly INotificationWindowActivator _windowActivator;
    private readonly ILogger<NotificationActionRouter> _logger;
    /// <summary>
    /// One lock guards both the handler map and the claim set, so the lookup and the claim happen
    /// as one step.
    /// </summary>
    private readonly Lock _syncRoot = new();
    private readonly Dictionary<NotificationActionId, NotificationActionHandler> _handlers = [];
    /// <summary>
    /// Record equality makes the same action and event count as one claim.
    /// </summary>
    private readonly HashSet<NotificationActivation> _claimedActivations = [];

    public NotificationActionRouter(
        INotificationWindowActivator windowActivator,
        ILogger<NotificationActionRouter> logger)
    {
        _windowActivator = windowActivator;
        _logger = logger;
    }

    /// <summary>
    /// Registers or replaces the controller responsible for an action.
    /// The relevance predicate must describe the controller's currently displayed event.
    /// </summary>
    public void RegisterHandler(
        NotificationActionId actionId,
        Func<Guid, bool> isRelevant,
        Func<Guid, CancellationToken, ValueTask> executeAsync)
    {
        ArgumentNullException.ThrowIfNull(isRelevant);
        ArgumentNullException.ThrowIfNull(executeAsync);
        if (!Enum.IsDefined(actionId))
            throw new ArgumentOutOfRangeException(nameof(actionId));

        lock (_syncRoot)
        {
            // A new registration for an action replaces the earlier handler.
            _handlers[actionId] = new NotificationActionHandler(isRelevant, executeAsync);
        }
    }

    /// <summary>
    /// Removes the one-shot claim for an event that returned to a visible idle state.
    /// This permits a deliberate repeated action while still rejecting duplicate callbacks.
    /// </summary>
    public void ResetClaim(NotificationActionId actionId, Guid eventId)
    {
        lock (_syncRoot)
        {
            // Removing a claim that is not present has no effect.
            _claimedActivations.Remove(new NotificationActivation(actionId, eventId));
        }
    }

    public async ValueTask RouteAsync(
        string? arguments,
        CancellationToken cancellationToken = default)
    {
        // The window is raised before decoding, so even undecodable arguments bring the app
        // forward.
        await _windowActivator.RestoreAndFocusAsync(cancellationToken);
        if (!NotificationActivationCodec.TryDecode(arguments, out var activation) ||
            activation is null)
        {
            return;
        }
        await ExecuteAsync(activation, cancellationToken);
    }

    private async ValueTask ExecuteAsync(
        NotificationActivation activation,
        CancellationToken cancellationToken)
    {
        NotificationActionHandler? handler;
        lock (_syncRoot)
        {
            // An activation is claimed only when a handler exists, so with no handler it stays
            // unclaimed. Add returns false for an activation already claimed, which drops
            // duplicates.
            if (!_handlers.TryGetValue(activation.ActionId, out handler) ||
                !_claimedActivations.Add(activation))
            {
                return;
            }
        }

        try
        {
            // The relevance check runs outside the lock. A stale activation stays claimed, so
            // repeats of it are ignored until ResetClaim.
            if (!handler.IsRelevant(activation.EventId))
            {
                _logger.LogDebug(
                    "Ignored stale notification action {NotificationActionId} for event {NotificationEventId}.",
                    activation.ActionId,
                    activation.EventId);
                return;
            }

            // Exceptions from the handler, cancellation included, are caught below and logged, not
            // passed to the caller.
            await handler.ExecuteAsync(activation.EventId, cancellationToken);
        }
        catch (Exception ex)
        {
            var failure = FailureContext.QuickInstaller(
                FailureOccurrence.For(ex),
                ex,
                true,
                FailureExpectation.Infer,
                CancellationOrigin.Internal,
                cancellationToken) with
            {
                Operation = new FailureOperationContext(
                    "Main",
                    "QuickInstallerNotificationAction",
                    activation.ActionId.ToString(),
                    "Failed",
                    cancellationToken.IsCancellationRequested,
                    FailureOperationOutcomeCode.Unspecified),
            };
            // The scope attaches the failure context to the warning logged inside it.
            using var failureScope = _logger.BeginScope(
                DiagnosticLogScope.Owned(failure));
            _logger.LogWarning(
                ex,
                "Notification action {NotificationActionId} for event {NotificationEventId} failed.",
                activation.ActionId,
                activation.EventId);
        }
    }
}
