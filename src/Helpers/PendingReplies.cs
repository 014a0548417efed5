using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// The plug-in's own requests that wait for the service's reply, by the id the request went out
    /// with. Each wait holds the id of the entity the request is about (order, cash session,
    /// reserve). It uses no lock of its own: the hold_booking waiter takes this object as a Monitor
    /// and may keep it, so locking on it here could block every reply.
    /// </summary>
    internal sealed class PendingReplies
    {
        private sealed class Wait
        {
            public Guid EntityId;
            // Continuations run on the thread pool, not inside TrySetResult on the receive path.
            public readonly TaskCompletionSource<bool> Completion =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private readonly ConcurrentDictionary<string, Wait> waits = new ConcurrentDictionary<string, Wait>();

        /// <summary>
        /// The task ends with the reply's success, or with false when no reply came within timeout.
        /// After that the id counts as unknown.
        /// </summary>
        public Task<bool> Register(string requestId, Guid entityId, TimeSpan timeout)
        {
            var wait = new Wait { EntityId = entityId };
            waits[requestId] = wait;
            Task.Delay(timeout).ContinueWith(_ =>
            {
                // Only this wait is removed, in case the id was registered again meanwhile. A wait
                // that got its reply is already complete, and TrySetResult leaves it as it is.
                ((ICollection<KeyValuePair<string, Wait>>)waits).Remove(new KeyValuePair<string, Wait>(requestId, wait));
                wait.Completion.TrySetResult(false);
            });
            return wait.Completion.Task;
        }

        /// <summary>
        /// Completes the wait registered under requestId with success and gives its entity id. False,
        /// without throwing, for an id nobody waits for (unknown, answered already or timed out).
        /// </summary>
        public bool TrySetResult(string requestId, bool success, out Guid entityId)
        {
            entityId = Guid.Empty;
            if (requestId == null || !waits.TryRemove(requestId, out var wait))
                return false;
            entityId = wait.EntityId;
            wait.Completion.TrySetResult(success);
            return true;
        }

        /// <summary>
        /// Ends every wait with false, for the plug-in's shutdown.
        /// </summary>
        public void CancelAll()
        {
            foreach (var requestId in waits.Keys)
            {
                if (waits.TryRemove(requestId, out var wait))
                    wait.Completion.TrySetResult(false);
            }
        }
    }
}
