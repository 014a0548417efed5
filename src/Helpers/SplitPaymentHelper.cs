/*
 * Static checks that compare requested items, each an id and a quantity, with an order's items or
 * with the groups of an earlier split. Every method first passes the request through
 * GetRequestedItems, which drops null entries and zero quantities, so the methods agree on what
 * counts as requested. FindMissingItemIds and FindExceededItemIds report ids that are unknown or
 * asked for in excess. IsTransferRequired tells whether the request covers less than the whole
 * order, and BuildTransferPlan turns the request into one step per order item. No state is shared
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// An order item's id with the amount it holds.
    /// </summary>
    public sealed class SplitOrderItem
    {
        public Guid Id { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Split moves part of an item; MoveWhole moves all of it.
    /// </summary>
    public enum SplitTransferAction
    {
        Split,
        MoveWhole
    }

    /// <summary>
    /// One item of a transfer plan: how much is moved out of how much it holds.
    /// </summary>
    public sealed class SplitTransferStep
    {
        public Guid Id { get; set; }
        public decimal Quantity { get; set; }
        public decimal ItemAmount { get; set; }
        public SplitTransferAction Action { get; set; }
    }

    /// <summary>
    /// A split between cash registers already made: the parent order, its children and what they hold.
    /// </summary>
    public sealed class SplitGroupCandidate
    {
        public Guid ParentOrderId { get; set; }
        public List<Guid> ChildOrderIds { get; set; }
        public List<Guid> ItemIds { get; set; }
        public decimal Sum { get; set; }
    }

    public static class SplitPaymentHelper
    {
        /// <summary>
        /// The group that holds every requested item, the one with the requested sum first. Null when no
        /// group holds them all.
        /// </summary>
        public static SplitGroupCandidate SelectSplitGroup(List<SplitGroupCandidate> candidates, List<CreateItem> requestedItems, decimal requestedSum)
        {
            // A group matches only if it holds every requested id. An empty request therefore
            // matches every candidate.
            var matching = candidates
                .Where(x => requestedItems.All(item => x.ItemIds.Contains(item.id)))
                .ToList();
            // Ties keep input order. With groups A (sum 10) and B (sum 20) both holding the items
            // and 20 requested, B is returned; with 30 requested, A is returned.
            return matching.FirstOrDefault(x => x.Sum == requestedSum) ?? matching.FirstOrDefault();
        }

        public static List<CreateItem> GetRequestedItems(IEnumerable<CreateItem> requestedItems)
        {
            if (requestedItems == null)
            {
                return new List<CreateItem>();
            }

            // Only exact zero is dropped, so negative quantities are kept.
            return requestedItems
                .Where(x => x != null && x.quantity != decimal.Zero)
                .ToList();
        }

        public static List<Guid> FindMissingItemIds(IEnumerable<Guid> orderItemIds, IEnumerable<CreateItem> requestedItems)
        {
            // A null order gives an empty id list, so every requested id is reported as missing.
            var orderIds = (orderItemIds ?? Enumerable.Empty<Guid>()).Distinct().ToList();
            return GetRequestedItems(requestedItems)
                .Where(x => !orderIds.Contains(x.id))
                .Select(x => x.id)
                .Distinct()
                .ToList();
        }

        public static List<Guid> FindExceededItemIds(IEnumerable<SplitOrderItem> orderItems, IEnumerable<CreateItem> requestedItems)
        {
            var items = (orderItems ?? Enumerable.Empty<SplitOrderItem>()).ToList();
            return GetRequestedItems(requestedItems)
                .Where(requested =>
                {
                    // Ids not in the order are not reported here. Requesting 3 of an item holding
                    // 2 reports its id.
                    var item = items.FirstOrDefault(x => x.Id == requested.id);
                    return item != null && requested.quantity > item.Amount;
                })
                .Select(x => x.id)
                .Distinct()
                .ToList();
        }

        public static bool IsTransferRequired(IEnumerable<SplitOrderItem> orderItems, IEnumerable<CreateItem> requestedItems)
        {
            var items = (orderItems ?? Enumerable.Empty<SplitOrderItem>()).ToList();
            var requested = GetRequestedItems(requestedItems);

            // Nothing to compare means no transfer.
            if (items.Count == 0 || requested.Count == 0)
            {
                return false;
            }

            var requestedOrderItems = items
                .Where(orderItem => requested.Any(x => x.id == orderItem.Id))
                .ToList();

            if (requestedOrderItems.Count == 0)
            {
                return false;
            }

            // Part of the order's items are requested, so the rest must stay behind. With items A
            // and B and only A requested, this returns true.
            if (requestedOrderItems.Count != items.Count)
            {
                return true;
            }

            // Every item is requested, so a transfer is needed only if some item is requested
            // below its full amount.
            return requestedOrderItems.Any(orderItem => GetRequestedQuantity(requested, orderItem.Id) < orderItem.Amount);
        }

        public static List<SplitTransferStep> BuildTransferPlan(IEnumerable<SplitOrderItem> orderItems, IEnumerable<CreateItem> requestedItems)
        {
            var items = (orderItems ?? Enumerable.Empty<SplitOrderItem>()).ToList();
            var requested = GetRequestedItems(requestedItems);
            var steps = new List<SplitTransferStep>();

            foreach (var orderItem in items)
            {
                var quantity = GetRequestedQuantity(requested, orderItem.Id);
                // Items that are not requested, or requested with a negative quantity, get no
                // step.
                if (quantity <= decimal.Zero)
                {
                    continue;
                }

                // Requesting 1 of an item holding 3 gives a Split step with Quantity 1. Requesting
                // 5 of it gives MoveWhole with Quantity capped at 3.
                if (quantity < orderItem.Amount)
                {
                    steps.Add(new SplitTransferStep
                    {
                        Id = orderItem.Id,
                        ItemAmount = orderItem.Amount,
                        Quantity = quantity,
                        Action = SplitTransferAction.Split
                    });
                }
                else
                {
                    steps.Add(new SplitTransferStep
                    {
                        Id = orderItem.Id,
                        ItemAmount = orderItem.Amount,
                        Quantity = orderItem.Amount,
                        Action = SplitTransferAction.MoveWhole
                    });
                }
            }

            return steps;
        }

        private static decimal GetRequestedQuantity(IEnumerable<CreateItem> requestedItems, Guid id)
        {
            // The first entry with the id wins, and later duplicates are ignored. An id that is
            // not requested yields zero.
            return requestedItems.FirstOrDefault(x => x.id == id)?.quantity ?? decimal.Zero;
        }
    }
}
