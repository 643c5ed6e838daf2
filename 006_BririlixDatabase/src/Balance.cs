/*
 * Holds an amount for an AccountId with its hash, JSON attributes and timestamps; EFDBContext
 * generates Id on insert.
 */
using System;

namespace Bririlix.Database
{
    public class Balance
    {
        public int Id { get; set; }

        public decimal Amount { get; set; }

        public string Hash { get; set; }

        public string AccountId { get; set; }

        /// <summary>
        /// Stored as JSON
        /// </summary>
        public string Attributes { get; set; }

        public DateTime LastUpdated { get; set; }

        public DateTime Created { get; set; }
    }
}
