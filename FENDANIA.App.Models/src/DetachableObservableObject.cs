using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FENDANIA.App.Models;

/// <summary>
/// Raises PropertyChanged like an observable object, and lets a MemberwiseClone drop the
/// subscribers it copied from its source, so a detached staging copy notifies nobody the live
/// row has.
/// </summary>
public abstract class DetachableObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Forgets the subscribers a MemberwiseClone copied from its source.</summary>
    protected internal void ResetNotificationsForDetachedClone() => PropertyChanged = null;
}
