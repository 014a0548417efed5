/*
 * An order as a flat data object: table and order ids, state, sums, items, waiter details, tip
 * data, times, classificators, loyalty, deposit, fiscal flags, payments and modifiers. Totals are
 * not derived here, so result_sum, full_sum and discount hold whatever the caller set.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.TallaRel.Enums;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class Order
    {
        public string table_id { get; set; }
        public string order_uid { get; set; }
        /// <summary>
        /// Nullable, so an order without a parent leaves this unset instead of holding an empty
        /// GUID.
        /// </summary>
        public Guid? parent_order_uuid { get; set; }
        public string order_number { get; set; }
        public OrderState status { get; set; }
        public decimal result_sum { get; set; }
        public decimal full_sum { get; set; }
        public decimal discount { get; set; }
        /// <summary>
        /// Unlike Item.modifiers, none of these lists has an initializer, so each stays null until
        /// assigned.
        /// </summary>
        public List<Item> items { get; set; }
        public string waiter_id { get; set; }
        public string waiter_name { get; set; }
        public string pos_order_type { get; set; }
        public string waiter_phone { get; set; }
        public string tips_url { get; set; }
        public string tips_id { get; set; }
        public DateTime? close_time { get; set; }
        public DateTime open_time { get; set; }
        public List<Classificator> classificators { get; set; }
        public LoyaltyData loyalty { get; set; }
        public decimal deposit { get; set; }
        public bool fiscal_cheque { get; set; }
        public bool fiscalized { get; set; }
        public List<PaymentsInfo> payments { get; set; }
        public List<Modifier> modifiers { get; set; }
    }
}
