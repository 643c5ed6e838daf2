/*
 * Holder for cart totals; nothing here computes or checks them. Every amount starts at zero and
 * MultipleTaxRates starts at false, so a total that was never filled in reads as an empty cart.
 */
namespace Bririlix.Models
{
    public class ShoppingCartTotal
    {
        public int TotalItems { get; set; } = 0;
        public decimal SubTotal { get; set; } = 0.00m;
        public decimal TotalProducts { get; set; } = 0.00m;
        public decimal TotalDiscounts { get; set; } = 0.00m;
        public decimal TotalDeposits { get; set; } = 0.00m;
        public decimal TotalFees { get; set; } = 0.00m;
        public decimal TotalTaxes { get; set; } = 0.00m;
        public decimal TaxRate { get; set; } = 0.00m;
        public bool MultipleTaxRates { get; set; } = false;
        public decimal TieredFee { get; set; } = 0.00m;
        public decimal TieredFeeTaxes { get; set; } = 0.00m;
        public decimal Total { get; set; } = 0.00m;
    }
}
