/*
 * Looks up the INN configured for a name in Settings.Default.pos_inn, whose entries are read as
 * "name|inn", and remembers each found value per id so GetInn(id) can return it later without a
 * name.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.TallaRel.Properties;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    public static class InnHelper
    {
        /// <summary>
        /// Filled only by GetInn(id, name) and never cleared; a later failed lookup leaves an
        /// earlier value in place.
        /// </summary>
        static Dictionary<Guid, string> order_items_inns = new Dictionary<Guid, string>();

        public static string GetInn(Guid id)
        {
            if (order_items_inns.ContainsKey(id))
                return order_items_inns[id];
            return null;
        }

        public static string GetInn(Guid id, string name)
        {
            PluginContext.Log.Info($"Try find inn for: {name} id: {id}");
            string inn = GetInnInternal(name);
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

        /// <summary>
        /// The first matching entry wins. Names are compared trimmed and case-insensitively, parts
        /// after the second are ignored, and the returned INN is not trimmed, so "Bar | 123" looked
        /// up as "bar" gives " 123".
        /// </summary>
        static string GetInnInternal(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            foreach (var entry in Settings.Default.pos_inn)
            {
                var parts = entry.Split('|');
                if (parts.Length >= 2 && string.Equals(parts[0].Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    var inn = parts[1];
                    PluginContext.Log.Info($"Get inn for: {name} inn {inn}");
                    return inn;
                }
            }

            return null;
        }
        
        public static bool InnExists(string inn)
        {
            if (string.IsNullOrEmpty(inn))
                return false;

            foreach (var entry in Settings.Default.pos_inn)
            {
                var parts = entry.Split('|');

                // Both sides are trimmed here, so an INN returned with spaces still counts as
                // existing.
                if (parts.Length >= 2 && string.Equals(parts[1].Trim(), inn.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

    }
}
