/*
 * Sets the tray tooltip to the product name plus the suffix for the most recently begun operation
 * that is still active, or to the product name alone when none is active. Begin appends an
 * operation and shows its text. End removes an operation by id and recomputes the text only when
 * the removed entry was the newest. Both run under one lock, and Text raises change notifications
 * through ObservableObject.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// Presents the most recent active foreground operation in the tray tooltip.
/// </summary>
public sealed class TrayActivityPresenter : ObservableObject, ITrayActivityPresenter
{
    private readonly string _productName;
    private readonly Func<ForegroundOperationIntent, string> _suffixResolver;
    private readonly object _sync = new();
    /// <summary>
    /// The list stays in start order, so its last entry is the newest active operation.
    /// </summary>
    private readonly List<ActiveOperation> _activeOperations = [];
    private string _text;

    public TrayActivityPresenter(
        string productName,
        Func<ForegroundOperationIntent, string> suffixResolver)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productName);
        ArgumentNullException.ThrowIfNull(suffixResolver);

        _productName = productName;
        _suffixResolver = suffixResolver;
        _text = productName;
    }

    public string Text
    {
        get => _text;
        private set => SetProperty(ref _text, value);
    }

    public void Begin(Guid operationId, ForegroundOperationIntent intent)
    {
        // The suffix resolver is called before taking the lock, so it never runs while the lock is
        // held.
        var text = GetOperationText(intent);
        lock (_sync)
        {
            // Ids are not checked for duplicates; End removes the first match.
            _activeOperations.Add(new ActiveOperation(operationId, intent));
            Text = text;
        }
    }

    public void End(Guid operationId)
    {
        lock (_sync)
        {
            var index = _activeOperations.FindIndex(operation =>
                operation.Id == operationId);
            if (index < 0)
                return;

            // Example: after A then B begin, ending A leaves B's text in place, and then ending B
            // shows A's text.
            var wasLatest = index == _activeOperations.Count - 1;
            _activeOperations.RemoveAt(index);
            if (!wasLatest)
                return;

            Text = _activeOperations.Count == 0
                ? _productName
                : GetOperationText(_activeOperations[^1].Intent);
        }
    }

    private string GetOperationText(ForegroundOperationIntent intent)
        => _productName + " - " + _suffixResolver(intent);

    private readonly record struct ActiveOperation(
        Guid Id,
        ForegroundOperationIntent Intent);
}
