/*
 * Looks up an INN by name in the pos_inn setting, whose entries have the form "name|inn". Lookups
 * made through GetInn(Guid, string) are cached per item id in a process-wide concurrent
 * dictionary. GetInn(Guid) reads that cache, and Clear empties it.
 */
using Brarovo.Front.Api.TallaRel.Properties;
using System;
using System.Collections.Concurrent;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    public static class InnHelper
    {
        /// <summary>
        /// Filled only by GetInn(Guid, string) and emptied only by Clear; it is shared by all
        /// threads.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, string> order_items_inns = new ConcurrentDictionary<Guid, string>();

        public static string GetInn(Guid id) => order_items_inns.TryGetValue(id, out var inn) ? inn : null;

        public static int Clear()
        {
            // Returns how many cached entries were present just before clearing.
            var count = order_items_inns.Count;
            order_items_inns.Clear();
            return count;
        }

        public static string GetInn(Guid id, string name)
        {
            PluginContext.Log.Info($"Try find inn for: {name} id: {id}");
            var inn = GetInnInternal(name);
            // A miss does not overwrite or remove an INN cached earlier for the same id.
            if (inn != null)
            {
                order_items_inns[id] = inn;
                PluginContext.Log.Info($"Get inn for: {name} id: {id} inn {inn}");
            }
            return inn;
        }

        public static string GetInn(string name)
        {
            PluginContext.Log.Info($"Get inn for: {name}");
            return GetInnInternal(name);
        }

        private static string GetInnInternal(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The first entry whose first field matches wins. Names are trimmed and compared
            // case-insensitively, and any fields after the second are ignored. The INN is returned
            // untrimmed, so "Cafe | 7701" yields " 7701".
            foreach (var entry in Settings.Default.pos_inn)
            {
                var pair = entry.Split('|');
                if (pair.Length >= 2 && string.Equals(pair[0].Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    var inn = pair[1];
                    PluginContext.Log.Info($"Get inn for: {name} inn {inn}");
                    return inn;
                }
            }
            return null;
        }

        public static bool InnExists(string inn)
        {
            if (string.IsNullOrEmpty(inn)) return false;
            foreach (var entry in Settings.Default.pos_inn)
            {
                var pair = entry.Split('|');
                // Matches the trimmed second field case-insensitively against the trimmed
                // argument.
                if (pair.Length >= 2 && string.Equals(pair[1].Trim(), inn.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
