/*
 * Bit flags for log sources that can be combined, with None meaning no bits set.
 */
using System;

namespace Brarovo.Front.Api.TallaRel.LogSender.Enums
{
    [Flags]
    public enum LogRequestTypes
    {
        None = 0,
        Plugin = 1 << 0,
        CashServer = 1 << 1,
        Api = 1 << 2,
        Error = 1 << 3
    }
}
