using System;
using System.Collections.Generic;

namespace MiddlewareService
{
    /// <summary>
    /// A product as the equipment API and the USB export (products.json) carry it.
    /// </summary>
    public class ProductDTO
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Selection { get; set; }
        public decimal Price { get; set; }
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
        public string[] Barcodes { get; set; }
        public string HotButton { get; set; }
    }

    /// <summary>
    /// The planogram (planogram.json): its slots and when it last changed.
    /// </summary>
    public class PlanogramDTO
    {
        public DateTime Created { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<PlanogramSlotDTO> Slots { get; set; }
    }

    public class PlanogramSlotDTO
    {
        public int SlotNum { get; set; }
        public string ProductCode { get; set; }
        public int Par { get; set; }
    }

    /// <summary>
    /// A product image record (productimages.json); FileName names its file in Media/.
    /// </summary>
    public class ProductImageDTO
    {
        public string ProductCode { get; set; }
        public string ImageType { get; set; }
        public string MimeType { get; set; }
        public string DataFileGuid { get; set; }
        public string FileName { get; set; }
        public byte[] Data { get; set; }
        public DateTime LastUpdated { get; set; }
        public string MD5Hash { get; set; }
    }

    /// <summary>
    /// An advertisement (advertisements.json); PlacementType is the AdvertisementTypes value and
    /// Filename names its file in Media/.
    /// </summary>
    public class AdvertisementDTO
    {
        public int Id { get; set; }
        public int PlacementType { get; set; }
        public string PlacementTypeName { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool ScreenSaver { get; set; }
        public bool HomeScreen { get; set; }
        public bool FullScreen { get; set; }
        public bool ShowTitle { get; set; }
        public DateTime LastUpdated { get; set; }
        public Guid DataFileGuid { get; set; }
        public string Filename { get; set; }
        public string MimeType { get; set; }
        public string MD5Hash { get; set; }
    }

    /// <summary>
    /// The content of one data file, as the equipment API sends it.
    /// </summary>
    public class DataFileDTO
    {
        public Guid DataFileGuid { get; set; }
        public byte[] Data { get; set; }
    }
}
