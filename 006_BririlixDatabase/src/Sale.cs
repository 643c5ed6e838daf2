/*
 * Header of one sale: transaction id, date, badge, the tax, discount, fee, deposit, product and
 * grand totals, and payment type; its lines sit in SaleItems.
 */
using System;
using System.Collections.Generic;

namespace Bririlix.Database
{
    public class Sale
    {
        public int Id { get; set; }

        public string TransactionId { get; set; }

        public DateTime TransactionDate { get; set; }

        /// <summary>
        /// 0 if unbadged
        /// </summary>
        public string BadgeNum { get; set; }

        public decimal TaxTotal { get; set; }

        public decimal DiscountTotal { get; set; }

        public decimal FeeTotal { get; set; }

        public decimal DepositTotal { get; set; }

        public decimal ProductTotal { get; set; }

        public decimal GrandTotal { get; set; }

        public bool TieredPricing { get; set; }

        public PaymentType PaymentTypeId { get; set; }

        /// <summary>
        /// NULL when not processed.
        /// </summary>
        public DateTime? ProcessedDate { get; set; }

        /// <summary>
        /// Children keyed by SaleItem.SaleId; EFDBContext cascades deletes, so removing a Sale
        /// removes its items.
        /// </summary>
        public virtual List<SaleItem> SaleItems { get; set; }
    }
}
