namespace FENDANIA.App.UI.Diagnostics;

using System.Runtime.CompilerServices;

using ZalnoRia.Core.WPF;

/// <summary>Links an internal owned task to its final operation classification without letting the registry take ownership.</summary>
public static class ProductOwnedTaskRegistry
{
    /// <summary>
    /// Tasks are keyed weakly, so a registration never keeps a finished task alive and vanishes if
    /// nobody takes it.
    /// </summary>
    private static readonly ConditionalWeakTable<Task, FailureOperationContext> Registrations = new();

    /// <summary>Registers an unexpected product failure only when its owned task later faults.</summary>
    /// <param name="task">The owned internal product task whose fault is recorded by its consumer.</param>
    /// <param name="operation">The immutable operation classification of a product-owned fault.</param>
    /// <returns>The registered task.</returns>
    public static Task Register(Task task, FailureOperationContext operation)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(operation);
        // Any outcome other than an unexpected product failure is rejected before the task is
        // stored.
        if (operation.OutcomeCode != FailureOperationOutcomeCode.UnexpectedProductFailure)
        {
            // Only unexpected product failures may be registered.
            throw new ArgumentException(
                "A product-owned task registration requires an unexpected-product outcome code.",
                nameof(operation));
        }

        // AddOrUpdate lets a second registration of the same task replace the earlier
        // classification instead of throwing.
        Registrations.AddOrUpdate(task, operation);
        return task;
    }

    /// <summary>Attempts to release and return a product-owned task registration for final observation.</summary>
    /// <param name="task">The task to check for a product-owned registration.</param>
    /// <param name="operation">The registered operation classification when found; otherwise null.</param>
    /// <returns>True when a product-owned registration was released; otherwise false.</returns>
    public static bool TryTake(Task task, out FailureOperationContext? operation)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (!Registrations.TryGetValue(task, out operation))
        {
            return false;
        }

        // Removing after a successful lookup makes the registration single-use, so a second
        // TryTake on the same task returns false.
        Registrations.Remove(task);
        return true;
    }
}
