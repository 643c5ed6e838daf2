/*
 * Keeps a local Entity Framework database in step with a remote equipment API. Start builds an
 * EquipmentApiClient and one Timer for each enabled interval, and every tick goes through Run, as
 * do the UpdateProducts, UpdatePlanograms and UpdateAdvertisements calls. Run lets one pass
 * proceed at a time on a one-slot semaphore. Push passes post the unprocessed sales, messages,
 * reloads and bills and stamp their ProcessedDate once the API accepts them. Pull passes bring
 * products, images, advertisements, badges and settings in line with the API, while planogram
 * changes are written only as inactive, pending rows. The client reports each call's HTTP status
 * to Report, which sets Online and raises APIConnectionUpdated when the status changes; Start
 * calls Stop first, so it can be called again to restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Extensions;
using DeviceService;
using Microsoft.EntityFrameworkCore;
using MiddlewareService.Models;
using MiddlewareService.Services;
using UCBMonitorService;

namespace MiddlewareService
{
    /// <summary>
    /// Keeps the kiosk in step with the equipment API on timers (the Middleware* settings, in
    /// seconds; a value of 0 or less turns that timer off). Every pass, timed or asked for, runs
    /// alone and opens its own database context. With no API key no call is made.
    /// </summary>
    public class MiddlewareService : iMiddlewareService
    {
        /// <summary>
        /// Raised at the end of each Start and whenever Report sees a new status code or reason
        /// phrase; an exception thrown by a handler is logged and swallowed.
        /// </summary>
        public event EventHandler APIConnectionUpdated;

        /// <summary>
        /// The last response the client reported; null from each Start until the first call
        /// reports.
        /// </summary>
        public HttpResponseMessage APIConnectionState { get; private set; }
        /// <summary>
        /// True when the last reported status was a success code; false from each Start until then.
        /// </summary>
        public bool Online { get; private set; }
        public DateTime LastProductUpdate { get; private set; }
        /// <summary>
        /// Set as each sale in an accepted batch is stamped, so it ends at the last sale's stamp.
        /// </summary>
        public DateTime LastSalePosted { get; private set; }

        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");

        private readonly iDeviceService deviceService;
        private readonly iUCBMonitorService ucbMonitorService;
        private readonly BririlixConfiguration config;
        /// <summary>
        /// A single-slot semaphore, so at most one pass, timed or asked for, runs at a time; the
        /// others wait in Run.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the swap of cts, timers and client in Start and Stop; Run reads cts and client
        /// without taking it.
        /// </summary>
        private readonly object startLock = new object();
        private readonly List<Timer> timers = new List<Timer>();
        /// <summary>
        /// Replaced on each Start; Stop cancels it, which makes any Run still waiting on the gate
        /// give up, and its token is also handed to the client.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Null while stopped or when no API key is set; Run checks it both before and after
        /// waiting, so a pass queued during Stop does nothing.
        /// </summary>
        private EquipmentApiClient client;
        /// <summary>
        /// LastUpdated of the planogram applied last, so an unchanged one does not bring back
        /// pending slots the operator rejected.
        /// </summary>
        private DateTime lastPlanogram;

        public MiddlewareService(iDeviceService deviceService, iUCBMonitorService ucbMonitorService, BririlixConfiguration config)
        {
            this.deviceService = deviceService;
            this.ucbMonitorService = ucbMonitorService;
            this.config = config;
            // Both stamps start near DateTime.MinValue, so any real update or post is later.
            LastProductUpdate = DateTime.MinValue.ToUniversalTime();
            LastSalePosted = DateTime.MinValue.ToUniversalTime();
        }

        public void Start()
        {
            // Tears down the previous timers and client first, so a second Start does not double
            // the timers.
            Stop();
            lock (startLock)
            {
                cts = new CancellationTokenSource();
                APIConnectionState = null;
                Online = false;

                // Without a key, cts is still renewed but no client or timers exist, so every Run
                // returns at once.
                if (!string.IsNullOrEmpty(config.MiddlewareAPIKey))
                {
                    client = new EquipmentApiClient(config.MiddlewareUri, config.MiddlewareAPIKey, config.Name, cts.Token, Report);

                    // The heartbeat is due at 0 and fires at once; each other timer waits one full
                    // interval first, e.g. MiddlewareSendSales = 60 posts after 60 s and then
                    // every 60 s.
                    Every(0, config.MiddlewareSendHeartbeat, SendHeartbeat);
                    Every(config.MiddlewareSendSales, config.MiddlewareSendSales, SendSales);
                    Every(config.MiddlewareSendMessages, config.MiddlewareSendMessages, SendMessages);
                    Every(config.MiddlewareSendReloads, config.MiddlewareSendReloads, SendReloads);
                    Every(config.MiddlewareSendCollections, config.MiddlewareSendCollections, SendCollections);
                    // Products and the planogram share one timer and run in that order within a
                    // single pass.
                    Every(config.MiddlewareUpdateProducts, config.MiddlewareUpdateProducts, () => { PullProducts(); PullPlanogram(); });
                    Every(config.MiddlewareUpdatePromotions, config.MiddlewareUpdatePromotions, PullAdvertisements);
                    Every(config.MiddlewareUpdateBadges, config.MiddlewareUpdateBadges, PullBadges);
                    Every(config.MiddlewareUpdateLocation, config.MiddlewareUpdateLocation, PullSettings);
                }
            }
            // Raised after the lock is released, with APIConnectionState null and Online false.
            Updated();
        }

        public void Stop()
        {
            lock (startLock)
            {
                // Cancelling comes first, so a Run blocked on the gate throws
                // OperationCanceledException and skips its pass.
                cts?.Cancel();
                timers.ForEach(t => t.Dispose());
                timers.Clear();
                client?.Dispose();
                client = null;
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, behind any pass already running; it does
        /// nothing when stopped or when no API key is set.
        /// </summary>
        public void UpdateProducts()
        {
            Run(PullProducts);
        }

        public void UpdatePlanograms()
        {
            Run(PullPlanogram);
        }

        public void UpdateAdvertisements()
        {
            Run(PullAdvertisements);
        }

        /// <summary>
        /// Records now as the last product update without contacting the API.
        /// </summary>
        public void OfflineProductUpdate()
        {
            LastProductUpdate = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates the product with the same code, or adds it (keeping the portal's Id when it is
        /// free, as advertisements link to it). The caller saves.
        /// </summary>
        public void AddOrUpdateProduct(EFDBContext db, List<Product> localProducts, ProductDTO product)
        {
            // Products are matched by Code, not by Id.
            Product local = localProducts.FirstOrDefault(p => p.Code == product.Code);
            if (local == null)
            {
                // The portal's Id is kept only when it is positive and no local product holds it;
                // otherwise 0 is used, e.g. a DTO with Id 12 while local Ids are 3 and 12 gets 0.
                local = new Product() { Id = product.Id > 0 && !localProducts.Any(p => p.Id == product.Id) ? product.Id : 0 };
                db.Products.Add(local);
                // Adding the new row to the list lets a later DTO with the same Code in this batch
                // update it instead of adding a second row, and its Id then counts as taken.
                localProducts.Add(local);
            }
            local.Code = product.Code;
            local.Name = product.Name;
            local.Selection = product.Selection;
            local.Price = product.Price;
            local.TaxID1 = product.TaxID1;
            local.TaxName1 = product.TaxName1;
            local.Tax1 = product.Tax1;
            local.TaxRate1 = product.TaxRate1;
            local.TaxID2 = product.TaxID2;
            local.TaxName2 = product.TaxName2;
            local.Tax2 = product.Tax2;
            local.TaxRate2 = product.TaxRate2;
            local.TaxID3 = product.TaxID3;
            local.TaxName3 = product.TaxName3;
            local.Tax3 = product.Tax3;
            local.TaxRate3 = product.TaxRate3;
            local.TaxID4 = product.TaxID4;
            local.TaxName4 = product.TaxName4;
            local.Tax4 = product.Tax4;
            local.TaxRate4 = product.TaxRate4;
            local.Deposit = product.Deposit;
            local.Fee = product.Fee;
            local.Discount = product.Discount;
            local.Area = product.Area;
            local.CategoryCode = product.CategoryCode;
            local.Category = product.Category;
            // The array is stored comma-joined, e.g. ["123","456"] becomes "123,456"; a null array
            // stays null and an empty one becomes "".
            local.Barcodes = product.Barcodes == null ? null : string.Join(",", product.Barcodes);
            local.HotButton = product.HotButton;
        }

        /// <summary>
        /// Takes the slot's active row out of currentPOG (the caller removes the slots left
        /// there) and, when the slot changes, writes a pending row for it. The caller saves.
        /// </summary>
        public void AddOrUpdatePlanogramSlot(EFDBContext db, PlanogramSlotDTO slot, List<PlanogramSlot> currentPOG)
        {
            PlanogramSlot active = currentPOG.FirstOrDefault(x => x.SlotNum == slot.SlotNum);
            if (active != null)
            {
                // Taking each matched slot out leaves in currentPOG only the active slots missing
                // from the feed, which PullPlanogram then empties.
                currentPOG.Remove(active);
            }
            // An identical slot writes nothing; e.g. active slot 5 holding "A" at par 10 against a
            // DTO with "A" at par 12 gets a pending row.
            if (active == null || active.ProductCode != slot.ProductCode || active.Par != slot.Par)
            {
                AddPendingSlot(db, slot.SlotNum, slot.ProductCode, slot.Par);
            }
        }

        /// <summary>
        /// Writes a pending empty row, which empties the slot when the planogram is accepted.
        /// The caller saves.
        /// </summary>
        public void RemovePlanogramSlot(EFDBContext db, PlanogramSlot slot)
        {
            // A null product code and a par of 0 make up the empty row.
            AddPendingSlot(db, slot.SlotNum, null, 0);
        }

        /// <summary>
        /// Stores the image from filePath when it is new or newer, and saves.
        /// </summary>
        public void AddOrUpdateProductImage(EFDBContext db, ProductImageDTO productImage, string filePath)
        {
            // The file is read only when AddOrUpdateProductImage finds no stored image or an older
            // one.
            AddOrUpdateProductImage(db, productImage, () => File.ReadAllBytes(filePath));
        }

        /// <summary>
        /// Adds or updates the advertisement with the same Id when it is new or newer. filePath
        /// holds its file; null when the DataFile is stored already. The caller saves.
        /// </summary>
        public void AddOrUpdateAdvertisement(EFDBContext db, AdvertisementDTO ad, List<Advertisement> localAds, string filePath)
        {
            Advertisement local = localAds.FirstOrDefault(x => x.Id == ad.Id);
            // An equal or newer local timestamp skips the advertisement entirely, including the
            // import of its file.
            if (local != null && local.LastUpdatedUtc >= ad.LastUpdated)
            {
                return;
            }
            if (local == null)
            {
                local = new Advertisement() { Id = ad.Id };
                db.Advertisements.Add(local);
                localAds.Add(local);
            }

            // The file is imported before the fields are set, and ImportDataFile's result is not
            // checked here.
            if (filePath != null)
            {
                AdvertisementsExtension.ImportDataFile(ad.DataFileGuid, File.ReadAllBytes(filePath));
            }

            local.AdvertisementType = (AdvertisementTypes)ad.PlacementType;
            local.Title = ad.Title;
            local.Description = ad.Description;
            local.StartDate = ad.StartDate;
            local.EndDate = ad.EndDate;
            local.ScreenSaver = ad.ScreenSaver;
            local.HomeScreen = ad.HomeScreen;
            local.FullScreen = ad.FullScreen;
            local.ShowTitle = ad.ShowTitle;
            local.LastUpdatedUtc = ad.LastUpdated;
            local.MD5Hash = ad.MD5Hash;
            // The Guid is stored in its string form.
            local.DataFileGuid = ad.DataFileGuid.ToString();
        }

        private void AddPendingSlot(EFDBContext db, int slotNum, string productCode, int par)
        {
            // Any earlier pending rows for the slot are deleted first, so a newer change replaces
            // an older one; the active row is left alone.
            db.PlanogramSlots.RemoveRange(db.PlanogramSlots.Where(x => !x.Active && x.SlotNum == slotNum));
            db.PlanogramSlots.Add(new PlanogramSlot()
            {
                SlotNum = slotNum,
                ProductCode = productCode,
                Par = par,
                Active = false,
                Created = DateTime.UtcNow,
                LastUpdated = DateTime.UtcNow
            });
        }

        /// <summary>
        /// A LastUpdated of DateTime.MinValue counts as now. data gives the file's bytes, or null
        /// when they cannot be had.
        /// </summary>
        private void AddOrUpdateProductImage(EFDBContext db, ProductImageDTO productImage, Func<byte[]> data)
        {
            // An image is identified by ProductCode together with ImageType.
            ProductImage local = db.ProductImages.FirstOrDefault(p => p.ProductCode == productImage.ProductCode && p.ImageType == productImage.ImageType);
            // For example, a DTO with LastUpdated MinValue against a local image stored an hour
            // ago gives now, which is newer, so that image is replaced on every pass.
            DateTime lastUpdated = productImage.LastUpdated == DateTime.MinValue ? DateTime.UtcNow : productImage.LastUpdated;
            if (local != null && local.LastUpdated >= lastUpdated)
            {
                return;
            }
            // data is called only after the timestamp check, so bytes are read or downloaded just
            // for new or newer images.
            byte[] bytes = data();
            if (bytes == null)
            {
                // Without bytes, the existing image and its file stay as they are.
                return;
            }
            if (local == null)
            {
                local = new ProductImage() { ProductCode = productImage.ProductCode, ImageType = productImage.ImageType };
                db.ProductImages.Add(local);
            }

            // The old file id is kept, so that file can be deleted once the new one is saved.
            string oldId = local.DataFileId;
            // The DTO's DataFileGuid is reused only when it is non-empty and no DataFile row holds
            // it; otherwise a new Guid avoids a key clash, as when the same image arrives again
            // with the same guid.
            string id = !string.IsNullOrEmpty(productImage.DataFileGuid) && db.DataFiles.Find(productImage.DataFileGuid) == null ? productImage.DataFileGuid : Guid.NewGuid().ToString();
            db.DataFiles.Add(new DataFile() { Id = id, Data = bytes, Created = DateTime.Now, LastAccessed = DateTime.Now });
            local.DataFileId = id;
            local.MimeType = productImage.MimeType;
            local.MD5Hash = productImage.MD5Hash;
            local.LastUpdated = lastUpdated;
            // The new file and the link to it are saved first, and the old file is removed only in
            // a second save.
            db.SaveChanges();

            DataFile old = oldId == null ? null : db.DataFiles.Find(oldId);
            if (old != null)
            {
                db.DataFiles.Remove(old);
                db.SaveChanges();
            }
        }

        private void Every(int dueSeconds, int seconds, Action pass)
        {
            // Zero or negative seconds create no timer; the 1000L factor computes milliseconds as
            // long, so large intervals do not overflow an int.
            if (seconds > 0)
            {
                // Timer callbacks run on pool threads; a tick that arrives while a pass is running
                // waits at the gate.
                timers.Add(new Timer(_ => Run(pass), null, dueSeconds * 1000L, seconds * 1000L));
            }
        }

        /// <summary>
        /// Runs one pass when started with an API key, after any pass still running.
        /// </summary>
        private void Run(Action pass)
        {
            // A local copy, so a concurrent Start that replaces cts does not change which token
            // this call waits on.
            CancellationTokenSource source = cts;
            if (source == null || client == null)
            {
                return;
            }
            try
            {
                // Blocks until no other pass runs; a cancelled token throws
                // OperationCanceledException, which is caught below, and the pass is skipped.
                gate.Wait(source.Token);
                try
                {
                    // Checked again after the wait, because Stop may have cleared the client in
                    // the meantime.
                    if (client != null)
                    {
                        pass();
                    }
                }
                finally
                {
                    // Released in finally, so a pass that throws does not block the ones after it.
                    gate.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the next tick tries again.
                logger.Error(ex, "A middleware pass failed");
            }
        }

        /// <summary>
        /// Called by the client with the status of each call.
        /// </summary>
        private void Report(HttpResponseMessage state)
        {
            // For example, 200 OK followed by another 200 OK raises nothing, while a following 503
            // raises the event.
            bool changed = APIConnectionState == null || APIConnectionState.StatusCode != state.StatusCode || APIConnectionState.ReasonPhrase != state.ReasonPhrase;
            APIConnectionState = state;
            // Online is recomputed on every report, even when no event is raised.
            Online = state.IsSuccessStatusCode;
            if (changed)
            {
                Updated();
            }
        }

        /// <summary>
        /// A subscriber's fault is logged, so it neither stops a pass halfway nor a restart.
        /// </summary>
        private void Updated()
        {
            try
            {
                // Handlers run on the calling thread: the caller of Start, or the pass thread that
                // is reporting.
                APIConnectionUpdated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An APIConnectionUpdated handler failed");
            }
        }

        private void SendHeartbeat()
        {
            // The heartbeat's result is ignored; its status still reaches Report through the
            // client.
            client.Post("Heartbeat", new HeartbeatDTO()
            {
                Name = config.Name,
                MacAddress = deviceService.GetMacAddress(),
                UCBAvailable = ucbMonitorService.Available,
                UCBRevision = ucbMonitorService.Revision,
                UCBLastGoodRead = ucbMonitorService.LastGoodRead,
                DoorOpen = ucbMonitorService.DoorOpen
            });
        }

        private void SendSales()
        {
            // Each sale is posted with its SaleItems and is stamped with its own UtcNow.
            SendUnsent("Sales", db => db.Sales.Include(s => s.SaleItems).Where(s => s.ProcessedDate == null).ToList(), s => s.ProcessedDate = LastSalePosted = DateTime.UtcNow);
        }

        private void SendMessages()
        {
            SendUnsent("Messages", db => db.Messages.Where(m => m.ProcessedDate == null).ToList(), m => m.ProcessedDate = DateTime.UtcNow);
        }

        private void SendReloads()
        {
            SendUnsent("Reloads", db => db.Reloads.Where(r => r.ProcessedDate == null).ToList(), r => r.ProcessedDate = DateTime.UtcNow);
        }

        private void SendCollections()
        {
            // Collections are the unprocessed Bills rows.
            SendUnsent("Collections", db => db.Bills.Where(b => b.ProcessedDate == null).ToList(), b => b.ProcessedDate = DateTime.UtcNow);
        }

        /// <summary>
        /// Posts the unprocessed rows and marks them processed once the API took them. The rows
        /// stay: stock counts read the sales.
        /// </summary>
        private void SendUnsent<T>(string route, Func<EFDBContext, List<T>> unsent, Action<T> processed)
        {
            using (var db = new EFDBContext())
            {
                // The rows are loaded through this context, so the ProcessedDate stamps are
                // tracked and saved by it.
                List<T> items = unsent(db);
                // An empty list makes no call, and a rejected post marks nothing, so the same rows
                // are sent again on the next pass.
                if (items.Any() && client.Post(route, items))
                {
                    items.ForEach(processed);
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Applies products and their images as the USB import does.
        /// </summary>
        private void PullProducts()
        {
            // A null reply ends the pass without touching the database or LastProductUpdate.
            List<ProductDTO> products = client.Get<List<ProductDTO>>("Products");
            if (products == null)
            {
                return;
            }
            using (var db = new EFDBContext())
            {
                // An empty product list leaves the local products as they are instead of deleting
                // all of them.
                if (products.Any())
                {
                    List<Product> localProducts = db.Products.ToList();
                    // Local products whose Code is not in the feed are deleted.
                    db.Products.RemoveRange(localProducts.Where(x => !products.Any(y => y.Code == x.Code)).ToList());
                    products.ForEach(p => AddOrUpdateProduct(db, localProducts, p));
                    db.SaveChanges();
                }

                List<ProductImageDTO> images = client.Get<List<ProductImageDTO>>("ProductImages");
                if (images != null && images.Any())
                {
                    // Stale images are local ProductCode and ImageType pairs that are not in the
                    // feed; they are filtered in memory after ToList, and their DataFiles are
                    // deleted with them.
                    List<ProductImage> stale = db.ProductImages.Include(x => x.DataFile).ToList()
                        .Where(p => !images.Any(i => i.ProductCode == p.ProductCode && i.ImageType == p.ImageType)).ToList();
                    db.DataFiles.RemoveRange(stale.Where(x => x.DataFile != null).Select(x => x.DataFile));
                    db.ProductImages.RemoveRange(stale);
                    db.SaveChanges();

                    foreach (ProductImageDTO image in images)
                    {
                        // Each image's bytes are downloaded by DataFileGuid only when needed, and
                        // AddOrUpdateProductImage saves each image separately.
                        AddOrUpdateProductImage(db, image, () => client.Get<DataFileDTO>("DataFiles/" + image.DataFileGuid)?.Data);
                    }
                }
            }
            // Stamped whenever the product reply was not null, even if both lists were empty.
            LastProductUpdate = DateTime.UtcNow;
        }

        /// <summary>
        /// Writes the planogram as pending slots, only when it changed since the last one applied.
        /// </summary>
        private void PullPlanogram()
        {
            PlanogramDTO planogram = client.Get<PlanogramDTO>("Planogram");
            // lastPlanogram starts at default(DateTime), so the first non-empty planogram is
            // applied unless its LastUpdated has that same value.
            if (planogram?.Slots == null || !planogram.Slots.Any() || planogram.LastUpdated == lastPlanogram)
            {
                return;
            }
            using (var db = new EFDBContext())
            {
                // Only active rows are compared; existing pending rows are handled by
                // AddPendingSlot.
                List<PlanogramSlot> currentPOG = db.PlanogramSlots.Where(x => x.Active).ToList();
                planogram.Slots.ForEach(slot => AddOrUpdatePlanogramSlot(db, slot, currentPOG));
                // The active slots left over get pending empty rows.
                currentPOG.ForEach(slot => RemovePlanogramSlot(db, slot));
                db.SaveChanges();
            }
            // Recorded only after the save succeeds, so a failed pass is retried; because this is
            // held in memory, a new instance applies the planogram again.
            lastPlanogram = planogram.LastUpdated;
        }

        /// <summary>
        /// Removes the advertisements that are gone, downloads the missing data files and adds or
        /// updates the rest.
        /// </summary>
        private void PullAdvertisements()
        {
            List<AdvertisementDTO> ads = client.Get<List<AdvertisementDTO>>("Advertisements");
            if (ads == null || !ads.Any())
            {
                return;
            }
            // Each distinct Guid that lacks its data file is downloaded and imported once, when
            // ToList runs; a Guid whose download or import fails stays in missing.
            List<Guid> missing = AdvertisementsExtension.PromosMissingDataFiles(ads).Distinct().Where(guid =>
            {
                DataFileDTO file = client.Get<DataFileDTO>("DataFiles/" + guid);
                return file == null || !AdvertisementsExtension.ImportDataFile(guid, file.Data);
            }).ToList();

            using (var db = new EFDBContext())
            {
                List<Advertisement> localAds = db.Advertisements.ToList();
                // Local advertisements whose Id is not in the feed are deleted.
                List<Advertisement> deletedAds = localAds.Where(x => !ads.Any(y => y.Id == x.Id)).ToList();
                deletedAds.ForEach(x => localAds.Remove(x));
                db.Advertisements.RemoveRange(deletedAds);

                // Advertisements whose file is still missing are skipped this pass, keeping any
                // local copy, and are tried again next time; null is passed because their files
                // were already imported above.
                foreach (AdvertisementDTO ad in ads.Where(x => !missing.Contains(x.DataFileGuid)))
                {
                    AddOrUpdateAdvertisement(db, ad, localAds, null);
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Replaces the badges.
        /// </summary>
        private void PullBadges()
        {
            List<Badge> badges = client.Get<List<Badge>>("Badges");
            if (badges == null)
            {
                return;
            }
            using (var db = new EFDBContext())
            {
                // A full replace: an empty list clears every badge, but a null reply leaves them
                // untouched.
                db.Badges.RemoveRange(db.Badges);
                // Ids are reset to 0, so the inserted rows do not carry the portal's keys.
                badges.ForEach(b => b.Id = 0);
                db.Badges.AddRange(badges);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Stores the portal-owned settings (LocalOnly false) that changed; a new MaxCredit goes
        /// to the board as the settings screen sends it.
        /// </summary>
        private void PullSettings()
        {
            List<Setting> settings = client.Get<List<Setting>>("Settings");
            if (settings == null)
            {
                return;
            }
            // The old MaxCredit is kept for comparison after the update.
            int maxCredit = config.MaxCredit;
            // Only names already in config, not marked LocalOnly, and with a different value are
            // written; unknown names are ignored. For example, MaxCredit "20" from the portal
            // against a local "10" is stored.
            foreach (Setting setting in settings.Where(s => config.Settings.Any(c => c.Name == s.Name && !c.LocalOnly) && config.GetSetting(s.Name).Value != s.Value))
            {
                config.UpdateOrAddSetting(setting.Name, setting.Value);
            }
            // When the board is unavailable the new value is not sent, and a later pass finds no
            // change, so it does not send it then either.
            if (config.MaxCredit != maxCredit && ucbMonitorService.Available)
            {
                ucbMonitorService.SetMaxCredit(config.MaxCredit);
            }
        }
    }
}
