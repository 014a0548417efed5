using System.Collections.Generic;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// Answers already sent, by request id, so a retried request gets its stored answer. It keeps the
    /// last Capacity answers: once it is full, the oldest is dropped first. Safe to use from several
    /// threads at once.
    /// </summary>
    internal sealed class ResponseCache
    {
        /// <summary>
        /// The same cap as the older dictionary cache had.
        /// </summary>
        public const int Capacity = 100;

        private readonly object sync = new object();
        private readonly Dictionary<string, Response> responses = new Dictionary<string, Response>();
        private readonly Queue<string> order = new Queue<string>();

        /// <summary>
        /// A message without an id has no stored answer.
        /// </summary>
        public bool TryGet(string requestId, out Response response)
        {
            response = null;
            if (requestId == null)
                return false;
            lock (sync)
                return responses.TryGetValue(requestId, out response);
        }

        /// <summary>
        /// An id that is already stored keeps its first answer, so a replayed answer never replaces the
        /// original one. Returns false then, and for a message without an id.
        /// </summary>
        public bool TryAdd(string requestId, Response response)
        {
            if (requestId == null)
                return false;
            lock (sync)
            {
                if (responses.ContainsKey(requestId))
                    return false;
                responses.Add(requestId, response);
                order.Enqueue(requestId);
                while (order.Count > Capacity)
                    responses.Remove(order.Dequeue());
                return true;
            }
        }
    }
}
