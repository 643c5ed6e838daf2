/*
 * Turns shopping cart lines into SaleItem records and computes cart totals. A line's taxable
 * amount is (price + fee − discount) × quantity, taxed at that product's own rate. Deposits are
 * added to the total untaxed. A tiered fee from the database configuration can be added per unit
 * and is taxed at the cart's highest rate. Only the tax total is rounded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Models;

namespace Bririlix.Extensions 
{
    public static class ShoppingCartExtension 
    {
        private static readonly Logger logger = LogManager.GetLogger("VENTURE");
        private const string TIERED_PRICING_FEE_SETTING = "TieredPricing.TieredPricingFee";

        public static List<SaleItem> ToSaleItems(this List<ShoppingCartItemModel> shoppingCart)
        {
            return shoppingCart.Select(
                x => new SaleItem() 
                { 
                    Quantity = x.Quantity, 
                    ScannedBarcode = x.ScannedBarcode ?? (String.Join(",",x.SlotNumbers.Select(s => s.Value).Distinct())),
                    Deposit = x.Product.Deposit,
                    Discount = x.Product.Discount,
                    Fee = x.Product.Fee,
                    Price = x.Product.Price,
                    ProductCode = x.Product.Code,
                    ProductName = x.Product.Name,
                    TaxRate1 = x.Product.TaxRate1
            }).ToList();
        }

        public static ShoppingCartTotal GetShoppingCartTotal(this List<ShoppingCartItemModel> shoppingCart)
        {
            var model = new ShoppingCartTotal();

            // An empty cart returns a model with default values and skips the configuration load.
            if (shoppingCart.Any())
            {
                // Calculate totals
                model.TotalItems = shoppingCart.Sum(x => x.Quantity);
                model.TotalProducts = shoppingCart.Sum(x => (x.Product.Price + x.Product.Fee - x.Product.Discount) * x.Quantity);
                model.SubTotal = shoppingCart.Sum(x => x.Product.Price * x.Quantity);
                model.TotalDiscounts = shoppingCart.Sum(x => x.Product.Discount * x.Quantity);
                model.TotalFees = shoppingCart.Sum(x => x.Product.Fee * x.Quantity);
                model.TotalDeposits = shoppingCart.Sum(x => x.Product.Deposit * x.Quantity);
                // TaxRate is the highest TaxRate1 in the cart and is used only for the tiered fee.
                // Rates are fractions, for example 0.08.
                model.TaxRate = shoppingCart.OrderByDescending(x => x.Product.TaxRate1).Select(x => x.Product.TaxRate1).FirstOrDefault();
                model.MultipleTaxRates = shoppingCart.GroupBy(x => x.Product.TaxRate1).Count() > 1;                              
                // Left unrounded per line: price 2.00, fee 0.10, discount 0.20, rate 0.08 and
                // quantity 3 give 1.90 × 0.08 × 3 = 0.456.
                model.TotalTaxes = shoppingCart.Sum(x => ((x.Product.Price + x.Product.Fee - x.Product.Discount) * x.Product.TaxRate1) * x.Quantity);
                model.Total = model.TotalProducts + model.TotalDeposits;

                // The configuration is read from the database on every call.
                BririlixConfiguration ventureConfig = new BririlixConfiguration().LoadFromDB();

                if (ventureConfig.TieredPricingFee > 0)
                {
                    // TieredPricingFee is divided by 100 per unit: a setting of 25 over 4 items
                    // gives 1.00, which is taxed at the highest rate (0.08 gives 0.08).
                    model.TieredFee = shoppingCart.Sum(x => (ventureConfig.TieredPricingFee / 100m) * x.Quantity);
                    model.TieredFeeTaxes = model.TieredFee * model.TaxRate;
                    model.TotalFees += model.TieredFee;
                    model.TotalTaxes = model.TotalTaxes + model.TieredFeeTaxes;
                    model.Total += model.TieredFee;
                }

                // Using the figures above, 0.456 + 0.08 = 0.536 rounds away from zero to 0.54.
                // Total receives this rounded tax, while the other sums stay unrounded.
                model.TotalTaxes = Math.Round(model.TotalTaxes, 2, MidpointRounding.AwayFromZero);
                model.Total += model.TotalTaxes;
            }

            return model;
        }
    }
}
