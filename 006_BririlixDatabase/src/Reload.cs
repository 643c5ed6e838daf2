/*
 * Records one reload of ReloadAmount with its payment type and payment transaction id;
 * ProcessedDate stays null until processing sets it.
 */
using System;

namespace Bririlix.Database
{
    public class Reload
    {
        public int Id { get; set; }

        public string TransactionId { get; set; }

        public DateTime TransactionDate { get; set; }

        public decimal ReloadAmount { get; set; }

        public PaymentType PaymentTypeId { get; set; }

        public string PaymentTransactionId { get; set; }

        /// <summary>
        /// NULL when not processed.
        /// </summary>
        public DateTime? ProcessedDate { get; set; }
    }
}
