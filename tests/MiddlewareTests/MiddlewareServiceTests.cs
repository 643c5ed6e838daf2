/*
 * Runs MiddlewareService against the PortalStandIn web app inside the test process and a freshly
 * initialized SQLite database. InitializeAsync starts that app on a loopback port picked at bind
 * time, recreates the database, loads configuration from it with MiddlewareUri pointed at the app,
 * and builds the service on that same configuration object, so later setting changes reach the
 * service. Tests put portal data in place as JSON files in the app's store folder, bring the
 * service online with StartOnline, then check the database or ask the app through Received what it
 * was sent. DisposeAsync stops both and deletes the store.
 */
using Bririlix.Configuration;
using Bririlix.Database;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using MiddlewareService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

namespace MiddlewareTests;

/// <summary>
/// MiddlewareService as the kiosk builds it, against the portal stand-in on a free loopback port
/// and the kiosk's SQLite database made by initial.sql.
/// </summary>
public class MiddlewareServiceTests : IAsyncLifetime
{
    /// <summary>
    /// The same key is given to the portal app, set in configuration by StartOnline and sent by
    /// Received.
    /// </summary>
    private const string KEY = "test-key";
    /// <summary>
    /// A fresh folder per test instance; xUnit builds a new instance for each test, so tests never
    /// share portal files.
    /// </summary>
    private readonly string store = Path.Combine(Path.GetTempPath(), "mw-store-" + Guid.NewGuid());
    private WebApplication portal;
    private string uri;
    private MiddlewareService.MiddlewareService service;
    private BririlixConfiguration config;

    public async Task InitializeAsync()
    {
        // The service's timer passes block pool threads on their HTTP calls, and the stand-in runs in
        // this process: with the default two threads it could wait on itself.
        ThreadPool.SetMinThreads(32, 32);
        Directory.CreateDirectory(Path.Combine(store, "Media"));
        // Port 0 lets the OS pick a free port. The bound address is only known after StartAsync,
        // hence Urls is read afterwards.
        portal = PortalStandIn.Program.Build(["--urls", "http://127.0.0.1:0", "--store", store, "--api-key", KEY, "--Logging:LogLevel:Default=Warning"]);
        await portal.StartAsync();
        uri = portal.Urls.Single();

        // Pooled connections are cleared so the database file can be deleted and recreated for
        // this test.
        SqliteConnection.ClearAllPools();
        File.Delete(Path.Combine(AppContext.BaseDirectory, "Database", "VentureDB.sqlite"));
        new EFDBContext().RunInitializer();

        config = new BririlixConfiguration().LoadFromDB();
        config.UpdateOrAddSetting("MiddlewareUri", uri);
        var devices = new DeviceService.DeviceService();
        // The service gets the same config object the tests change, so settings written later
        // reach it.
        service = new MiddlewareService.MiddlewareService(deviceService: devices, ucbMonitorService: new UCBMonitorService.UCBMonitorService(devices, config), config: config);
    }

    public async Task DisposeAsync()
    {
        // The service is stopped before the portal it calls, and the store is removed last, along
        // with its Media folder.
        service.Stop();
        await portal.StopAsync();
        await portal.DisposeAsync();
        Directory.Delete(store, true);
    }

    [Fact]
    public void SyncPass_BringsProductsImagesPendingPlanogramAndAdvertsIntoTheDatabase()
    {
        Guid image = Guid.NewGuid(), video = Guid.NewGuid();
        Write("products.json", new List<ProductDTO>
        {
            new ProductDTO { Id = 7, Code = "P1", Name = "Chips", Price = 1.25m, Barcodes = ["111", "222"] },
            new ProductDTO { Id = 8, Code = "P2", Name = "Soda", Price = 2m },
        });
        Write("productimages.json", new List<ProductImageDTO>
        {
            new ProductImageDTO { ProductCode = "P1", ImageType = ImageTypes.Thumbnail.ToString(), MimeType = "image/png", DataFileGuid = image.ToString(), FileName = $"{image}_Thumbnail.png", LastUpdated = DateTime.UtcNow },
        });
        // The media file is named as FileName in the image record, inside the Media folder the
        // portal app serves.
        File.WriteAllBytes(Path.Combine(store, "Media", $"{image}_Thumbnail.png"), [1, 2, 3]);
        Write("planogram.json", new PlanogramDTO { Created = DateTime.UtcNow, LastUpdated = DateTime.UtcNow, Slots = [new PlanogramSlotDTO { SlotNum = 101, ProductCode = "P1", Par = 5 }] });
        Write("advertisements.json", new List<AdvertisementDTO>
        {
            new AdvertisementDTO { Id = 3, PlacementType = (int)AdvertisementTypes.CarouselVideo, Title = "Promo", DataFileGuid = video, Filename = $"{video}.mp4", MimeType = "video/mp4", LastUpdated = DateTime.UtcNow },
        });
        File.WriteAllBytes(Path.Combine(store, "Media", $"{video}.mp4"), [4, 5]);

        StartOnline();
        service.UpdateProducts();
        service.UpdatePlanograms();
        service.UpdateAdvertisements();

        using (var db = new EFDBContext())
        {
            Product chips = db.Products.Single(p => p.Code == "P1");
            // The barcode list is stored as one comma-joined string.
            Assert.Equal((7, "Chips", 1.25m, "111,222"), (chips.Id, chips.Name, chips.Price, chips.Barcodes));
            Assert.Equal(2, db.Products.Count());

            ProductImage thumbnail = db.ProductImages.Include(x => x.DataFile).Single();
            Assert.Equal(("P1", "Thumbnail", image.ToString()), (thumbnail.ProductCode, thumbnail.ImageType, thumbnail.DataFileId));
            Assert.Equal([1, 2, 3], thumbnail.DataFile.Data);

            PlanogramSlot pending = db.PlanogramSlots.Single();
            // An imported planogram slot arrives pending, with Active false.
            Assert.Equal((101, "P1", 5, false), (pending.SlotNum, pending.ProductCode, pending.Par, pending.Active));

            Advertisement promo = db.Advertisements.Include(x => x.DataFile).Single();
            Assert.Equal((3, AdvertisementTypes.CarouselVideo, "Promo", video.ToString()), (promo.Id, promo.AdvertisementType, promo.Title, promo.DataFileGuid));
            Assert.Equal([4, 5], promo.DataFile.Data);

            // The operator rejects the pending planogram: an unchanged one does not bring it back.
            db.PlanogramSlots.RemoveRange(db.PlanogramSlots);
            db.SaveChanges();
        }
        Assert.NotEqual(DateTime.MinValue.ToUniversalTime(), service.LastProductUpdate);

        service.UpdatePlanograms();
        using (var db = new EFDBContext())
        {
            Assert.Empty(db.PlanogramSlots);
        }
    }

    [Fact]
    public async Task UnsentSales_ReachThePortalAndAreMarkedProcessed()
    {
        using (var db = new EFDBContext())
        {
            db.Sales.Add(new Sale { TransactionId = "T1", TransactionDate = DateTime.UtcNow, GrandTotal = 1.25m, SaleItems = [new SaleItem { ProductCode = "P1", Quantity = 1, Price = 1.25m }] });
            // T0 is already processed and must not be sent. T1 is unsent.
            db.Sales.Add(new Sale { TransactionId = "T0", TransactionDate = DateTime.UtcNow, ProcessedDate = DateTime.UtcNow.AddDays(-1), SaleItems = [] });
            db.SaveChanges();
        }
        // Set before Start so the first passes post sales.
        config.MiddlewareSendSales = 1;

        StartOnline();
        WaitFor(() =>
        {
            using var db = new EFDBContext();
            return db.Sales.Single(s => s.TransactionId == "T1").ProcessedDate != null;
        });

        JArray received = await Received("Sales");
        // One post arrived, and its body holds the single unsent sale, T1.
        JToken sale = Assert.Single(Assert.Single(received)["body"]!);
        Assert.Equal("T1", (string)sale["TransactionId"]!);
        Assert.Equal("P1", (string)Assert.Single(sale["SaleItems"]!)["ProductCode"]!);
        using (var db = new EFDBContext())
        {
            // Both sales stay in the database. The sent one is only marked with a ProcessedDate.
            Assert.Equal(2, db.Sales.Count());
        }
        Assert.NotEqual(DateTime.MinValue.ToUniversalTime(), service.LastSalePosted);
    }

    [Fact]
    public async Task NoKeyMakesNoCall_AndAWrongKeyLeavesItOfflineWithTheReason()
    {
        int updates = 0;
        service.APIConnectionUpdated += (sender, e) => updates++;

        // With no API key set, starting raises one connection update, leaves the state null and
        // the service offline, and sends no heartbeat.
        service.Start();
        Thread.Sleep(500);
        Assert.Equal(1, updates);
        Assert.Null(service.APIConnectionState);
        Assert.False(service.Online);
        Assert.Empty(await Received("Heartbeat"));

        config.UpdateOrAddSetting("MiddlewareAPIKey", "wrong");
        service.Stop();
        service.Start();
        // With a wrong key the portal app answers 401. The state keeps that status and reason, the
        // service stays offline, and the updates count reaches 3 in all.
        WaitFor(() => service.APIConnectionState != null);

        Assert.Equal(HttpStatusCode.Unauthorized, service.APIConnectionState.StatusCode);
        Assert.Equal("Unauthorized", service.APIConnectionState.ReasonPhrase);
        Assert.False(service.Online);
        Assert.Equal(3, updates);
        Assert.Empty(await Received("Heartbeat"));
    }

    [Fact]
    public void PortalSettings_OnlyPortalOwnedOnesAreStored()
    {
        Write("settings.json", new List<Setting>
        {
            new Setting { Name = "MaxCredit", Value = "500" },
            new Setting { Name = "MiddlewareUri", Value = "http://127.0.0.1:1" },
        });
        config.MiddlewareUpdateLocation = 1;

        StartOnline();
        // Polls a fresh configuration read from the database until the portal's MaxCredit is
        // stored.
        WaitFor(() => new BririlixConfiguration().GetSetting("MaxCredit").Value == "500");

        Assert.Equal(500, config.MaxCredit);
        // The portal's MiddlewareUri is not taken: the database and the live config both keep the
        // app's address.
        Assert.Equal(uri, new BririlixConfiguration().GetSetting("MiddlewareUri").Value);
        Assert.Equal(uri, config.MiddlewareUri);
    }

    [Fact]
    public void PlanogramImport_WritesPendingRowsTheWayImportStuffUsesThem()
    {
        using (var db = new EFDBContext())
        {
            // Active planogram: slot 1 A, 2 B, 3 C.
            db.PlanogramSlots.AddRange(
                new PlanogramSlot { SlotNum = 1, ProductCode = "A", Par = 5, Active = true },
                new PlanogramSlot { SlotNum = 2, ProductCode = "B", Par = 5, Active = true },
                new PlanogramSlot { SlotNum = 3, ProductCode = "C", Par = 5, Active = true });
            db.SaveChanges();
        }
        // Against it: slot 1 unchanged, slot 2 changed to X, slot 4 new.
        List<PlanogramSlotDTO> planogram =
        [
            new PlanogramSlotDTO { SlotNum = 1, ProductCode = "A", Par = 5 },
            new PlanogramSlotDTO { SlotNum = 2, ProductCode = "X", Par = 5 },
            new PlanogramSlotDTO { SlotNum = 4, ProductCode = "D", Par = 3 },
        ];

        // Twice, as a second import of the same planogram must not pile up pending rows.
        for (int run = 0; run < 2; run++)
        {
            using var db = new EFDBContext();
            var currentPOG = db.PlanogramSlots.Where(x => x.Active == true).ToList();
            foreach (PlanogramSlotDTO slot in planogram)
            {
                // Slots found in the incoming list are removed from currentPOG, so only slot 3 is
                // left, as the assert checks.
                service.AddOrUpdatePlanogramSlot(db, slot, currentPOG);
            }
            Assert.Equal(3, Assert.Single(currentPOG).SlotNum);
            foreach (PlanogramSlot plan in currentPOG)
            {
                // Each active slot the import did not mention gets a pending row that empties it.
                service.RemovePlanogramSlot(db, plan);
            }
            db.SaveChanges();
        }

        using (var db = new EFDBContext())
        {
            var pending = db.PlanogramSlots.Where(x => !x.Active).OrderBy(x => x.SlotNum).Select(x => new { x.SlotNum, x.ProductCode, x.Par }).ToList();
            // Pending rows are 2 X, an emptied 3 with no product and par 0, and 4 D. Slot 1 needs
            // none. The second run adds no duplicates, and the three active rows stay.
            Assert.Equal([new { SlotNum = 2, ProductCode = "X", Par = 5 }, new { SlotNum = 3, ProductCode = (string)null, Par = 0 }, new { SlotNum = 4, ProductCode = "D", Par = 3 }], pending);
            Assert.Equal(3, db.PlanogramSlots.Count(x => x.Active));
        }
    }

    private void StartOnline()
    {
        // The key is set before Start, and the wait lasts until the service reports Online.
        config.UpdateOrAddSetting("MiddlewareAPIKey", KEY);
        service.Start();
        WaitFor(() => service.Online);
    }

    private void Write(string file, object content)
    {
        File.WriteAllText(Path.Combine(store, file), JsonConvert.SerializeObject(content));
    }

    private async Task<JArray> Received(string kind)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("X-Api-Key", KEY);
        // The portal app lists what it received of the given kind as a JSON array, behind the same
        // API key header.
        return JArray.Parse(await http.GetStringAsync($"{uri}/api/Received/{kind}"));
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 100 ms for up to 15 seconds, then fails with "timed out".
        DateTime until = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(100);
        }
    }
}
