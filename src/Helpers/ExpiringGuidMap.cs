using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// A Guid map whose entries disappear by themselves once their lifetime has passed, so a wait for
    /// a key to leave the map ends even when nobody removes it. Safe to use from several threads at
    /// once.
    /// </summary>
    internal sealed class ExpiringGuidMap
    {
        private sealed class Entry
        {
            public Guid Value;
            public DateTime ExpiresUtc;
        }

        private readonly ConcurrentDictionary<Guid, Entry> entries = new ConcurrentDictionary<Guid, Entry>();

        /// <summary>
        /// Adds the key, or replaces its value, for lifetime from now.
        /// </summary>
        public void AddOrUpdate(Guid key, Guid value, TimeSpan lifetime)
        {
            entries[key] = new Entry { Value = value, ExpiresUtc = DateTime.UtcNow + lifetime };
        }

        public bool ContainsKey(Guid key)
        {
            return TryGetLive(key, out _);
        }

        /// <summary>
        /// False for a key that is missing or whose lifetime has passed.
        /// </summary>
        public bool TryRemove(Guid key, out Guid value)
        {
            value = Guid.Empty;
            if (!entries.TryRemove(key, out var entry) || entry.ExpiresUtc <= DateTime.UtcNow)
                return false;
            value = entry.Value;
            return true;
        }

        public void Clear()
        {
            entries.Clear();
        }

        private bool TryGetLive(Guid key, out Entry entry)
        {
            if (!entries.TryGetValue(key, out entry))
                return false;
            if (entry.ExpiresUtc > DateTime.UtcNow)
                return true;
            // An expired entry is dropped on the first look after its lifetime. Only this entry is
            // removed, not one that AddOrUpdate put under the same key meanwhile.
            ((ICollection<KeyValuePair<Guid, Entry>>)entries).Remove(new KeyValuePair<Guid, Entry>(key, entry));
            entry = null;
            return false;
        }
    }
}
