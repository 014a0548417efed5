using System;
using System.Collections.Generic;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    public static class SplitChildLinks
    {
        /// <summary>
        /// Links each child of a split between cash registers to its parent. The child's own links are kept;
        /// the cache is updated before the write, so the parent finds its children even when the write goes
        /// to the pending file.
        /// </summary>
        public static void Save(
            Guid parentOrderId,
            List<Guid> childOrderIds,
            Func<Guid, ExternalData> read,
            IDictionary<Guid, ExternalData> cache,
            Action<Guid, ExternalData> write)
        {
            foreach (var childOrderId in childOrderIds)
            {
                var merged = PendingExternalDataStore.Merge(read(childOrderId), new ExternalData
                {
                    MainOrderId = parentOrderId,
                    SplitByCashRegisters = true
                });
                merged.MainOrderId = parentOrderId;
                merged.SplitByCashRegisters = true;
                cache[childOrderId] = merged;
                write(childOrderId, merged);
            }
        }
    }
}
