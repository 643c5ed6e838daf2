/*
 * Holds one transaction as a plain property bag with no behavior, so the code that uses it sets
 * and reads every value, including attempt counts and status text.
 */
using System;

namespace Bririlix.Database
{
    public class Transaction
    {
        public int Id { get; set; }
        public string TransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public string TransactionType { get; set; }
        public string TransactionMethod { get; set; }
        public string CardSwipeData { get; set; }
        public string TransactionData { get; set; }
        public string TransactionResult { get; set; }
        public string SaleData { get; set; }
        public string StoredValueInfo { get; set; }
        /// <summary>
        /// Kept as decimal, which stores base-10 amounts such as 0.10 exactly, unlike double.
        /// </summary>
        public decimal ReloadAmount { get; set; }
        public string Barcode { get; set; }
        public string BadgeNum { get; set; }
        public string Token { get; set; }
        public int ReloadTransactionId { get; set; }
        public int NumberOfAttempts { get; set; }
        public bool Offline { get; set; }
        public bool InsufficientFunds { get; set; }
        /// <summary>
        /// Not nullable, so it reads as DateTime.MinValue until assigned.
        /// </summary>
        public DateTime LastAttempt { get; set; }
        public string Status { get; set; }
    }
}
