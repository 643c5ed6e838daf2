/*
 * One line of a Sale: product code and name, quantity, price, four tax slots, fee, deposit,
 * discount and the scanned barcode. EFDBContext requires the parent Sale and indexes SaleId.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Bririlix.Database
{
    public class SaleItem
    {
        public int Id { get; set; }

        /// <summary>
        /// Foreign key to Sale.Id; it must point at an existing sale, since the relation is
        /// required.
        /// </summary>
        public int SaleId { get; set; }

        /// <summary>
        /// Ignored by Json.NET and XmlSerializer so serializing an item does not walk back into
        /// Sale and its SaleItems list, which would cycle.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public Sale Sale { get; set; }

        public string ProductCode { get; set; }

        public string ProductName { get; set; }

        public int Quantity { get; set; }

        public decimal Price { get; set; }

        public decimal Tax1 { get; set; }

        public decimal TaxRate1 { get; set; }

        public string TaxName1 { get; set; }

        public string TaxId1 { get; set; }

        public decimal Tax2 { get; set; }

        public decimal TaxRate2 { get; set; }

        public string TaxName2 { get; set; }

        public string TaxId2 { get; set; }

        public decimal Tax3 { get; set; }

        public decimal TaxRate3 { get; set; }

        public string TaxName3 { get; set; }

        public string TaxId3 { get; set; }

        public decimal Tax4 { get; set; }

        public decimal TaxRate4 { get; set; }

        public string TaxName4 { get; set; }

        public string TaxId4 { get; set; }

        public decimal Fee { get; set; }

        public decimal Deposit { get; set; }

        public decimal Discount { get; set; }

        /// <summary>
        /// For Upcharge and other more complex products
        /// pass full barcode for the scanned item for complex processing
        /// </summary>
        public string ScannedBarcode { get; set; }
    }
}
