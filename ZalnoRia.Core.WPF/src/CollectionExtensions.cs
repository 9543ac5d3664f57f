using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using ZalnoRia.Core.WPF.DataTypes;

namespace ZalnoRia.Core.WPF
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds elements of another collection to the end of existing collection.
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> existingList, IEnumerable<T> items)
        {
            // items is enumerated once, and each Add raises its own CollectionChanged
            // notification.
            foreach (var item in items)
            {
                existingList.Add(item);
            }
        }

        /// <summary>
        /// Converts the specified collection into an observable collection.
        /// </summary>
        /// <returns>A new observable collection containing the items of the provided source collection.</returns>
        /// <exception cref="ArgumentNullException" accessor="public"> -  <paramref name="source"/> is <see langword="null"/>.</exception>
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source) => source != null ? new ObservableCollection<T>(source) : throw new ArgumentNullException(nameof(source));

        /// <summary>
        /// Converts the specified collection into a multithreaded observable collection.
        /// </summary>
        public static MtObservableCollection<T> ToMtObservableCollection<T>(this IEnumerable<T> source) => source != null ? new MtObservableCollection<T>(source) : throw new ArgumentNullException(nameof(source));

        /// <summary>
        /// Rearranges the current ObservableCollection to match the order of items
        /// given in the orderedList. Missing or extra items are handled gracefully.
        /// </summary>
        public static void Rearrange<T>(
            this ObservableCollection<T> collection,
            List<T> orderedList,
            Dispatcher? dispatcher = null,
            DispatcherPriority priority = DispatcherPriority.DataBind)
        {
            if (collection == null) throw new ArgumentNullException(nameof(collection));
            if (orderedList == null) throw new ArgumentNullException(nameof(orderedList));

            // Without an explicit dispatcher, the calling thread's dispatcher is used.
            // Dispatcher.CurrentDispatcher creates one if that thread has none.
            var disp = dispatcher ?? Dispatcher.CurrentDispatcher;

            // Invoke blocks until the reorder finishes, so the collection is in its final order
            // when Rearrange returns.
            disp.Invoke(() =>
            {
                // Example: collection [A,B,C,D] with orderedList [B,A] gives count 2. B moves to
                // index 0 to give [B,A,C,D], A already matches, and the tail removal leaves [B,A].
                var count = Math.Min(collection.Count, orderedList.Count);

                // Reorder existing items until they match orderedList
                for (int i = 0; i < count; i++)
                {
                    if (!EqualityComparer<T>.Default.Equals(collection[i], orderedList[i]))
                    {
                        // This uses the default equality comparer, so with duplicate values
                        // IndexOf returns the first match.
                        var oldIndex = collection.IndexOf(orderedList[i]);

                        if (oldIndex >= 0)
                            collection.Move(oldIndex, i);
                        else
                        {
                            collection.Insert(i, orderedList[i]);
                            count = Math.Min(collection.Count, orderedList.Count);
                        }
                    }
                }

                // Add new items
                for (int i = count; i < orderedList.Count; i++)
                {
                    // Items past the common length are appended in orderedList order.
                    collection.Add(orderedList[i]);
                }

                // Remove extra items without breaking iteration
                for (int i = collection.Count - 1; i >= orderedList.Count; i--)
                {
                    // Runs from the end so removals don't shift indices still to be visited.
                    // Afterwards Count equals orderedList.Count.
                    collection.RemoveAt(i);
                }
            }, priority);
        }
    }
}
