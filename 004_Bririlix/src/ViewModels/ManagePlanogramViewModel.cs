/*
 * Shows the machine's planogram one row at a time and lets an operator fill rows to par, change
 * prices, accept pending planogram changes and export the data to a USB drive. When UCB pricing is
 * enabled, LoadAllSelections first reads the selection list and prices from the UCB board, writes
 * them into the local database, and only then builds the rows and pending selections that
 * GetSelections uses to fill the bound properties. The caches UcbPriceResults and UcbLoadCompleted
 * are shared by ResetUCBPricing, GetPrice and GetSavedPrice. Export requests and cancellations
 * arrive as ImportExportMessage and drive ExportVenturePOG through the shared CancelCurrentTask
 * flag. LoadContent must run before navigation or pricing commands, because it sets the texts and
 * starts the first load.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DeviceService;
using DeviceService.Devices;
using Microsoft.Extensions.DependencyInjection;
using MiddlewareService;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using UCBMonitorService;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Models;
using Bririlix.Services;
using Bririlix.Views;

namespace Bririlix.ViewModels;

public partial class ManagePlanogramViewModel : ObservableObject, iViewModel
{
    /// <summary>
    /// Two named loggers: general planogram and export messages go to one, and UCB board traffic
    /// and price loading go to the other, so board problems can be traced separately.
    /// </summary>
    private static readonly NLog.Logger logger = LogManager.GetLogger("VENTURE");
    private static readonly NLog.Logger ucbLogger = LogManager.GetLogger("UCB");

    /// <summary>
    /// Bound commands. Each one is created in the constructor and wraps one private or public
    /// method of this view model.
    /// </summary>
    public ICommand LeftCommand { get; private set; }
    public ICommand RightCommand { get; private set; }
    public ICommand GoBackCommand { get; private set; }
    public ICommand SavePricesCommand { get; private set; }
    public ICommand FillRowCommand { get; private set; }
    public ICommand ApplyPOGCommand { get; private set; }
    public ICommand ViewPOGConflictsCommand { get; private set; }
    public ICommand ExportPOGCommand { get; private set; }

    /// <summary>
    /// The visibility flags below are recalculated together in GetSelections on every refresh, so a
    /// value set anywhere else lasts only until the next call to GetSelections.
    /// </summary>
    [ObservableProperty]
    private bool leftVisibility;

    [ObservableProperty]
    private bool rightVisibility;

    [ObservableProperty]
    private bool loadingDisplay;

    [ObservableProperty]
    private bool fillParVisibility;

    [ObservableProperty]
    private bool fillRowVisibility;

    [ObservableProperty]
    private bool workingVisibility;

    [ObservableProperty]
    private bool applyPogVisibility;

    [ObservableProperty]
    private bool conflictsVisibility;

    [ObservableProperty]
    private bool exportVisible;

    [ObservableProperty]
    private bool applyPOGEnable;

    /// <summary>
    /// Grid spans for the bottom button bar. GetSelections resizes them so the visible buttons
    /// share the row; GoBackSpan starts at 4 in LoadContent.
    /// </summary>
    [ObservableProperty]
    private int goBackSpan;

    [ObservableProperty]
    private int fillRowSpan;

    [ObservableProperty]
    private int applyPOGSpan;

    [ObservableProperty]
    private string paginationText;

    [ObservableProperty]
    private string goBackText;

    [ObservableProperty]
    private string fillParRowText;

    [ObservableProperty]
    private string workingText;

    [ObservableProperty]
    private string parText;

    [ObservableProperty]
    private string toFillText;

    [ObservableProperty]
    private string applyPOGText;

    [ObservableProperty]
    private string viewPOGConflictsText;

    [ObservableProperty]
    private string exportText;

    [ObservableProperty]
    private string savePricesText;

    /// <summary>
    /// True only when pricing is switched on in the configuration and the UCB device reports itself
    /// available. Computed once per LoadContent.
    /// </summary>
    [ObservableProperty]
    private bool ucbPricingEnabled;

    /// <summary>
    /// Set to 1 when any shown selection has a changed price, and 0 otherwise. It is an int rather
    /// than a bool, and GetSelections compares it against zero.
    /// </summary>
    [ObservableProperty]
    private int pricesChanged;

    [ObservableProperty]
    private string loadStatusText;

    /// <summary>
    /// The selections for the current row only, as filtered from PendingSelections by
    /// GetSelections.
    /// </summary>
    [ObservableProperty]
    private List<SelectionModel> selections;

    /// <summary>
    /// Cache of UCB prices keyed by selection number as a string (for example "12"). It is filled
    /// during LoadAllSelections, read by GetPrice and GetSavedPrice, and compared against the
    /// database by ResetUCBPricing.
    /// </summary>
    [ObservableProperty]
    private Dictionary<string, PriceResult>? ucbPriceResults;

    /// <summary>
    /// True once a UCB load finished successfully. While it is true, GetPrice answers from the
    /// cache instead of asking the board.
    /// </summary>
    [ObservableProperty]
    private bool ucbLoadCompleted;

    /// <summary>
    /// rows holds row identifiers produced by PlanogramExtension.GetRows. currentRow is an index
    /// into this list, not a row identifier, and slots holds the slot numbers of the row being
    /// shown.
    /// </summary>
    private List<int> rows = new List<int>();
    private List<int> slots = new List<int>();

    private char[] digits;
    private int currentRow = 0, currentRowNumber, totalRows, sel, count, result;
    private decimal adjustment, selectionPrice;

    private String newLine, productCode, productName;
    private string? response, message, revision, revStr;
    private String[]? returnedSelections;
    /// <summary>
    /// CancelCurrentTask is raised by a CANCEL message or by any failed media write, and every
    /// export loop checks it. TaskFailed tells a failure apart from a user cancel when the final
    /// dialog is chosen.
    /// </summary>
    private Boolean CancelCurrentTask, TaskFailed, AllPricesAvailable;

    /// <summary>
    /// Makes the first LoadAllSelections after construction wait 2 s instead of 0.5 s before it
    /// starts.
    /// </summary>
    private bool FirstBoot;
    private bool LoadSuccess;

    private List<PlanogramSlot> currentPlanogram;
    /// <summary>
    /// Every selection with its current and pending state, as returned by
    /// PlanogramExtension.GetPendingSelections. Filling, pricing and applying all act on these
    /// objects.
    /// </summary>
    private List<SelectionModel> PendingSelections;
    private List<SelectionModel> updates;
    /// <summary>
    /// Bulk price map from the board, keyed by selection string. It stays null when bulk pricing is
    /// unsupported or returns nothing, and then prices are requested one selection at a time.
    /// </summary>
    private Dictionary<string, decimal>? allPrices;
    private iLanguageService languageService;
    private BririlixConfiguration bririlixConfiguration;
    private iMiddlewareService middlewareService;
    private iUCBMonitorService ucbMonitorService;
    private iDeviceService deviceService;
    private ProcessingDialogViewModel? processingVM;
    private GeneralDialogViewModel? generalVM;
    private PriceResult? ucbPriceResult;
    private PlanogramSlot pogSlot;
    private Product product;
    private DateTime endTime;
    private Regex regex;

    /// <summary>
    /// Only wires dependencies, commands and message handlers; no data is loaded until LoadContent
    /// is called.
    /// </summary>
    public ManagePlanogramViewModel(iLanguageService languageService, BririlixConfiguration config, iMiddlewareService mwSvc, iUCBMonitorService ucbSvc, iDeviceService devSvc)
    {
        this.languageService = languageService;
        this.bririlixConfiguration = config;
        this.middlewareService = mwSvc;
        this.ucbMonitorService = ucbSvc;
        this.deviceService = devSvc;
        LeftCommand = new RelayCommand(Left);
        RightCommand = new RelayCommand(Right);
        GoBackCommand = new RelayCommand(GoBack);
        SavePricesCommand = new RelayCommand(SavePrices);
        ApplyPOGCommand = new RelayCommand(ApplyPOG);
        ViewPOGConflictsCommand = new RelayCommand(ViewPOGConflicts);
        FillRowCommand = new RelayCommand(FillRow);
        ExportPOGCommand = new RelayCommand(ExportPOG);
        Selections = new List<SelectionModel>();
        PendingSelections = new List<SelectionModel>();
        UcbPriceResults = new Dictionary<string, PriceResult>();
        // A par refill done elsewhere only needs the current row redrawn.
        WeakReferenceMessenger.Default.Register<ParRefillMessage>(this, (r, m) =>
        {
            ParRefilled();
        });
        // Export and cancel requests from the export dialog come back through the messenger rather
        // than as direct calls. WeakReferenceMessenger keeps only a weak reference to this
        // recipient.
        WeakReferenceMessenger.Default.Register<ImportExportMessage>(this, (r, m) =>
        {
            HandleOperationRequest(m);
        });
        // FirstBoot starts true so the first load waits longer.
        UcbLoadCompleted = false;
        FirstBoot = true;
    }

    /// <summary>
    /// Resets every label, flag and span to its starting state and starts a new selection load.
    /// SavePrices also calls it to rebuild the view after prices are written.
    /// </summary>
    public void LoadContent()
    {
        GoBackText = "Go Back";
        SavePricesText = "Save Prices";
        ApplyPOGText = $"Apply{Environment.NewLine}Planogram";
        ViewPOGConflictsText = $"Resolve{Environment.NewLine}Conflicts";
        PaginationText = "Loading . . .";
        FillParRowText = $"Fill Row{Environment.NewLine}To Par";
        ParText = "PAR:";
        ToFillText = "To Fill:";
        ExportText = "EXPORT PLANOGRAM";
        LoadStatusText = "Loading Please Wait . . .";
        newLine = Environment.NewLine;
        FillRowVisibility = false;
        WorkingVisibility = false;
        ApplyPogVisibility = false;
        ConflictsVisibility = false;
        ExportVisible = false;
        ApplyPOGEnable = true;
        AllPricesAvailable = false;
        GoBackSpan = 4;
        FillRowSpan = 1;
        ApplyPOGSpan = 1;
        PricesChanged = 0;
        // Pricing mode depends on the live device state, so a board that disappears between visits
        // turns UCB pricing off on the next LoadContent.
        UcbPricingEnabled = bririlixConfiguration.UCBPricingEnable && deviceService.GetDevice<iUCB>().Available;
        UcbLoadCompleted = false;
        LoadSelections();
    }

    /// <summary>
    /// Clears the shown row and sends navigation back to the first row. The database, caches and
    /// PendingSelections are left as they are.
    /// </summary>
    public void UnloadContent()
    {
        currentRow = 0;
        Selections?.Clear();
    }

    /// <summary>
    /// Fire-and-forget entry point for loading. It shows the loading display and starts from row
    /// index 0. The load itself runs in LoadAllSelections with a two-minute span passed to
    /// TimeoutAfter.
    /// </summary>
    public async void LoadSelections()
    {
        LoadingDisplay = true;
        currentRow = 0;
        await LoadAllSelections(UcbPricingEnabled).TimeoutAfter(new TimeSpan(0, 2, 0));
    }

    /// <summary>
    /// fullReset deletes database slots that have no entry in the UCB price cache, and only when a
    /// UCB load has completed. localReset empties the in-memory cache and marks the load as not
    /// completed. Errors are logged and not rethrown.
    /// </summary>
    public void ResetUCBPricing(bool fullReset, bool localReset)
    {
        try
        {
            if (bririlixConfiguration.UCBPricingEnable)
            {
                // The cache is the reference here. For example, if the cache holds "10" and "11"
                // and the database has slots 10, 11 and 12, only slot 12 is removed.
                if (fullReset && UcbLoadCompleted)
                {
                    using (EFDBContext db = new EFDBContext())
                    {
                        // ToList materialises the slots before the loop, so removing entries
                        // inside it does not change the sequence being enumerated. Nothing is
                        // written until SaveChanges runs.
                        foreach (PlanogramSlot slot in db.PlanogramSlots.Select(x => x).ToList())
                        {
                            if(!UcbPriceResults.ContainsKey(slot.SlotNum.ToString()))
                            {
                                db.PlanogramSlots.Remove(slot);
                            }
                        }

                        db.SaveChanges();
                    }

                    if (bririlixConfiguration.VerboseLoggingEnable)
                    {
                        ucbLogger.Info("All UCB prices cleared from database");
                    }
                }
            }

            // This runs even when UCB pricing is off in the configuration, so callers can always
            // force the next GetPrice to go to the board.
            if (localReset)
            {
                UcbLoadCompleted = false;
                UcbPriceResults.Clear();
            }
        }
        catch (Exception ex)
        {
            ucbLogger.Error(ex, "Unable to reset UCB selections!");
        }
    }

    /// <summary>
    /// Moves one row back, never below index 0. The row is rebuilt even when the index did not
    /// change.
    /// </summary>
    private void Left()
    {
        if (currentRow > 0)
            currentRow--;
        Selections?.Clear();
        GetSelections();
    }

    /// <summary>
    /// Moves one row forward while the index is below rows.Count. GetSelections hides the button on
    /// the last row through RightVisibility.
    /// </summary>
    private void Right()
    {
        if (currentRow < rows.Count())
        {
            currentRow++;
            Selections?.Clear();
            GetSelections();
        }
    }

    private void GoBack()
    {
        this.ChangeView(App.Current.IoC.GetService<OperatorMenuViewModel>());
    }

    /// <summary>
    /// Fills every fillable selection in the current row, then refreshes. The 250 ms pause yields
    /// before the loop so that the Working flag set just above can be shown first.
    /// </summary>
    private async void FillRow()
    {
        WorkingVisibility = true;
        await Task.Delay(250);
        foreach (var s in Selections)
        {
            if (s.Fillable())
                s.Fill();
        }
        GetSelections();
        WorkingVisibility = false;
    }

    /// <summary>
    /// Handler for ParRefillMessage. It redraws the current row so new par and to-fill values
    /// appear.
    /// </summary>
    private void ParRefilled()
    {
        GetSelections();
    }

    /// <summary>
    /// Accepts every pending change, saves the planogram, and reloads. The button stays disabled
    /// for about 3.5 s plus the save time, because LoadSelections is started without being awaited.
    /// </summary>
    private async void ApplyPOG()
    {
        // Only the local cache is reset. Database slots are kept, and the reload asks the board
        // for prices again.
        ResetUCBPricing(false, true);
        ApplyPOGEnable = false;
        await Task.Delay(250);
        PendingSelections.ForEach(x => x.Accept());
        PlanogramExtension.SavePlanogramChanges(PendingSelections);
        // Assigning a new empty list and raising the change by name empties the view before the
        // reload fills it again.
        Selections = new List<SelectionModel>();
        OnPropertyChanged("Selections");
        await Task.Delay(250);
        LoadSelections();
        await Task.Delay(3000);
        ApplyPOGEnable = true;
    }

    private void ViewPOGConflicts()
    {
        this.ChangeView(App.Current.IoC.GetService<ResolveConflictsViewModel>());
    }

    /// <summary>
    /// Asks the operator to insert a drive labelled VENTURE. The OK button requests an EXPORT
    /// operation, and the export itself starts in HandleOperationRequest when the matching message
    /// arrives. The dialog times out after 30000 ms.
    /// </summary>
    private void ExportPOG()
    {
        List<DialogButton> buttons = new List<DialogButton> {
            new DialogButton(DialogButtonType.OK, () => {
                this.SendImportExportMessage(ImportExportOperation.EXPORT);
            }),
            new DialogButton(DialogButtonType.CANCEL, null)
        };
        this.ShowDialog($"insert a usb drive{newLine}{newLine}with the label set to VENTURE", 30000, null, buttons);
    }

    /// <summary>
    /// Routes messenger requests. EXPORT starts the whole USB export, and CANCEL only raises
    /// CancelCurrentTask, which the running export loops poll. Any other operation is ignored.
    /// </summary>
    private async void HandleOperationRequest(ImportExportMessage msg)
    {
        await Task.Delay(500);
        switch (msg.Operation)
        {
            case ImportExportOperation.EXPORT:
                ExportVenturePOG();
                break;
            case ImportExportOperation.CANCEL:
                CancelCurrentTask = true;
                break;
        }
    }

    /// <summary>
    /// Wraps a value in single quotes for bash, turning each embedded quote into '\'' so it cannot
    /// end the quoting. For example, a'b becomes 'a'\''b'.
    /// </summary>
    private static string ShellQuote(string value)
    {
        return "'" + value.Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Copies products, planogram slots, product images, advertisements and their media into temp
    /// folders as JSON and files. It then zips them, copies the zip to the drive, syncs, unmounts
    /// and cleans up. It acts only when running on Linux (or when testing is set), and each step
    /// reports progress to a processing dialog.
    /// </summary>
    private async void ExportVenturePOG()
    {
        string tmp;
        int updateDelay = 25;
        int taskDelay = 2000;
        string zipFile = "VEOffline.zip";
        // When testing is true, the blkid and mount calls are replaced with fixed results, so the
        // flow can run without a real drive.
        bool testing = false;
        try
        {
            using (EFDBContext db = new EFDBContext())
            {
                if (Program.IsRunningInLinux() || testing)
                {
                    // blkid lists block devices with their labels, and grep keeps lines mentioning
                    // VENTURE. An empty result means no such drive, and the "not found" dialog is
                    // shown.
                    string result = (testing ? "TEST:DRIVE" : ShellHelper.Bash("sudo blkid | grep VENTURE"));
                    if (!String.IsNullOrEmpty(result))
                    {
                        processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
                        Console.WriteLine("Found device " + result);
                        // blkid lines begin with the device path followed by a colon, so the first
                        // field, for example "/dev/sdb1", is the device to mount.
                        var dev = result.Split(':');
                        string drive = dev[0];
                        this.ShowDialog(processingVM, 300_000);
                        processingVM.SetDialog("Found USB drive at: " + drive, false, false);
                        await Task.Delay(taskDelay);
                        //Create Folders
                        string drivePath = Path.GetTempPath() + "USBDrive";
                        // All working folders live under the system temp path. Media is a
                        // subfolder of TempFiles, so it ends up inside the zip.
                        string tempPath = Path.GetTempPath() + "TempFiles";
                        string tempMedia = tempPath + "/Media";
                        string zipPath = Path.GetTempPath() + "ZipFile";
                        Directory.CreateDirectory(drivePath);
                        Directory.CreateDirectory(tempPath);
                        Directory.CreateDirectory(tempMedia);
                        Directory.CreateDirectory(zipPath);

                        processingVM.SetDialog($"Mounting USB Drive{newLine}{newLine}to {drivePath}", false, false);
                        // stderr is merged into the output, so any text at all is treated as a
                        // mount failure. A successful mount prints nothing.
                        result = (testing ? String.Empty : ShellHelper.Bash("sudo mount " + ShellQuote(drive) + " " + ShellQuote(drivePath) + " 2>&1"));
                        await Task.Delay(taskDelay);
                        if (!String.IsNullOrEmpty(result))
                        {
                            processingVM.SetDialog("Mount Failed: " + result, false, false);
                            await Task.Delay(taskDelay);
                            this.CloseDialog();
                        }
                        else
                        {
                            // The flags are cleared only after a successful mount, so a cancel
                            // sent before this point has no effect on this run.
                            CancelCurrentTask = false;
                            TaskFailed = false;
                            // Called before the long export and again for each media file,
                            // presumably so the app does not treat the operator as idle while the
                            // export runs.
                            this.ActivityDetected();
                            processingVM.SetDialog("Beginning export . . .", false, false);

                            //Query Databse Info
                            var products = db.Products.Select(x => x).ToList();
                            var productList = new List<ProductDTO>();
                            var pog = db.PlanogramSlots.Select(x => x).ToList();
                            var pogSlots = new PlanogramDTO
                            {
                                Slots = new List<PlanogramSlotDTO>()
                            };

                            pogSlots.Created = DateTime.Now;
                            pogSlots.LastUpdated = DateTime.Now;

                            var productImages = db.ProductImages.Select(x => x).ToList(); ;
                            var piList = new List<ProductImageDTO>();

                            var promotions = db.Advertisements.Select(x => x).ToList();
                            var promotionList = new List<AdvertisementDTO>();

                            int count = 0, index = 1;
                            // Images and advertisements are counted twice, once for the record
                            // pass and once for the media pass. For example, 10 products, 20
                            // slots, 5 images and 2 ads give 10 + 20 + 10 + 4 = 44 steps.
                            int total = products.Count + pog.Count + (productImages.Count * 2) + (promotions.Count * 2);
                            double progress = 0;
                            await Task.Delay(taskDelay);

                            //Products Export
                            foreach (var product in products)
                            {
                                // On cancel, the list built so far is discarded, so no partial
                                // products.json is written.
                                if (CancelCurrentTask)
                                {
                                    productList.Clear();
                                    break;
                                }
                                productList.Add(
                                    new ProductDTO
                                    {
                                        Area = product.Area,
                                        Barcodes = product.Barcodes?.Split(','),
                                        Category = product.Category,
                                        CategoryCode = product.CategoryCode,
                                        Code = product.Code,
                                        Deposit = product.Deposit,
                                        Discount = product.Discount,
                                        Fee = product.Fee,
                                        HotButton = product.HotButton,
                                        Id = product.Id,
                                        Name = product.Name,
                                        Price = product.Price,
                                        Selection = product.Selection,
                                        Tax1 = product.Tax1,
                                        Tax2 = product.Tax2,
                                        Tax3 = product.Tax3,
                                        Tax4 = product.Tax4,
                                        TaxID1 = product.TaxID1,
                                        TaxID2 = product.TaxID2,
                                        TaxID3 = product.TaxID3,
                                        TaxID4 = product.TaxID4,
                                        TaxName1 = product.TaxName1,
                                        TaxName2 = product.TaxName2,
                                        TaxName3 = product.TaxName3,
                                        TaxName4 = product.TaxName4,
                                        TaxRate1 = product.TaxRate1,
                                        TaxRate2 = product.TaxRate2,
                                        TaxRate3 = product.TaxRate3,
                                        TaxRate4 = product.TaxRate4
                                    });

                                // The post-increment reports progress before counting the current
                                // record, so the first product shows 0%. With a total of 44, the
                                // tenth product shows 9/44, about 20.5%.
                                progress = ((double)count++ / (double)total) * 100.0F;
                                processingVM.SetDialog($"Product records exported{newLine}{newLine}{index++}", progress, true, false);
                                await Task.Delay(updateDelay);
                            }

                            // Each JSON file is written only when its list is non-empty, so an
                            // empty table or a cancelled pass leaves its file out of the archive.
                            if (productList.Any())
                            {
                                SaveDTOToJSON(tempPath + "/", JsonConvert.SerializeObject(productList), "products.json");
                                processingVM.SetDialog($"Exported {productList.Count()} product records", progress, true, false);
                                await Task.Delay(taskDelay);
                            }

                            // index restarts for each record type so the dialog counts from 1,
                            // while count keeps rising so the overall progress continues.
                            index = 1;
                            //Planogram Export
                            foreach (var p in pog)
                            {
                                if (CancelCurrentTask)
                                {
                                    pogSlots.Slots.Clear();
                                    break;
                                }
                                pogSlots.Slots.Add(
                                    new PlanogramSlotDTO
                                    {
                                        Par = p.Par,
                                        ProductCode = p.ProductCode,
                                        SlotNum = p.SlotNum
                                    });

                                progress = ((double)count++ / (double)total) * 100.0F;
                                processingVM.SetDialog($"selection records exported{newLine}{newLine}{index++}", progress, true, false);
                                await Task.Delay(updateDelay);
                            }

                            if (pogSlots.Slots.Any())
                            {
                                SaveDTOToJSON(tempPath + "/", JsonConvert.SerializeObject(pogSlots), "planogram.json");
                                processingVM.SetDialog($"Exported {pogSlots.Slots.Count()} selection records", progress, true, false);
                                await Task.Delay(taskDelay);
                            }

                            index = 1;
                            //Product Image Export
                            foreach (var pi in productImages)
                            {
                                if (CancelCurrentTask)
                                {
                                    piList.Clear();
                                    break;
                                }
                                piList.Add(
                                    new ProductImageDTO
                                    {
                                        Data = null,
                                        DataFileGuid = pi.DataFileId,
                                        FileName = pi.DataFileId + "_" + pi.ImageType + ".png",
                                        ImageType = pi.ImageType,
                                        LastUpdated = pi.LastUpdated,
                                        MD5Hash = pi.MD5Hash,
                                        MimeType = pi.MimeType,
                                        ProductCode = pi.ProductCode
                                    });

                                progress = ((double)count++ / (double)total) * 100.0F;
                                processingVM.SetDialog($"product image records exported{newLine}{newLine}{index++}", progress, true, false);
                                await Task.Delay(updateDelay);
                            }

                            if (piList.Any())
                            {
                                SaveDTOToJSON(tempPath + "/", JsonConvert.SerializeObject(piList), "productimages.json");
                                processingVM.SetDialog($"Exported {piList.Count()} product image records", progress, true, false);
                                await Task.Delay(taskDelay);
                            }

                            index = 1;
                            //Advertisements Export
                            foreach (var a in promotions)
                            {
                                if (CancelCurrentTask)
                                {
                                    promotionList.Clear();
                                    break;
                                }

                                // The mp4 choice here and the PlacementType cases in the
                                // advertisement media pass decide separately which files are
                                // video. Keep the two in step, or a record will name a file with
                                // the wrong extension.
                                string ft = "png";
                                string mt = "image/png";

                                if (a.AdvertisementType == AdvertisementTypes.CarouselVideo ||
                                    a.AdvertisementType == AdvertisementTypes.SplitScreenVideoSmall ||
                                    a.AdvertisementType == AdvertisementTypes.SplitScreenVideoLarge)
                                {
                                    ft = "mp4";
                                    mt = "video/mp4";
                                }

                                promotionList.Add(
                                    new AdvertisementDTO
                                    {
                                        DataFileGuid = Guid.Parse(a.DataFileGuid),
                                        Description = a.Description,
                                        EndDate = a.EndDate,
                                        Filename = a.DataFileGuid + "." + ft,
                                        FullScreen = a.FullScreen,
                                        HomeScreen = a.HomeScreen,
                                        Id = a.Id,
                                        LastUpdated = a.LastUpdatedUtc,
                                        MD5Hash = a.MD5Hash,
                                        MimeType = mt,
                                        PlacementType = (int)a.AdvertisementType,
                                        PlacementTypeName = a.AdvertisementType.ToString(),
                                        ScreenSaver = a.ScreenSaver,
                                        ShowTitle = a.ShowTitle,
                                        StartDate = a.StartDate,
                                        Title = a.Title
                                    });

                                progress = ((double)count++ / (double)total) * 100.0F;
                                processingVM.SetDialog($"advertisements exported{newLine}{newLine}{index++}", progress, true, false);
                                await Task.Delay(updateDelay);
                            }

                            if (promotionList.Any())
                            {
                                SaveDTOToJSON(tempPath + "/", JsonConvert.SerializeObject(promotionList), "advertisements.json");
                                processingVM.SetDialog($"Exported {promotionList.Count()} advertisements", progress, true, false);
                                await Task.Delay(taskDelay);
                            }

                            // Second pass over the image records. It writes the stored image bytes
                            // under Media, and only images with a DataFileId count toward
                            // progress.
                            index = 1;
                            //Media Files Export
                            foreach (ProductImage pi in productImages)
                            {
                                if (CancelCurrentTask)
                                {
                                    break;
                                }
                                
                                if (!String.IsNullOrEmpty(pi.DataFileId))
                                {
                                    // The database lookup and file write run off the UI thread.
                                    // They use the same context as the loop, and each one is
                                    // awaited before the next starts.
                                    await Task.Factory.StartNew(() =>
                                    {
                                        var data = db.DataFiles.Where(x => x.Id == pi.DataFileId).FirstOrDefault();
                                        if (data != null)
                                            SaveBytesToFile(data.Data, tempMedia + "/", data.Id, pi.ImageType);
                                    });

                                    progress = ((double)count++ / (double)total) * 100.0F;
                                    this.ActivityDetected();
                                    processingVM.SetDialog($"Media exported{newLine}{newLine}{index++} of {productImages.Count()}", progress, true, false);
                                    await Task.Delay(updateDelay);
                                }
                            }

                            if (productImages.Any()) // product images are optional
                            {
                                processingVM.SetDialog($"Exported {productImages.Count()} media files", progress, true, false);
                                await Task.Delay(taskDelay);
                            }

                            index = 1;
                            //Advertisements Media Export
                            foreach (AdvertisementDTO promo in promotionList)
                            {
                                if (CancelCurrentTask)
                                {
                                    break;
                                }

                                // A second pass over the exported advertisement records rather
                                // than the database rows. It saves each data file as an mp4 for
                                // the video placement types and as a png otherwise.
                                if (!String.IsNullOrEmpty(promo.DataFileGuid.ToString()))
                                {
                                    await Task.Factory.StartNew(() =>
                                    {
                                        // The stored Id is compared with the GUID's default string
                                        // form, which is lowercase and hyphenated.
                                        var data = db.DataFiles.Where(x => x.Id == promo.DataFileGuid.ToString()).FirstOrDefault();
                                        if (data != null)
                                        {
                                            switch (promo.PlacementType)
                                            {
                                                case (int)AdvertisementTypes.CarouselVideo:
                                                case (int)AdvertisementTypes.SplitScreenVideoSmall:
                                                case (int)AdvertisementTypes.SplitScreenVideoLarge:
                                                    SaveBytesToFile(data.Data, tempMedia + "/", data.Id, "video");
                                                    break;
                                                default:
                                                    SaveBytesToFile(data.Data, tempMedia + "/", data.Id, String.Empty);
                                                    break;
                                            }
                                        }
                                    });

                                    progress = ((double)count++ / (double)total) * 100.0F;
                                    this.ActivityDetected();
                                    processingVM.SetDialog($"Advertisements media exported{newLine}{newLine}{index++} of {promotionList.Count()}", progress, false, false);
                                    await Task.Delay(updateDelay);
                                }
                            }

                            // A cancel raised in any pass, by the user or by a failed media write,
                            // skips the archive. The drive is synced and unmounted straight away
                            // and the temp folders are left in place.
                            if (CancelCurrentTask)
                            {
                                generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                                this.ShowDialog(generalVM, 10000);
                                generalVM.SetDialog("operation canceled!", MessageIcon.Exclamation);
                                ShellHelper.Bash("sudo sync");
                                await Task.Delay(taskDelay);
                                ShellHelper.Bash("sudo umount " + ShellQuote(drive));
                            }
                            else
                            {
                                processingVM.SetDialog($"exported {promotionList.Count()} advertisement files", progress, false, false);
                                await Task.Delay(taskDelay);

                                processingVM.SetDialog("Creating archive file . . .", progress, false, false);
                                await Task.Delay(taskDelay);
                                // Any existing zip is deleted first because CreateFromDirectory
                                // throws when the target file already exists. Errors are only
                                // logged, and the File.Exists check below decides what happens
                                // next.
                                await Task.Factory.StartNew(() =>
                                {
                                    try
                                    {
                                        if (File.Exists(Path.Combine(zipPath, zipFile)))
                                        {
                                            File.Delete(Path.Combine(zipPath, zipFile));
                                        }
                                        ZipFile.CreateFromDirectory(tempPath, Path.Combine(zipPath, zipFile));
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error(ex, "An exception was thrown while attempting to create zip files");
                                        Console.WriteLine("Error Creating Zip - " + ex.Message);
                                    }
                                });

                                /* Make sure we can see the zip file before proceeding */
                                if (File.Exists(Path.Combine(zipPath, zipFile)))
                                {
                                    processingVM.SetDialog($"File created successfully", progress, false, false);
                                    await Task.Delay(taskDelay);
                                    processingVM.SetDialog($"Copying {zipFile} to USB drive . . .", progress, false, false);
                                    await Task.Delay(updateDelay);
                                    // The copy uses sudo cp because the drive is mounted as root.
                                    // Any output, including stderr, counts as failure and is
                                    // turned into an exception so the catch below can mark the
                                    // task failed.
                                    await Task.Factory.StartNew(() =>
                                    {
                                        try
                                        {
                                            Console.WriteLine($"copy path: {zipPath}/{zipFile} {drivePath}");
                                            result = ShellHelper.Bash("sudo cp " + ShellQuote(zipPath + "/" + zipFile) + " " + ShellQuote(drivePath) + " 2>&1");
                                            if (!string.IsNullOrEmpty(result))
                                            {
                                                throw new FileLoadException($"Unable to copy {zipPath}/{zipFile} to {drivePath}");
                                            }
                                            else
                                            {
                                                processingVM.SetDialog($"File copied successfully", progress, false, false);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Error(ex, "An exception was thrown while attempting to copy " + zipFile + " to a " + drivePath);
                                            Console.WriteLine("Zip copy to USB drive failed - " + ex.Message);
                                            processingVM.SetDialog($"File copy failed!", progress, false, false);
                                            // Setting both flags sends the run to the "USB Export
                                            // Failed!" dialog after cleanup, rather than the
                                            // cancel message.
                                            CancelCurrentTask = true;
                                            TaskFailed = true;
                                        }
                                    });
                                }
                                else
                                {
                                    processingVM.SetDialog($"File creation failed", progress, false, false);
                                    CancelCurrentTask = true;
                                    TaskFailed = true;
                                }
                                // From here, cleanup runs whether or not the copy worked: sync,
                                // unmount, then removal of the mount point and temp folders.
                                await Task.Delay(taskDelay);

                                processingVM.SetDialog("Waiting for writes to complete . . .", 100, false, false);
                                await Task.Delay(taskDelay);
                                // sync flushes pending writes to the drive before it is unmounted,
                                // so the zip is complete when the drive is removed.
                                tmp = ShellHelper.Bash("sudo sync");
                                processingVM.SetDialog("Synchronizing USB Drive . . .", 100, false, false);
                                await Task.Delay(taskDelay);
                                // tmp now holds the umount output. Non-empty output means the
                                // drive may still be mounted, and that case leads to the reboot
                                // advice instead of the success message.
                                tmp = ShellHelper.Bash("sudo umount " + ShellQuote(drive) + " 2>&1");
                                processingVM.SetDialog("Cleaning up . . .", 100, false, false);
                                await Task.Delay(taskDelay);
                                await Task.Factory.StartNew(() => {
                                    // rmdir removes only the empty mount point: a drive that is
                                    // still mounted keeps its files.
                                    ShellHelper.Bash("rmdir " + ShellQuote(drivePath));
                                    ShellHelper.Bash("rm -r " + ShellQuote(tempPath));
                                    ShellHelper.Bash("rm -r " + ShellQuote(tempMedia));
                                    ShellHelper.Bash("rm -r " + ShellQuote(zipPath));
                                });

                                // Final dialog. A failed step shows an error, a user cancel shows
                                // a warning, and otherwise the umount result picks between the
                                // reboot advice and the success message.
                                if (CancelCurrentTask)
                                {
                                    generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                                    this.ShowDialog(generalVM, 10000);
                                    if (TaskFailed)
                                        generalVM.SetDialog("USB Export Failed!", MessageIcon.Error);
                                    else
                                        generalVM.SetDialog("Operation Canceled!", MessageIcon.Warning);
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(tmp))
                                    {
                                        generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                                        this.ShowDialog(generalVM, 10000);
                                        generalVM.SetDialog("For best results, please reboot the device and remove your USB flash drive", MessageIcon.Info);
                                    }
                                    else
                                    {
                                        generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                                        this.ShowDialog(generalVM, 10000);
                                        generalVM.SetDialog($"completed successfully!{newLine}you can now remove your USB flash drive", MessageIcon.Info);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached when blkid found no device labelled VENTURE. Nothing is mounted
                        // or created in this case.
                        generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        this.ShowDialog(generalVM, 10000);
                        generalVM.SetDialog("USB flash labeled VENTURE not found!", MessageIcon.Exclamation);
                    }
                }
            }
        } 
        catch (Exception ex)
        {
            logger.Error(ex, "Unable to export POG to file!");
        }
    }

    /// <summary>
    /// Writes text to path + name, so callers pass paths ending in "/". A failure is only logged
    /// and the export carries on without that file.
    /// </summary>
    private void SaveDTOToJSON(string path, string data, string name)
    {
        try
        {
            File.WriteAllText(path + name, data);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "export of " + name + ".json failed!");
        }
    }

    /// <summary>
    /// Saves one media blob. "video" writes the raw bytes as name.mp4. An empty type decodes the
    /// bytes as a bitmap and saves name.png, and any other type saves name_type.png. Every failure
    /// raises CancelCurrentTask, which stops the remaining export passes.
    /// </summary>
    private void SaveBytesToFile(byte[] data, string path, string name, string type)
    {
        if (type == "video")
        {
            try
            {
                using (FileStream fs = new FileStream(path + name + ".mp4", FileMode.Create))
                {
                    fs.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to export video file ID: " + name + " - " + ex.Message);
                logger.Error(ex, "Unable to export video file ID: " + name);
                CancelCurrentTask = true;
            }
        }
        else
        {
            if (String.IsNullOrEmpty(type))
            {
                try
                {

                    // The bytes are decoded into an Avalonia Bitmap and saved again, so the file
                    // on the drive is always PNG whatever format was stored. Bytes that cannot be
                    // decoded throw and cancel the export.
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        using (Bitmap img = new Bitmap(ms))
                        {
                            img.Save(path + name + ".png");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unable to export image file ID: " + name + " - " + ex.Message);
                    logger.Error(ex, "Unable to export image file ID: " + name);
                    CancelCurrentTask = true;
                }
            }
            else
            {
                try
                {

                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        using (Bitmap img = new Bitmap(ms))
                        {
                            img.Save($"{path}{name}_{type}.png");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unable to export image file ID: " + name + " - " + ex.Message);
                    logger.Error(ex, "Unable to export image file ID: " + name);
                    CancelCurrentTask = true;
                }
            }
        }
    }


    /// <summary>
    /// Loads the planogram and returns whether the load succeeded. In UCB mode it first syncs
    /// selections and prices from the board into the database. With loadUI false, the database and
    /// caches are updated but the rows are not rebuilt. A failed load shows a retry dialog, and an
    /// exception shows an error dialog. In both cases the board monitor is enabled again.
    /// </summary>
    public async Task<bool> LoadAllSelections(bool ucbPricingMode, bool loadUI = true)
    {
        if(FirstBoot)
        {
            await Task.Delay(2000);
            FirstBoot = false;
        }
        else
        {
            await Task.Delay(500);
        }

        // The result starts as success. Later checks only ever clear it.
        LoadSuccess = true;
        selectionPrice = new decimal(0.00);

        try
        {
            if (ucbPricingMode)
            {
                productCode = String.Empty;
                productName = String.Empty;
                response = String.Empty;
                allPrices = null;
                // The monitor is paused while this method queries the board directly. It is
                // enabled again near the end of the try, or in the catch.
                ucbMonitorService.DisableMonitor();

                // The monitor stays disabled for the whole board exchange. An empty reply means
                // the board returned no selections, and the load is treated as failed.
                response = ucbMonitorService.GetSelections();
                // The price cache is emptied before the loop, so each load rebuilds it from this
                // reply alone.
                UcbPriceResults?.Clear();

                if (bririlixConfiguration.VerboseLoggingEnable && !String.IsNullOrEmpty(response))
                {
                    ucbLogger.Info("selections loaded for LoadAllSelections: " + response);
                }

                if (!String.IsNullOrEmpty(response))
                {
                    message = "Loading UCB Selections" + Environment.NewLine + "and Prices, Please Wait . . .";
                    processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
                    this.ShowDialog(processingVM, 60000);
                    processingVM.SetDialog(message, 0.0F, false, false);

                    // FirmwareRelease is trimmed and upper-cased before its digits are read.
                    revision = ucbMonitorService.GetUCBRevision(true).FirmwareRelease.Trim().ToUpper();

                    AllPricesAvailable = false;
                    result = 0;
                    revStr = string.Empty;
                    // Only the digits are kept and joined. For example, "V1.2.3" gives "123",
                    // which parses as 123 and sets AllPricesAvailable because it is above 82. The
                    // two branches set the same flag.
                    for (int i = 0; i < revision.Length; i++)
                    {
                        if (Char.IsDigit(revision[i]))
                        {
                            revStr += revision[i];
                        }
                    }

                    // A revision with no digits fails to parse. AllPricesAvailable then stays
                    // false and single price requests are used.
                    if (int.TryParse(revStr, out result))
                    {
                        if (result > 830)
                        {
                            AllPricesAvailable = true;
                        }
                        else if (result > 82)
                        {
                            AllPricesAvailable = true;
                        }
                    }

                    // Bulk prices are fetched off the UI thread. An empty or null map falls
                    // through to the per-selection requests below.
                    if (revision != null && AllPricesAvailable)
                    {
                        await Task.Factory.StartNew(() =>
                        {
                            allPrices = ucbMonitorService.GetAllPrices();
                        });

                        await Task.Delay(1000);
                        if (allPrices == null || !allPrices.Any())
                        {
                            message = $"BULK PRICING NOT AVAILABLE{Environment.NewLine}REQUESTING SINGLE PRICES . . .";
                            processingVM.Message = message;
                            await Task.Delay(3000);
                        }
                    }

                    // The reply is split on semicolons with empty entries dropped. For example,
                    // "10;11;12;" gives three selections.
                    returnedSelections = response.Split(';', StringSplitOptions.RemoveEmptyEntries);

                    count = 0;
                    message = $"SELECTIONS RETURNED BY UCB{Environment.NewLine} - {returnedSelections.Length} -";
                    processingVM.Message = message;
                    await Task.Delay(3000);

                    using (EFDBContext db = new EFDBContext())
                    {
                        foreach (string s in returnedSelections)
                        {
                            // Entries that are not numbers are skipped entirely. They do not
                            // advance count, so the progress bar then stays below 100%.
                            if (int.TryParse(s, out sel))
                            {
                                productCode = "SELECTION_" + s;
                                productName = "SELECTION " + s;
                                ucbPriceResult = null;

                                if (bririlixConfiguration.VerboseLoggingEnable)
                                {
                                    ucbLogger.Info($"Price Request sent for selection {sel}");
                                }

                                // In bulk mode, a selection missing from the map gets the decimal
                                // default of 0 as its price, and it is still added to the cache.
                                if (allPrices != null && allPrices.Any())
                                {
                                    selectionPrice = allPrices.GetValueOrDefault(s);
                                    ucbPriceResult = new PriceResult() { Amount = allPrices.GetValueOrDefault(s) };
                                    UcbPriceResults.Add(s, ucbPriceResult);
                                }
                                else
                                {
                                    message = $"Loading UCB Selections{Environment.NewLine}Requesting Prices, Please Wait . . .";
                                    processingVM.Message = message;
                                    // GetPrice is given at most 5 s, checked every 250 ms. If it
                                    // has not finished by then, ucbPriceResult stays null and the
                                    // product falls back to 9.00. In this branch GetPrice itself
                                    // adds the price to UcbPriceResults.
                                    Task<PriceResult> getPriceTask = GetPrice(s);

                                    endTime = DateTime.Now + new TimeSpan(0, 0, 5);
                                    while (DateTime.Now <= endTime)
                                    {
                                        if (getPriceTask.IsCompleted)
                                        {
                                            ucbPriceResult = getPriceTask.Result;
                                        }

                                        if (ucbPriceResult != null)
                                        {
                                            break;
                                        }

                                        await Task.Delay(250);
                                    }
                                }

                                // pogSlot and product are fields, so they are cleared before each
                                // lookup. This keeps a previous selection's row from leaking into
                                // this one.
                                pogSlot = null;

                                // An existing slot is reactivated and keeps its product code. A
                                // new slot is created with a SELECTION_n code and a par of 0.
                                pogSlot = db.PlanogramSlots.Where(x => x.SlotNum == sel).FirstOrDefault();
                                if (pogSlot != null)
                                {
                                    if (bririlixConfiguration.VerboseLoggingEnable)
                                    {
                                        ucbLogger.Info($"slot {sel} found in local DB");
                                    }
                                    pogSlot.Active = true;
                                    pogSlot.LastUpdated = DateTime.UtcNow;
                                    productCode = pogSlot.ProductCode;
                                }
                                else
                                {
                                    if (bririlixConfiguration.VerboseLoggingEnable)
                                    {
                                        ucbLogger.Info($"slot {sel} not found in local DB");
                                    }

                                    pogSlot = new PlanogramSlot
                                    {
                                        ProductCode = productCode,
                                        SlotNum = sel,
                                        Active = true,
                                        Par = 0,
                                        LastUpdated = DateTime.UtcNow
                                    };
                                    db.PlanogramSlots.Add(pogSlot);
                                }

                                product = null;
                                // Only an existing product is updated. Its name is always set to
                                // "SELECTION n", even when the slot points at another product
                                // code. No product is created when the code is missing.
                                product = db.Products.Where(x => x.Code == productCode).FirstOrDefault();
                                if (product != null)
                                {
                                    product.Name = productName;
                                    product.Code = productCode;
                                    // For example, a null result for selection 14 sets the price
                                    // to 9.00, while a result of 1.25 sets 1.25. The assignment
                                    // after this block applies the same rule again.
                                    if (ucbPriceResult == null)
                                    {
                                        if (bririlixConfiguration.VerboseLoggingEnable)
                                        {
                                            ucbLogger.Warn($"Price Request for {sel} was null, defaulting to $9.00");
                                            Console.WriteLine($"Price Request for {sel} was null, defaulting to $9.00");
                                        }

                                        product.Price = new decimal(9.00);
                                    }
                                    else
                                    {
                                        if (bririlixConfiguration.VerboseLoggingEnable)
                                        {
                                            ucbLogger.Info($"Price Request for {sel} returned as {ucbPriceResult.Amount}");
                                            Console.WriteLine($"Price Request for {sel} returned as {ucbPriceResult.Amount}");
                                        }

                                        product.Price = ucbPriceResult.Amount;
                                    }
                                    product.Price = ucbPriceResult == null ? 9.00M : ucbPriceResult.Amount;
                                }

                                count++;
                                processingVM.ProgressValue = ((double)count / (double)returnedSelections.Length) * 100.0F;
                                await Task.Delay(10);
                            }
                        }

                        // All slot and product changes for every selection are written in a single
                        // SaveChanges after the loop.
                        db.SaveChanges();
                    }
                }
                else
                {
                    LoadSuccess = false;
                }
            }

            // In UCB mode, fewer than two returned selections count as a failed load. One
            // selection is not enough.
            if (ucbPricingMode && (returnedSelections == null || returnedSelections.Length < 2))
            {
                LoadSuccess = false;
            }

            // On success the processing dialog is closed. With loadUI true, the pending
            // selections, planogram and row list are rebuilt and the first row is drawn.
            if (LoadSuccess)
            {
                this.CloseDialog();

                if (loadUI)
                {
                    PendingSelections = PlanogramExtension.GetPendingSelections(languageService);
                    currentPlanogram = PlanogramExtension.GetCurrentPlanogram();
                    rows = PlanogramExtension.GetRows(currentPlanogram, bririlixConfiguration.MachineMode);
                    GetSelections();
                }
            }
            else
            {
                if (bririlixConfiguration.VerboseLoggingEnable)
                {
                    ucbLogger.Warn("UCB Selections Update Failed");
                }

                // RETRY closes this dialog and runs the load again. CANCEL only changes the status
                // text, and the rows are not rebuilt.
                List<DialogButton> buttons = new List<DialogButton> {
                    new DialogButton(DialogButtonType.RETRY, () => {
                        RetryLoadSelections();
                    }),
                    new DialogButton(DialogButtonType.CANCEL, () => {
                        LoadStatusText = "SELECTIONS NOT LOADED";
                    })
                };
                this.ShowDialog($"UCB Selections Update Interrupted!{Environment.NewLine}Press RETRY to try again{Environment.NewLine}or press CANCEL to close this dialog".ToUpper(), 30000, MessageIcon.Warning, buttons);
            }

            // The completion flag follows the load result. A failed load leaves GetPrice asking
            // the board directly.
            UcbLoadCompleted = LoadSuccess;
            // With auto-accept on, pending changes are applied straight after every load, even a
            // failed one and even when loadUI is false.
            if (bririlixConfiguration.AutoAcceptPlanogramChanges)
            {
                PendingSelections = PlanogramExtension.GetPendingSelections(languageService);
                currentPlanogram = PlanogramExtension.GetCurrentPlanogram();
                PendingSelections.ForEach(x => x.Accept());
                PlanogramExtension.SavePlanogramChanges(PendingSelections);
            }
            // The monitor is re-enabled at the end of both the success and failure paths. The
            // catch block does the same.
            ucbMonitorService.EnableMonitor();
        }
        catch (Exception ex)
        {
            ucbLogger.Error(ex, "There was an error loading all selections");
            LoadSuccess = false;
            ucbMonitorService.EnableMonitor();
            // Dialogs are closed and opened through the UI dispatcher because an exception can
            // surface here from a continuation that is not on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                this.CloseDialog();
            });

            await Task.Delay(1000);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                this.ShowDialog("UCB Selections Update Failed!".ToUpper(), 3000, MessageIcon.Error);
            });
        }

        return LoadSuccess;
    }

    /// <summary>
    /// After this, GetSavedPrice returns 0 and GetPrice asks the board until the next successful
    /// load.
    /// </summary>
    public void ResetUCBLoadCompleted()
    {
        UcbLoadCompleted = false;
    }

    /// <summary>
    /// Used by the RETRY button. It closes the failure dialog and reloads in the pricing mode
    /// currently set in the configuration, with loadUI left at its default of true.
    /// </summary>
    private async void RetryLoadSelections()
    {
        this.CloseDialog();
        await Task.Delay(250);
        await LoadAllSelections(bririlixConfiguration.UCBPricingEnable);
    }

    /// <summary>
    /// Returns the cached UCB price for a slot key such as "12". It returns 0 when no load has
    /// completed, the cache is missing, or the slot is not in it.
    /// </summary>
    public decimal GetSavedPrice(string slot)
    {
        decimal? result = new decimal(0.00);
        try
        {
            if (UcbLoadCompleted && UcbPriceResults != null && UcbPriceResults.ContainsKey(slot))
            {
                result = UcbPriceResults.GetValueOrDefault(slot)?.Amount;
            }
        }
        catch(Exception ex)
        {
            ucbLogger.Error(ex, "The given slot of " + slot + " was not found in the currenct cache of UCB selections!");
        }
        return result ?? new decimal(0.00);
    }

    /// <summary>
    /// Returns a price for a selection. After a completed load it is a cache lookup, which is null
    /// when the key is missing. Otherwise it asks the board on a worker task and stores the answer
    /// in the cache. A null answer is logged as an error, and null is returned.
    /// </summary>
    public async Task<PriceResult> GetPrice(string item)
    {
        PriceResult? result = null;
        try
        {
            if (UcbLoadCompleted)
            {
                result = UcbPriceResults.GetValueOrDefault(item);
            }
            else
            {
                result = await Task<PriceResult>.Factory.StartNew(() =>
                {
                    return ucbMonitorService.GetPrice(item);
                });

                if (result != null)
                {
                    string msg = $"stored price from UCB of {result.Amount.ToString("c")} for selection {item}";
                    Console.WriteLine(msg);
                    ucbLogger.Info(msg);
                    // Add throws when the key already exists. The catch then logs it, but the
                    // board's answer is still returned.
                    UcbPriceResults.Add(item, result);
                }
                else
                {
                    throw new Exception("the result of the price lookup for selection " + item + " came back null");
                }
            }
        }
        catch (Exception ex)
        {
            ucbLogger.Error(ex, "There was an exception thrown while getting a price from the UCB");
        }


        return result;
    }

    /// <summary>
    /// Rebuilds everything the view binds to for the current row. It resets spans and flags,
    /// selects the row's selections, then sets pagination, fill, conflict, apply, export and GoBack
    /// layout from what is found.
    /// </summary>
    private void GetSelections()
    {
        FillRowSpan = 1;
        ApplyPOGSpan = 1;
        PricesChanged = 0;
        FillRowVisibility = false;
        ApplyPogVisibility = false;
        ConflictsVisibility = false;
        FillParVisibility = false;
        ExportVisible = false;


        // Without a loaded planogram, Selections keeps its previous contents and only the flags
        // below are recalculated.
        if (currentPlanogram != null && currentPlanogram.Any())
        {
            // Keeps the slot numbers whose row, as computed for the configured machine mode,
            // equals the row identifier at the current index.
            slots = currentPlanogram
                .Where(x => x.SlotNum.GetRow(bririlixConfiguration.MachineMode) == rows[currentRow])
                .Select(x => x.SlotNum)
                .ToList();

            // A selection belongs to the row if either its current or its pending slot is in the
            // row, so slots that are being moved show in both rows.
            Selections = PendingSelections
                .Where(x => (x.CurrentSelection != null && slots.Contains(x.CurrentSelection.SlotNum)) ||
                            (x.PendingSelection != null && slots.Contains(x.PendingSelection.SlotNum)))
                .ToList();
        }

        if (Selections != null && Selections.Any())
        {
            LeftVisibility = currentRow > 0;
            // Right is hidden on the last index, and the pagination text is 1-based. For example,
            // index 0 of 3 rows shows "ROW 1 OF 3".
            RightVisibility = currentRow < rows.Count - 1;
            currentRowNumber = currentRow + 1;
            totalRows = rows.Count();
            PaginationText = $"ROW {currentRowNumber} OF {totalRows}";

            foreach (var selection in Selections)
            {
                if (selection.Fillable())
                {
                    FillRowVisibility = true;
                    FillRowSpan = 3;
                }

                selection.SetSelectionOnly(UcbPricingEnabled);
            }
        }
        else
        {
            LeftVisibility = false;
            RightVisibility = false;
            PaginationText = String.Empty;
        }

        // Any item still to fill shows the fill-to-par block. The conflicts button is also shown
        // then, but only when UCB pricing is off in the configuration.
        if (Selections.Any(x => x.ToFillValue > 0))
        {
            if (!bririlixConfiguration.UCBPricingEnable)
            {
                ConflictsVisibility = true;
            }
            FillRowSpan = 2;
            FillParVisibility = true;
        }

        if (Selections.Any(x => x.PriceChanged == true))
        {
            PricesChanged = 1;
        }

        // Apply is shown when any selection in the whole machine has a pending change, not just
        // those in this row.
        if (PendingSelections != null)
        {
            if (PendingSelections.Any(x => x.PendingSelection != null))
            {
                ApplyPogVisibility = true;
                ApplyPOGSpan = 2;
                FillRowSpan = 1;
                // A selection counts as a conflict when its current and pending product codes
                // differ. An item with only a current or only a pending selection therefore also
                // counts, because null differs from a code.
                if (PendingSelections.Any(x => x.CurrentSelection?.ProductCode != x.PendingSelection?.ProductCode))
                {
                    ConflictsVisibility = true;
                    ApplyPOGSpan = 1;
                }
            }
        }

        // Export is offered only when nothing is pending, to fill or repriced, and the row is not
        // empty.
        if (!ConflictsVisibility && !ApplyPogVisibility && !FillParVisibility && PricesChanged == 0 && Selections.Any())
        {
            ExportVisible = true;
        }

        // Later lines take priority. For example, conflicts plus apply give 3 and then 2, and a
        // price change always ends at 1. If nothing applies, the span keeps its value from the
        // previous refresh.
        GoBackSpan = ConflictsVisibility ? 3 : GoBackSpan;
        GoBackSpan = ApplyPogVisibility ? 2 : GoBackSpan;
        GoBackSpan = ExportVisible ? 2 : GoBackSpan;
        GoBackSpan = FillParVisibility ? 1 : GoBackSpan;
        GoBackSpan = PricesChanged > 0 ? 1 : GoBackSpan;
        LoadingDisplay = false;

        // An empty row shows an information dialog on every refresh.
        if (!Selections.Any())
        {
            this.ShowDialog("There currently are no active planogram selections");
        }
    }

    /// <summary>
    /// Applies a price to selections in memory only. The board is updated later by SavePrices.
    /// SELECTION matches one slot, TRAY the current row's slots, and MACHINE every pending
    /// selection. Each level ends with a redraw.
    /// </summary>
    public void SetPrice(decimal amount, int selection, SetPriceLevel level = SetPriceLevel.SELECTION)
    {
        switch (level)
        {
            case SetPriceLevel.SELECTION:
                PendingSelections.Where(x => x.CurrentSelection != null && x.CurrentSelection.SlotNum == selection).ToList().ForEach(x => x.SetPrice(amount));
                GetSelections();
                break;
            case SetPriceLevel.TRAY:
                // The tray is always the row currently shown, recomputed here the same way as in
                // GetSelections.
                slots = currentPlanogram.Where(x => x.SlotNum.GetRow(bririlixConfiguration.MachineMode) == rows[currentRow])
                    .Select(x => x.SlotNum).ToList();
                PendingSelections.Where(x => x.CurrentSelection != null && slots.Contains(x.CurrentSelection.SlotNum)).ToList().ForEach(x => x.SetPrice(amount));

                GetSelections();
                break;
            case SetPriceLevel.MACHINE:
                // The machine level also includes selections that have no current selection.
                PendingSelections.ForEach(x => x.SetPrice(amount));
                GetSelections();
                break;
        }
    }

    /// <summary>
    /// Sends every changed price to the board, then reloads the screen so prices are read back from
    /// the board.
    /// </summary>
    public async void SavePrices()
    {
        // The cache is cleared and unmatched slots are deleted before writing, so the reload
        // builds a fresh cache. If no selections are pending, the method does nothing more.
        ResetUCBPricing(true, true);

        if (PendingSelections != null && PendingSelections.Any())
        {
            count = 0;
            adjustment = 0.00M;
            processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            this.ShowDialog(processingVM, 60000);
            processingVM.SetDialog("Updating UCB Selection Prices" + Environment.NewLine + Environment.NewLine + "Please Wait . . .", 0.0F, false, false);
            // Only selections marked PriceChanged are sent. The progress bar counts these, not all
            // selections.
            updates = PendingSelections.Where(x => x.PriceChanged == true).ToList();
            foreach(var item in updates)
            {
                await Task.Factory.StartNew(() =>
                {
                    // The board takes whole cents. The price is multiplied by 100 and cast to int,
                    // which truncates: 1.25 becomes 125, and 1.255 also becomes 125.
                    adjustment = (item.CurrentProduct.Price * 100);
                    ucbMonitorService.SetPrice(item.CurrentSelection.SlotNum.ToString(), (int)adjustment);
                });

                // Progress uses the count before the increment, so the last item shows (n-1)/n.
                // The bar is set to 100 explicitly after the loop.
                processingVM.ProgressValue = ((double)count++ / (double)updates.Count()) * 100.0F;
                await Task.Delay(25);
            }

            processingVM.ProgressValue = 100.0F;
            await Task.Delay(1000);
            this.CloseDialog();

            // Empties the view and then calls LoadContent, which resets the labels and loads again
            // from the board.
            Selections = new List<SelectionModel>();
            OnPropertyChanged("Selections");
            await Task.Delay(250);
            if (bririlixConfiguration.VerboseLoggingEnable)
            {
                logger.Info("Prices saved from manage planogram view");
            }
            LoadContent();
        }
    }
}
