/*
 * Assigns a ProductCode to a numbered slot with an Active flag, a Par count and fill, creation and
 * update times.
 */
using System;

namespace Bririlix.Database
{
    public class PlanogramSlot
    {
        public int Id { get; set; }

        public int SlotNum { get; set; }

        public string ProductCode { get; set; }

        public bool Active { get; set; }

        public int Par { get; set; }

        public DateTime FillDate { get; set; }

        public DateTime Created { get; set; }

        public DateTime LastUpdated { get; set; }
    }
}
