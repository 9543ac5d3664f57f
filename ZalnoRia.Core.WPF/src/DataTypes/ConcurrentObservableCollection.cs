using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Data;

namespace ZalnoRia.Core.WPF.DataTypes;

/// <summary>
/// An observable collection that may be changed from any thread: changes take its lock, which WPF
/// also takes when it reads the collection for a binding. Bulk changes raise one Reset.
/// </summary>
public class ConcurrentObservableCollection<T> : ObservableCollection<T>
{
    private readonly object _sync = new();

    public ConcurrentObservableCollection()
        => BindingOperations.EnableCollectionSynchronization(this, _sync);

    public ConcurrentObservableCollection(IEnumerable<T> items) : base(items)
        => BindingOperations.EnableCollectionSynchronization(this, _sync);

    public void AddRange(IEnumerable<T> items)
    {
        lock (_sync)
        {
            foreach (var item in items)
                Items.Add(item);
        }

        NotifyReset();
    }

    /// <summary>Replaces every item with the list's, raising one Reset.</summary>
    public void ReplaceAllAndNotify(List<T> items)
    {
        lock (_sync)
        {
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
        }

        NotifyReset();
    }

    protected override void InsertItem(int index, T item)
    {
        lock (_sync)
            base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        lock (_sync)
            base.RemoveItem(index);
    }

    protected override void SetItem(int index, T item)
    {
        lock (_sync)
            base.SetItem(index, item);
    }

    protected override void MoveItem(int oldIndex, int newIndex)
    {
        lock (_sync)
            base.MoveItem(oldIndex, newIndex);
    }

    protected override void ClearItems()
    {
        lock (_sync)
            base.ClearItems();
    }

    private void NotifyReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}

/// <summary>The multithreaded observable collection made by ToMtObservableCollection.</summary>
public class MtObservableCollection<T>(IEnumerable<T> items) : ConcurrentObservableCollection<T>(items);
