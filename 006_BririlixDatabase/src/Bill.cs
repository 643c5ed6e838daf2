/*
 * Records one accepted bill by denomination and transaction; CollectionDate and ProcessedDate stay
 * null until set.
 */
using System;

namespace Bririlix.Database
{
    public class Bill
    {
        public int Id { get; set; }

        public DateTime AcceptedDate { get; set; }

        public string TransactionId { get; set; }

        public decimal Denomination { get; set; }

        public DateTime? CollectionDate { get; set; }

        public DateTime? ProcessedDate { get; set; }
    }
}
