/*
 * Works out how many units a planogram slot needs to refill and whether it has reached its par
 * level. CheckInventory looks up the slot's product. It then adds the quantities of every sale
 * item sold since the slot's fill time whose scanned barcode list names the slot, and returns all
 * of this in a PARInventoryStatus.
 */
using System.Linq;
using System;
using Bririlix.Database;
using Microsoft.EntityFrameworkCore;

namespace Bririlix.Extensions
{
    public static class PARInventoryExtension
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");

        /// <summary>
        /// preSale starts the count at one instead of zero. Example: with Par 5, preSale true and
        /// two matching sale items of quantity 2, ToFillValue is 1+2+2 = 5, which meets Par, so
        /// OutOfStock is true.
        /// </summary>
        public static PARInventoryStatus CheckInventory(this PlanogramSlot pogItem, bool preSale = false)
        {
            PARInventoryStatus status = new PARInventoryStatus
            {
                OutOfStock = false,
                ToFillValue = preSale == true ? 1 : 0,
                POGSlotProduct = null
            };
            try
            {
                using (var _context = new EFDBContext())
                {
                    // A null slot returns the default status: not out of stock, ToFillValue 0 or
                    // 1, and no product.
                    if(pogItem != null)
                    {
                        // FirstOrDefault leaves POGSlotProduct null when no product has the slot's
                        // code, and the counting below still runs.
                        status.POGSlotProduct = _context.Products.Where(x => x.Code == pogItem.ProductCode).FirstOrDefault();

                        //Factor in previous sales since last fill datetime.
                        // FillDate is stored in UTC and sales in local time.
                        DateTime dt = pogItem.FillDate.ToLocalTime();
                        // Every sale after the fill time is loaded with its items into memory; the
                        // slot match happens in the loop, not in the database query.
                        var sales = _context.Sales.Include("SaleItems").Where(x => x.TransactionDate > dt).ToList();
                        if(sales.Any())
                        {
                            foreach(Sale sale in sales)
                            {
                                foreach(SaleItem sitem in sale.SaleItems)
                                {
                                    // The barcode is a comma-separated list of slot numbers, and
                                    // only an exact entry counts, so slot 1 does not count 12 or 31.
                                    if(sitem.ScannedBarcode.Split(',').Contains(pogItem.SlotNum.ToString()))
                                    {
                                        status.ToFillValue += sitem.Quantity;
                                    }
                                }
                            }
                        }

                        // Reaching par counts as out of stock, not only going past it.
                        if(status.ToFillValue >= pogItem.Par)
                        {
                            status.OutOfStock = true;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Errors are logged and not rethrown, so the caller gets whatever status had been
                // filled in before the failure.
                logger.Error(e,"An exception was thrown while attempting to get PAR fill value");
            }
            return status;
        }
    }

    /// <summary>
    /// Result of CheckInventory. ToFillValue is the units sold since the fill plus any preSale
    /// unit, and POGSlotProduct may be null.
    /// </summary>
    public class PARInventoryStatus
    {
        public bool OutOfStock { get; set; }

        public int ToFillValue { get; set; }

        public Product? POGSlotProduct { get; set; }
    }
}
