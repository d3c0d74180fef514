/*
 * Removes, in place, every item matching the predicate and returns the removed items in their
 * original order. The list is cleared and refilled with the survivors, so the predicate runs once
 * per item and the remaining order is kept.
 */
using System;
using System.Collections.Generic;

namespace DalbeTra.Utilities
{
    public static class CollectionExtensions
    {
        public static ICollection<T> Remove<T>(this IList<T> collection, Func<T, bool> predicate)
        {
            var removedTs = new List<T>();
            var remainingTs = new List<T>();

            foreach (var t in collection)
            {
                if (predicate.Invoke(t))
                {
                    removedTs.Add(t);
                }
                else
                {
                    remainingTs.Add(t);
                }
            }

            collection.Clear();

            foreach (var t in remainingTs)
            {
                collection.Add(t);
            }

            return removedTs;
        }
    }
}
