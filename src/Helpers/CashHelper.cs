using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// Banquets held through hold_booking and their tables, so a new hold can be checked against them.
    /// </summary>
    public static class CashHelper
    {
        public static readonly ConcurrentDictionary<Guid, ConcurrentBag<Guid>> Reserves = new ConcurrentDictionary<Guid, ConcurrentBag<Guid>>();

        public static void AddReserve(Guid reserveId, List<Guid> tableIds)
        {
            Reserves[reserveId] = new ConcurrentBag<Guid>(tableIds ?? new List<Guid>());
        }

        public static void RemoveReserve(Guid reserveId)
        {
            Reserves.TryRemove(reserveId, out _);
        }
    }
}
