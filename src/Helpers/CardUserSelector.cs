/*
 * Splits a delimited text into card strings, matches them against user records by trimmed,
 * case-insensitive comparison, and reports which cards found no user. MatchUsersByCards returns
 * one CardUser per distinct user id, tied to the first listed card that matched it. OrderByCached
 * can then move one user id to the front. MaskCard gives a display form that keeps only the last
 * four characters. Cards passed to the matching methods must not be null, because IsSameCard trims
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    internal sealed class CardUser
    {
        public CardUser(string card, Guid userId, string name)
        {
            Card = card;
            UserId = userId;
            Name = name;
        }

        public string Card { get; }
        public Guid UserId { get; }
        public string Name { get; }
    }

    internal static class CardUserSelector
    {
        private static readonly char[] Separators = { ',', ';', ' ', '\t', '\r', '\n' };
        
        internal static string[] SplitList(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // Null, empty or whitespace-only input gives an empty array, never null.
                return new string[0];
            }

            // For example, "a, b;;c" yields "a", "b", "c", because the empty pieces between
            // adjacent separators are dropped.
            return value
                .Split(Separators, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .ToArray();
        }

        internal static string MaskCard(string card)
        {
            if (string.IsNullOrEmpty(card))
            {
                return "****";
            }

            string normalized = card.Trim();
            
            // For example, " 1234567890 " becomes "****7890", while a value of four or fewer
            // characters is hidden entirely.
            return normalized.Length <= 4
                ? "****"
                : "****" + normalized.Substring(normalized.Length - 4);
        }

        internal static List<CardUser> MatchUsersByCards(IEnumerable<IUser> users, IReadOnlyList<string> cards)
        {
            // A null sequence or null entries are tolerated, and the list is built once because it
            // is scanned again for every card.
            var usersList = (users ?? Enumerable.Empty<IUser>()).Where(u => u != null).ToList();
            var candidates = new List<CardUser>();
            // A user hit by several cards is kept only once, under the earliest card in list
            // order.
            var knownIds = new HashSet<Guid>();
            
            foreach (var card in cards)
            {
                var matchedUsers = usersList.Where(u => IsSameCard(u.Card, card));
                
                foreach (var user in matchedUsers)
                {
                    if (knownIds.Add(user.Id))
                    {
                        candidates.Add(new CardUser(card, user.Id, user.Name));
                    }
                }
            }
            
            return candidates;
        }

        internal static List<string> FindMissingCards(IEnumerable<IUser> users, IReadOnlyList<string> cards)
        {
            var usersList = (users ?? Enumerable.Empty<IUser>()).Where(u => u != null).ToList();
            
            // Keeps the input order and any duplicate cards; a card counts as found if any user's
            // card matches it.
            return cards.Where(card => !usersList.Any(u => IsSameCard(u.Card, card))).ToList();
        }
        
        internal static List<CardUser> OrderByCached(IReadOnlyList<CardUser> candidates, Guid? cachedUserId)
        {
            if (!cachedUserId.HasValue)
            {
                return candidates.ToList();
            }

            // Stable partition: ids [A, B, C] with cached B give [B, A, C]; an absent id leaves
            // the order unchanged.
            return candidates.Where(c => c.UserId == cachedUserId.Value)
                .Concat(candidates.Where(c => c.UserId != cachedUserId.Value))
                .ToList();
        }

        /// <summary>
        /// Users with blank cards never match.
        /// </summary>
        private static bool IsSameCard(string userCard, string card) =>
            !string.IsNullOrWhiteSpace(userCard) && string.Equals(userCard.Trim(), card.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
