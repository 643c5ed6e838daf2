using System;
using System.Collections.Generic;
using System.Net.Http;
using Bririlix.Database;

namespace MiddlewareService
{
    /// <summary>
    /// The kiosk's client of the equipment API: sends heartbeats, sales and messages, pulls
    /// products, planogram, advertisements, badges and portal-owned settings.
    /// </summary>
    public interface iMiddlewareService
    {
        /// <summary>
        /// Raised when APIConnectionState or Online change, and once on Start.
        /// </summary>
        event EventHandler APIConnectionUpdated;

        /// <summary>
        /// The status of the last API call; null when no call was made (no API key).
        /// </summary>
        HttpResponseMessage APIConnectionState { get; }
        bool Online { get; }
        /// <summary>
        /// UTC; DateTime.MinValue.ToUniversalTime() until the first update.
        /// </summary>
        DateTime LastProductUpdate { get; }
        DateTime LastSalePosted { get; }

        void Start();
        void Stop();

        void UpdateProducts();
        void UpdatePlanograms();
        void UpdateAdvertisements();
        void OfflineProductUpdate();

        void AddOrUpdateProduct(EFDBContext db, List<Product> localProducts, ProductDTO product);
        void AddOrUpdatePlanogramSlot(EFDBContext db, PlanogramSlotDTO slot, List<PlanogramSlot> currentPOG);
        void RemovePlanogramSlot(EFDBContext db, PlanogramSlot slot);
        void AddOrUpdateProductImage(EFDBContext db, ProductImageDTO productImage, string filePath);
        void AddOrUpdateAdvertisement(EFDBContext db, AdvertisementDTO ad, List<Advertisement> localAds, string filePath);
    }
}
