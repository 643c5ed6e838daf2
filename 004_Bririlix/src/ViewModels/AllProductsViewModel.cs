/*
 * Builds a paged product grid from the active planogram slots in the database and lets the user
 * buy from it, either through the shopping cart or by vending straight through the UCB monitor
 * service. LoadContent sets the texts and visibility, then starts LoadProductContent, which builds
 * one tile per active slot and hands them to ApplyGridProducts to show nine at a time.
 * SelectProduct either adds to the cart or, without the cart, vends now if credit covers the price
 * or opens a payment dialog. The credit handler then calls DoVend once enough credit arrives. The
 * fields currentSelection, selectedProduct, vendedPrice, PaymentDialogVisible and viewLoaded carry
 * that state between selection, credit events and the vend.
 */
using System;
using System.Timers;
using DeviceService.Devices;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using Bririlix.Database;
using Microsoft.EntityFrameworkCore;
using Bririlix.Services;
using Bririlix.Models;
using Bririlix.Extensions;
using System.Diagnostics.CodeAnalysis;
using UCBMonitorService;
using Bririlix.Configuration;

namespace Bririlix.ViewModels
{
    public partial class AllProductsViewModel : ObservableObject, iViewModel
    {
        /// <summary>
        /// Static, so all instances share it; every error, warning and vend result in this class is
        /// written through it.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");
        [ObservableProperty]
        string? productsText;
        [ObservableProperty]
        string? loadingText;
        [ObservableProperty]
        string? backToCartText;
        [ObservableProperty]
        string? selectionText;
        [ObservableProperty]
        bool leftVisible;
        [ObservableProperty]
        bool rightVisible;
        [ObservableProperty]
        bool loadingVisible;
        [ObservableProperty]
        bool standardViewVisible;
        [ObservableProperty]
        bool aDAViewVisible;
        /// <summary>
        /// Bound list holding only the tiles of the current page; gridItems holds the full set.
        /// </summary>
        [ObservableProperty]
        List<GridProductViewModel> _gridProducts;
        [ObservableProperty]
        bool shoppingCartVisible;
        [ObservableProperty]
        string creditText;
        [ObservableProperty]
        bool creditTextVisible;
        [ObservableProperty]
        bool aDAButtonVisible;
        [ObservableProperty]
        bool aDASpacerVisible;
        iShoppingCartService shoppingCartService;
        iLanguageService languageService;
        iUCBMonitorService UCBMonitorService;
        BririlixConfiguration ventureConfig;
        /// <summary>
        /// Amount saved as the sale's GrandTotal; it is set by the caller before DoVend runs, and
        /// it includes the tiered fee when cashless credit is present.
        /// </summary>
        decimal vendedPrice;
        /// <summary>
        /// Fee-inclusive price shown in the payment dialog, e.g. price 1.50 with TieredPricingFee
        /// 25 gives 1.50 + 25/100 = 1.75.
        /// </summary>
        decimal creditPrice;
        /// <summary>
        /// Last credit value received from CreditChanged, passed to the payment dialog as the funds
        /// already inserted.
        /// </summary>
        decimal funds;
        int currentPage;                    // Tracks what page the user is on while scrolling through the products.
        int currentPageNumber;              // Used for the x of x label for page.
        int totalPages;                     // Used for the x of x label for page.
        int skip;                           // Tracks what product we are on in the skip/take process.
        int take;                           // Tracks how many products we need to collect.
        int count;                          // Tracks the number of products collected.
        /// <summary>
        /// Slot number to vend, set in SelectProduct and read again by the credit handler when a
        /// pending payment completes.
        /// </summary>
        int currentSelection;
        /// <summary>
        /// Zero-based page requested through SetCurrentPage; LoadContent uses it when above zero
        /// and ApplyGridProducts resets it to 0.
        /// </summary>
        int pageOverride;
        /// <summary>
        /// Set at the end of LoadContent and cleared in UnloadContent; the credit handler ignores
        /// events while it is false.
        /// </summary>
        bool viewLoaded;
        /// <summary>
        /// True while a payment dialog opened by SelectProduct awaits credit; DoVend clears it
        /// first so later credit events cannot start a second vend.
        /// </summary>
        private bool PaymentDialogVisible;
        private Product? selectedProduct;
        /// <summary>
        /// Written inside the task started by DoVend and read after that task is awaited.
        /// </summary>
        private SellResult? resultOfSale;
        /// <summary>
        /// Reassigned for each tile in LoadProductContent, so each GridProductViewModel gets its
        /// own list.
        /// </summary>
        private List<PlanogramSlot> slots;
        private List<ProductImage> productImages;
        private CartItemViewModel cartItemVM;
        private ShowProductViewModel showProductVM;
        private MainMenuViewModel mainMenuVM;
        private EventMessageViewModel emvm;
        private ChangeLanguageViewModel changeLanguageVM;
        private PaymentDialogViewModel paymentVM;
        private ProcessingDialogViewModel procVM;
        private GeneralDialogViewModel gdvm;
        public ICommand SelectProductCommand { get; private set; }
        public ICommand GoLeftCommand { get; private set; }
        public ICommand GoRightCommand { get; private set; }
        public ICommand GoHomeCommand { get; private set; }
        public ICommand SwapViewCommand { get; private set; }
        public ICommand ChangeLanguageCommand { get; private set; }
        public ICommand GoToCartCommand { get; private set; } 
        List<GridProductViewModel> gridItems = new List<GridProductViewModel>();        // Full List of products for logic usage;

        /// <summary>
        /// The CreditChanged subscription is made once here and kept for the object's life;
        /// viewLoaded decides whether events are acted on. The ADA button starts visible until
        /// CheckCartAndADA applies the configuration.
        /// </summary>
        public AllProductsViewModel(iShoppingCartService cartSvc, iLanguageService lngSvc, iUCBMonitorService ucbSvc, BririlixConfiguration config)
        {
            shoppingCartService = cartSvc;
            languageService = lngSvc;
            UCBMonitorService = ucbSvc;
            ventureConfig = config;
            UCBMonitorService.CreditChanged += UCBMonitorService_CreditChanged;
            slots = new List<PlanogramSlot>();
            productImages = new List<ProductImage>();
            gridItems = new List<GridProductViewModel>();
            GridProducts = new List<GridProductViewModel>();
            SelectProductCommand = new RelayCommand<GridProductViewModel>(SelectProduct);
            GoLeftCommand = new RelayCommand(GoLeft);            
            GoRightCommand = new RelayCommand(GoRight);
            GoHomeCommand = new RelayCommand(GoHome);
            SwapViewCommand = new RelayCommand(SwapView);
            ChangeLanguageCommand = new RelayCommand(ChangeLanguage);
            GoToCartCommand = new RelayCommand(GoToCart);
            ADAButtonVisible = true;
            ADASpacerVisible = false;
        }
        /// <summary>
        /// The work is posted to the Avalonia UI thread, so funds, the dialog check and the credit
        /// text are all updated there, whatever thread raised the event.
        /// </summary>
        private void UCBMonitorService_CreditChanged(object? sender, decimal e)
        {
            try
            {
                if (viewLoaded)
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        funds = e;
                        // A vend can follow only when a payment is pending, a product is chosen,
                        // and the main window still shows this same payment dialog.
                        if (this.PaymentDialogVisible && paymentVM != null && selectedProduct != null && App.Current.IoC.GetService<MainWindowViewModel>().DialogView == paymentVM)
                        {
                            // This compares against the monitor's current credit rather than the
                            // event value. The dialog only shows the new amount while the price is
                            // still not covered. A payment dialog closed by its time-out or Cancel
                            // starts no vend.
                            if (selectedProduct.Price > UCBMonitorService.Credit)
                            {
                                paymentVM.UpdateCredit(e);
                            }
                            else
                            {
                                // With cashless credit the fee is added, e.g. price 2.00 and
                                // TieredPricingFee 10 give 2.10; with cash only, vendedPrice stays
                                // 2.00.
                                vendedPrice = UCBMonitorService.CashlessCredit > 0.00M ? selectedProduct.Price + ((decimal)ventureConfig.TieredPricingFee / 100) : selectedProduct.Price;
                                DoVend(this.currentSelection, selectedProduct);
                            }
                        }
                        // Runs for every event while the view is loaded, whether or not a payment
                        // dialog is open.
                        DisplayCredit(e);
                    }, DispatcherPriority.Normal);
                }
            }
            catch
            {

            }
        }
        private void DisplayCredit(decimal amount)
        {
            // The "c" format prints the amount in the current culture's currency form.
            CreditText = $"{languageService.GetValue(LanguageEntry.CREDIT)}: {amount.ToString("c")}";
        }
        /// <summary>
        /// SelectionText must be set before LoadProductContent, because placeholder tiles take
        /// their names from it. LoadProductContent returns at its first await, so viewLoaded and
        /// the credit text are set before the tiles arrive.
        /// </summary>
        public void LoadContent()
        {
            LoadingText = languageService.GetValue(LanguageEntry.LOADDEVICES);
            
            BackToCartText = languageService.GetValue(LanguageEntry.BACKTOCART);
            ProductsText = languageService.GetValue(LanguageEntry.PRODUCTS);
            SelectionText = languageService.GetValue(LanguageEntry.SELECTION);
            LeftVisible = RightVisible = false;
            // A page requested beforehand through SetCurrentPage wins; otherwise loading starts at
            // the first page.
            currentPage = pageOverride > 0 ? pageOverride : 0;
            LoadingVisible = true;
            CheckCartAndADA();
            LoadProductContent();
            viewLoaded = true;
            DisplayCredit(UCBMonitorService.Credit);
        }
        /// <summary>
        /// Everything before the await runs at once when LoadContent calls it; the trailing delay
        /// is not awaited by anyone.
        /// </summary>
        private async void CheckCartAndADA()
        {
            StandardViewVisible = true;
            ADAViewVisible = false;
            ShoppingCartVisible = false;
            CreditTextVisible = false;
            mainMenuVM = App.Current.IoC.GetService<MainMenuViewModel>();
            // The main menu's ADA state decides which of the two layouts is shown.
            if (mainMenuVM.GetADAStatus())
            {
                StandardViewVisible = false;
                ADAViewVisible = true;
            }
            // The cart button and the credit text are exclusive: the cart shows only when carts
            // are enabled and hold items, otherwise the credit text shows.
            if (shoppingCartService.ShoppingCart.Any() && ventureConfig.ShoppingCartEnable)
            {
                ShoppingCartVisible = true;
            }
            else
            {
                CreditTextVisible = true;
            }
            ADAButtonVisible = ventureConfig.ADAModeEnable;
            // The spacer takes the ADA button's place whenever configuration hides the button.
            ADASpacerVisible = !ADAButtonVisible;
            await Task.Delay(250);
        }
        public void UnloadContent()
        {
            slots.Clear();
            productImages.Clear();
            gridItems.Clear();
            GridProducts.Clear();
            viewLoaded = false;     //Prevents a race condition where the dispatch event from payment hits the dialog when it's supposed to be gone.
        }
        /// <summary>
        /// Takes a zero-based page index and has effect only if it is set before the next
        /// LoadContent.
        /// </summary>
        public void SetCurrentPage(int index)
        {
            pageOverride = index;
        }
        private async void LoadProductContent()
        {
            await Task.Delay(500);  //give time to set the credit.
            decimal cost = 0;
            string code = string.Empty, name = string.Empty;
            try
            {
                gridItems.Clear();    //Clear the dataset
                count = 0;    //Clear the count   
                using (EFDBContext db = new EFDBContext())
                {
                    // Sorting by slot number puts the tiles in slot order, one tile per active
                    // slot.
                    List<PlanogramSlot> activeSlots = db.PlanogramSlots.Where(x => x.Active).OrderBy(x => x.SlotNum).ToList();
                    List<Product> products = new List<Product>();   //this is the reconstructed product list
                    if (activeSlots != null && activeSlots.Any())
                    {
                        foreach (PlanogramSlot ps in activeSlots)
                        {
                            code = $"SELECTION_{ps.SlotNum}";
                            name = $"{SelectionText} {ps.SlotNum}";
                            cost = 0.00M;
                            if (ventureConfig.UCBPricingEnable)
                            {
                                // With UCB pricing the slot's saved price from the planogram
                                // manager is used; otherwise cost stays 0.00 and is used only for
                                // placeholder tiles.
                                cost = App.Current.IoC.GetService<ManagePlanogramViewModel>().GetSavedPrice(ps.SlotNum.ToString());
                            }
                            // This is a no-tracking query, so a product stocked in several slots
                            // comes back as one instance per slot, each with its own saved price.
                            Product? product = db.Products.AsNoTracking().Where(x => x.Code == ps.ProductCode).FirstOrDefault();
                            if (product is null)    //make a new product for this unoccupied slot
                            {
                                product = new Product { Name = name, Code = code, Price = cost, Selection = ps.SlotNum.ToString() };
                            }
                            else
                            {
                                // Without UCB pricing a stocked product keeps its price from the
                                // database.
                                product.Price = ventureConfig.UCBPricingEnable ? cost : product.Price;  //over-write slot price
                            }

                            products.Add(product);
                        }
                    }
                    if (products != null && products.Any())
                    {
                        // count is the number of tiles, which drives all paging arithmetic in
                        // ApplyGridProducts.
                        count = products.Count;
                        foreach (var p in products)
                        {
                            // Each tile receives every slot that holds this product code; a
                            // placeholder tile (Id 0) receives its own slot.
                            // SelectProduct turns that list into its selections.
                            slots = p.Id == 0 ? activeSlots.Where(ps => ps.SlotNum.ToString() == p.Selection).ToList() : db.PlanogramSlots.Where(ps => ps.ProductCode == p.Code).ToList();
                            gridItems.Add(new GridProductViewModel(p, slots));

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // After an error, whatever tiles were collected stay, and ApplyGridProducts still
                // runs so the loading indicator is cleared.
                logger.Error(ex, "An exception was thrown while attempting to load thumbnails");
            }
            ApplyGridProducts();
        }
        /// <summary>
        /// Slices gridItems into pages of nine. For example, with count 20, page index 1 gives skip
        /// 9 and take 9, i.e. tiles 9 to 17; page index 2 gives skip 18, and Take returns the
        /// remaining 2.
        /// </summary>
        private void ApplyGridProducts()
        {
            try
            {
                GridProducts.Clear();   //clear out the bound list
                if (gridItems.Any())
                {
                    if (currentPage + 1 >= count || currentPage < 0)
                    {
                        currentPage = 0;
                    }

                    // Left arrow only past the first page; right arrow only while later tiles
                    // exist, e.g. count 20 on page index 2 gives 27 < 20, false.
                    LeftVisible = currentPage > 0;
                    RightVisible = (currentPage + 1) * 9 < count;

                    // The page number shown to the user is one-based.
                    currentPageNumber = currentPage + 1;
                    // Ceiling division: 20 tiles give 2 full pages plus a remainder, so 3; 18
                    // tiles give exactly 2.
                    totalPages = count / 9;
                    if ((count % 9) != 0)
                    {
                        totalPages++;
                    }

                    if (count > 0)
                    {
                        if (currentPage * 9 < count)
                        {
                            skip = currentPage * 9;
                            // take is 9 whenever there are more than 9 tiles; Take stops at the
                            // end of the list, so the last page gets only the remainder.
                            take = count > 9 ? 9 : count;
                        }
                        else
                        {
                            skip = (count / 9) * 9;
                            take = count % 9;
                        }
                        GridProducts = gridItems.Select(x =>
                            {
                                return x;
                            }).Skip(skip).Take(take).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to load thumbnails");
            }
            // Cleared so later loads start at the first page unless SetCurrentPage is called
            // again.
            pageOverride = 0;
            LoadingVisible = false;
        }

        private async void SelectProduct(GridProductViewModel ?gridProduct)
        {
            // Maps each slot record's Id to its slot number; Dictionary.Add throws if two slots
            // share an Id.
            Dictionary<int, int> balancedSelections = new Dictionary<int, int>();
            if (gridProduct is not null)
            {
                foreach (var i in gridProduct.SlotNumbers)
                {
                    balancedSelections.Add(i.Id, i.SlotNum);
                }
                if (ventureConfig.ShoppingCartEnable)   //product must be added to shopping cart
                {
                    /*ADD TO CART*/
                    IEnumerable<ShoppingCartItemModel> record = shoppingCartService.ShoppingCart.Where(x => x.Product.Code == gridProduct.Product.Code);
                    if (record.FirstOrDefault() == null)
                    {
                        ShoppingCartItemModel cartModel = new ShoppingCartItemModel();
                        cartModel.Product = gridProduct.Product;
                        cartModel.Quantity = 1;
                        cartModel.ScannedBarcode = gridProduct.Product.Barcodes;
                        cartModel.SlotNumbers = balancedSelections;
                    }
                    // The check animation is shown and its hide is scheduled after
                    // SelectionVideoPlayTime milliseconds; HideVideo is not awaited, so the item
                    // is added and the view changes at once.
                    ShowVideo(AnimationType.CHECK);
                    HideVideo(ventureConfig.SelectionVideoPlayTime);
                    // Uses the first slot number in the dictionary, or 0 when the tile has no
                    // slots.
                    shoppingCartService.AddItem(gridProduct.Product, gridProduct.Product.Barcodes,
                        balancedSelections.FirstOrDefault().Value);
                    this.ChangeView(App.Current.IoC.GetService<ShoppingCartViewModel>());
                }
                else if (balancedSelections.Any())
                {
                    currentSelection = balancedSelections.FirstOrDefault().Value;
                    selectedProduct = gridProduct.Product;

                    // Credit is compared with the base price, without the tiered fee; the fee only
                    // goes into the recorded total.
                    if (UCBMonitorService.Credit >= gridProduct.Product.Price)
                    {
                        if (UCBMonitorService.CashlessCredit > 0.00M)
                        {
                            vendedPrice = gridProduct.Product.Price + ((decimal)ventureConfig.TieredPricingFee / 100);
                        }
                        else
                        {
                            vendedPrice = gridProduct.Product.Price;
                        }
                        DoVend(currentSelection, selectedProduct);
                    }
                    else
                    {
                        // Not enough credit yet: the credit handler will call DoVend once the
                        // monitor's credit reaches the price.
                        PaymentDialogVisible = true;
                        creditPrice = gridProduct.Product.Price + ((decimal)ventureConfig.TieredPricingFee / 100);
                        paymentVM = App.Current.IoC.GetService<PaymentDialogViewModel>();
                        // The dialog gets the base price, the fee-inclusive price, the funds from
                        // the last credit event and the current ADA layout.
                        paymentVM.SetDialog(true, true, gridProduct.Product.Price, creditPrice, funds, ADAViewVisible);
                        this.ShowDialog(paymentVM, 60000);
                    }
                }
            }
        }
        /// <summary>
        /// Shows a processing dialog, asks the UCB monitor to sell the slot, reports the outcome,
        /// saves a Sale only on success, then resets language and ADA and returns to the main menu.
        /// </summary>
        private async void DoVend(int selection, Product product)
        {
            PaymentDialogVisible = false;
            try
            {
                using (EFDBContext db = new EFDBContext())
                {
                    // Any cashless credit marks the sale as card payment; otherwise it is cash.
                    PaymentType paymentType = UCBMonitorService.CashlessCredit > 0.00M ? PaymentType.CREDIT_CARD : PaymentType.CASH;
                    Sale sale = new Sale(){
                        TransactionDate = DateTime.Now,
                        TransactionId = ((Int32)(DateTime.UtcNow.Subtract(
                            new DateTime(1970, 1, 1))).TotalSeconds).ToString(),
                        PaymentTypeId = paymentType,
                        SaleItems = new List<SaleItem>()
                    };

                    procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
                    procVM.SetDialog(languageService.GetValue(LanguageEntry.HANGTIGHT), false, true);
                    this.ShowDialog(procVM, 60000);
                    // The first message stays for two seconds before the vending message with the
                    // slot number replaces it.
                    await Task.Delay(2000);
                    procVM.SetDialog($"{languageService.GetValue(LanguageEntry.VENDING)}{Environment.NewLine}{selection}", false, true);
                    await Task.Delay(250);
                    #region InventoryOverhaul_2024
                    // The Sell call runs inside a task that is awaited here. With UCB pricing the
                    // machine applies its own price; otherwise the product's price is passed in.
                    await Task.Factory.StartNew(() =>{
                        if (ventureConfig.UCBPricingEnable){
                            resultOfSale = UCBMonitorService.Sell(selection);
                        }
                        else{
                            resultOfSale = UCBMonitorService.Sell(selection, product.Price);
                        }
                    });
                    #endregion
                    if (resultOfSale != null)
                    {
                        if (resultOfSale.Status == UCBMachineStatus.SELECTION_OK)
                        {
                            procVM.SetDialog(languageService.GetValue(LanguageEntry.ENJOY), false, true);
                            await Task.Delay(2000);
                            ShowVideo(AnimationType.BURST);
                            HideVideo(ventureConfig.PurchaseVideoPlayTime);
                            PlanogramSlot? ps = db.PlanogramSlots.Where(x => x.SlotNum == selection).FirstOrDefault();
                            // The inventory check and out-of-stock alert run only for slots with a
                            // par level above zero.
                            if (ps != null && ps.Par > 0)
                            {
                                PARInventoryStatus status = ps.CheckInventory(true);
                                if (status.OutOfStock)
                                {
                                    this.SendActivityAlert("OutOfStock",
                                        $"Product {status?.POGSlotProduct?.Name} in slot {selection} is Out Of Stock");
                                }
                            }
                            logger.Info($"Vend Result OK, selection {selection} sold for {product.Price.ToString("c")}");
                        }
                        else
                        {
                            // On a failed status the user sees the slot number, and an alert
                            // carrying the status is sent.
                            procVM.SetDialog($"{languageService.GetValue(LanguageEntry.UNABLETOVEND)}{selection}", false, true);
                            await Task.Delay(2000);
                            this.SendActivityAlert("TransactionFailure", $"{resultOfSale.Status}");
                            logger.Warn($"Unable to vend {selection}, UCB returned {resultOfSale.Status}");
                        }

                        // The sale is recorded only for a successful vend.
                        SaleItem newitem = new SaleItem();
                        newitem.Price = product.Price;
                        newitem.ProductCode = product.Code;
                        newitem.ProductName = product.Name;
                        newitem.ScannedBarcode = string.Join(',', new string[] { product.Selection });
                        newitem.Quantity = 1;
                        sale.SaleItems.Add(newitem);
                        
                        // Item price is the base price while GrandTotal is vendedPrice, e.g. item
                        // 1.50 and total 1.75 with a 25 fee on cashless credit.
                        sale.GrandTotal = vendedPrice;
                        if (resultOfSale.Status == UCBMachineStatus.SELECTION_OK)
                        {
                            db.Sales.Add(sale);
                            db.SaveChanges();
                        }
                        // For any non-null result, success or failure, the dialog is closed and
                        // the screen returns to the main menu.
                        this.CloseDialog();
                        mainMenuVM = App.Current.IoC.GetService<MainMenuViewModel>();
                        // Language and ADA mode are reset after every vend attempt, before
                        // returning to the main menu.
                        mainMenuVM.ResetLanguageAndADA();
                        GoHome();
                    }
                    else
                    {
                        // A null result only shows an error for 3000; no reset is done and the
                        // view stays where it is.
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        gdvm.SetDialog("Vend Result Returned NULL", MessageIcon.Error);
                        this.ShowDialog(gdvm, 3000);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Vend Operation Failed");
                gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                gdvm.SetDialog("Operation Failed", MessageIcon.Error);
                this.ShowDialog(gdvm, 3000);
            }
        }
        private void ShowVideo(AnimationType type)
        {
            emvm = App.Current.IoC.GetService<EventMessageViewModel>();
            // The animation is chosen for the current language.
            emvm.SelectVideo(type, languageService.GetCurrentLanguageType());
        }
        /// <summary>
        /// Waits timeout milliseconds, then stops playback and hides the shared video window when
        /// it exists. Callers do not await it.
        /// </summary>
        private async void HideVideo(int timeout)
        {
            await Task.Delay(timeout);
            emvm = App.Current.IoC.GetService<EventMessageViewModel>();
            emvm.SetVideoPlayback(false);
            if (Program.VideoViewer != null)
            {
                Program.VideoViewer.Stop();
                Program.VideoViewer.Topmost = false;
                Program.VideoViewer.ZIndex = 0;
                Program.VideoViewer.Hide();
            }
        }
        private void GoLeft()
        {
            // The page index never goes below zero.
            if (currentPage > 0)
            {
                currentPage--;
            }
            ApplyGridProducts();
        }
        private void GoRight()
        {
            // No upper bound is checked here; the right arrow is hidden on the last page through
            // RightVisible.
            currentPage++;                
            ApplyGridProducts();
        }
        private void GoHome()
        {
            this.ChangeView(App.Current.IoC.GetService<MainMenuViewModel>());
        }
        private void GoToCart()
        {
            this.ChangeView(App.Current.IoC.GetService<ShoppingCartViewModel>());
        }
        /// <summary>
        /// Toggles ADA mode on the main menu and copies its state, so both views show the same
        /// layout.
        /// </summary>
        private void SwapView(){
            mainMenuVM = App.Current.IoC.GetService<MainMenuViewModel>();
            mainMenuVM.ToggleADAMode();
            ADAViewVisible = mainMenuVM.ADAViewVisible;
            StandardViewVisible = !ADAViewVisible;
        }
        private void ChangeLanguage()
        {
            changeLanguageVM = App.Current.IoC.GetService<ChangeLanguageViewModel>();
            // The language dialog is given this view model.
            changeLanguageVM.SetDialog(this);
            this.ShowDialog(changeLanguageVM, 30000);
        }
    }
}
