/*
 * Reconciles an observable list with fresh data in place, so bound views get per-item change
 * events instead of a reset. Items whose key reappears are updated through the caller's callback,
 * unseen keys are appended at the end, and items whose key is missing from the source are removed.
 * Example: target [A,B] and source [B,C] gives [B,C], with B updated in place and C appended.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PelleZa.Helpers;

public static class CollectionSyncHelper
{
    public static void SyncByKey<T, TKey>(
        ObservableCollection<T> target,
        IEnumerable<T> source,
        Func<T, TKey> keySelector,
        Action<T, T> updateExisting,
        IEqualityComparer<TKey>? comparer = null)
    {
        if (target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (keySelector is null)
        {
            throw new ArgumentNullException(nameof(keySelector));
        }

        if (updateExisting is null)
        {
            throw new ArgumentNullException(nameof(updateExisting));
        }

        comparer ??= EqualityComparer<TKey>.Default;

        // Built from the target before any additions; if the target holds duplicate keys, the
        // later item wins.
        Dictionary<TKey, T> lookup = new(comparer);
        foreach (T item in target)
        {
            lookup[keySelector(item)] = item;
        }

        HashSet<TKey> incomingKeys = new(comparer);

        foreach (T incoming in source)
        {
            TKey key = keySelector(incoming);
            if (lookup.TryGetValue(key, out T? existing))
            {
                updateExisting(existing, incoming);
            }
            else
            {
                target.Add(incoming);
            }

            incomingKeys.Add(key);
        }

        // Walks backward so each RemoveAt does not shift the indexes still to be visited.
        for (int index = target.Count - 1; index >= 0; index--)
        {
            TKey key = keySelector(target[index]);
            if (!incomingKeys.Contains(key))
            {
                target.RemoveAt(index);
            }
        }
    }
}
