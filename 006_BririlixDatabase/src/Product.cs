/*
 * Holds one catalog product: code, name, price, up to four tax slots, deposit, fee, discount and
 * category data. EFDBContext maps it to the Products table and generates Id on insert.
 */
namespace Bririlix.Database
{
    public class Product
    {
        public int Id { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }

        public string Selection { get; set; }

        public decimal Price { get; set; }

        /// <summary>
        /// Each tax slot 1 to 4 keeps an id, name, amount and rate; SaleItem has the same four
        /// slots, spelled TaxId there.
        /// </summary>
        public string TaxID1 { get; set; }

        public string TaxName1 { get; set; }

        public decimal Tax1 { get; set; }

        public decimal TaxRate1 { get; set; }

        public string TaxID2 { get; set; }

        public string TaxName2 { get; set; }

        public decimal Tax2 { get; set; }

        public decimal TaxRate2 { get; set; }

        public string TaxID3 { get; set; }

        public string TaxName3 { get; set; }

        public decimal Tax3 { get; set; }

        public decimal TaxRate3 { get; set; }

        public string TaxID4 { get; set; }

        public string TaxName4 { get; set; }

        public decimal Tax4 { get; set; }

        public decimal TaxRate4 { get; set; }

        public decimal Deposit { get; set; }

        public decimal Fee { get; set; }

        public decimal Discount { get; set; }

        public string Area { get; set; }

        public string CategoryCode { get; set; }

        public string Category { get; set; }

        public string Barcodes { get; set; }

        /// <summary>
        /// A string column, not a reference to the HotButton class.
        /// </summary>
        public string HotButton { get; set; }

        public bool TempLock { get; set; }
    }
}
