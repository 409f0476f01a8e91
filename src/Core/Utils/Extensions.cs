/*
 * Collection helpers: emptiness checks for any sequence, and bulk edits for ObservableCollection
 * done one item at a time.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AudioConnect.Utils
{
    public static class Extensions
    {
        /// <summary>
        /// Any stops at the first item, so at most one element of a lazy sequence is read.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();

        public static bool IsNotEmpty<T>(this IEnumerable<T> items) => items.Any();

        public static void Set<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            // Clearing and then adding raises a reset and one add notification per item, so a
            // bound selection can be null for a moment.
            collection.Clear();
            collection.AddRange(items);
        }

        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        public static void RemoveRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                // Remove takes out only the first match for each item and skips items that are not
                // there.
                collection.Remove(item);
            }
        }
    }
}
