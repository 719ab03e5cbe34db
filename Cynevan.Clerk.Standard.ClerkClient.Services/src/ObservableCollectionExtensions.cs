/*
 * List-style helpers for ObservableCollection, which lacks them.
 */
using System;
using System.Collections.ObjectModel;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.Extensions;

public static class ObservableCollectionExtensions
{
    /// <summary>
    /// Removes every item matching the predicate, one Remove notification each, and returns how
    /// many were removed.
    /// </summary>
    public static int RemoveAll<T>(this ObservableCollection<T> collection, Func<T, bool> match)
    {
        var removed = 0;
        for (var i = collection.Count - 1; i >= 0; i--)
        {
            if (!match(collection[i])) continue;
            collection.RemoveAt(i);
            removed++;
        }
        return removed;
    }
}
