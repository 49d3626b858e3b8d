/*
 * Keeps values in one process-wide dictionary, each for a time fixed when its CacheItem is
 * created. The Cache singleton guards the dictionary with a lock. It drops an expired item only
 * when that key is read and returns null for it. Add replaces any existing item under the same
 * key.
 */
using System;
using System.Collections.Generic;

namespace CaldaVel.EFTAdhoc.Services
{
    /// <summary>
    /// A value kept for a limited time.
    /// </summary>
    public class CacheItem
    {
        private readonly object data;
        private readonly DateTime expires;

        public CacheItem(TimeSpan duration, object data)
        {
            this.data = data;
            // UtcNow keeps the expiry free of local clock shifts. A zero or negative duration
            // makes the item expired at the next read, because IsExpired uses >=.
            this.expires = DateTime.UtcNow.Add(duration);
        }

        public bool IsExpired { get { return DateTime.UtcNow >= expires; } }

        public object GetData()
        {
            return data;
        }
    }

    /// <summary>
    /// The process-wide cache; an expired item reads as null.
    /// </summary>
    public class Cache
    {
        private static readonly Cache current = new Cache();
        private readonly Dictionary<string, CacheItem> items = new Dictionary<string, CacheItem>();

        public static Cache Current { get { return current; } }

        public CacheItem this[string key]
        {
            get
            {
                lock (items)
                {
                    CacheItem item;
                    // A key that is never read again stays in the dictionary after it expires.
                    // Removal happens only here, on a read.
                    if (!items.TryGetValue(key, out item)) return null;
                    if (!item.IsExpired) return item;
                    items.Remove(key);
                    return null;
                }
            }
        }

        public void Add(string key, CacheItem item)
        {
            lock (items)
            {
                // The indexer assignment replaces an existing entry, where Dictionary.Add would
                // throw on a duplicate key.
                items[key] = item;
            }
        }
    }
}
