/*
 * Drives the shopping cart screen. It copies the cart service's items into bindable lists, builds
 * the subtotal, fee, discount, deposit and total rows plus an optional card-surcharge total, and
 * switches the checkout button between Checkout and Pay Now by comparing UCB monitor credit with
 * the grand total. Checkout either opens a payment dialog when credit is short or runs DoVends.
 * DoVends sells each unit in turn, saves the successful part as a Sale through EF, empties the
 * cart and returns to the main menu. Credit events only reach the UI between LoadContent and
 * UnloadContent, which set and clear viewLoaded. Other view models are fetched from the app's IoC
 * container when needed.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using UCBMonitorService;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Models;
using Bririlix.Services;

namespace Bririlix.ViewModels;

public partial class ShoppingCartViewModel : ObservableObject, iViewModel
{
    #region Private Variables
    /// <summary>
    /// Logger shared by all instances; it receives vend results, inventory-check errors and
    /// sale-save errors.
    /// </summary>
    private static readonly Logger logger = LogManager.GetLogger("VENTURE");
    [ObservableProperty]
    private string addRemoveText;
    [ObservableProperty]
    private string quantityText;
    [ObservableProperty]
    private string descriptionText;
    [ObservableProperty]
    private string priceText;
    [ObservableProperty]
    private decimal grandTotalValue;
    [ObservableProperty]
    private int grandTotalRowSpan;
    [ObservableProperty]
    private string creditTotalText;
    [ObservableProperty]
    private decimal creditTotalValue;
    [ObservableProperty]
    private bool creditTotalVisible;
    [ObservableProperty]
    private bool creditValueVisible;
    [ObservableProperty]
    private string checkoutText;
    [ObservableProperty]
    private decimal funds;
    [ObservableProperty]
    private string fundsText;
    [ObservableProperty]
    private string creditText;
    [ObservableProperty]
    private List<ShoppingCartItemModel> cartItems;
    [ObservableProperty]
    private List<CartTotal> cartTotals;
    [ObservableProperty]
    private string buttonMessage;
    [ObservableProperty]
    private string titleText;
    [ObservableProperty]
    private string cardText;
    [ObservableProperty]
    private string cashText;
    [ObservableProperty]
    private bool cashIconVisible;
    [ObservableProperty]
    private bool creditIconVisible;
    [ObservableProperty]
    private bool standardViewVisible;
    [ObservableProperty]
    private bool aDAViewVisible;
    [ObservableProperty]
    private bool multiVendEnabled;
    [ObservableProperty]
    private bool singleVendEnabled;
    [ObservableProperty]
    private string checkoutButtonText;
    [ObservableProperty]
    private string cancelText;
    [ObservableProperty]
    private string payNowText;
    [ObservableProperty]
    private Avalonia.Media.IBrush cartBorderColor;
    [ObservableProperty]
    private Avalonia.Media.IBrush cartBackgroundColor;
    [ObservableProperty]
    private Avalonia.Media.IBrush cartLineColor;
    [ObservableProperty]
    private double navButtonFontSize;

    [ObservableProperty]
    private bool aDAButtonVisible;
    [ObservableProperty]
    private bool aDASpacerVisible;

    /// <summary>
    /// Units sold successfully for the product being vended; it is reset for each product.
    /// </summary>
    private int purchaseQTY;
    /// <summary>
    /// Milliseconds HideVideo waits before stopping playback.
    /// </summary>
    private int videoTimeout;
    /// <summary>
    /// Sum of Price times Quantity over the sale items recorded so far in the current vend.
    /// </summary>
    private decimal grandTotal;
    private decimal creditPrice;
    private bool viewLoaded;
    /// <summary>
    /// True while DoVends runs; ResetShoppingCart only acts when it is set.
    /// </summary>
    private bool vending;
    /// <summary>
    /// Set when Checkout opens the payment dialog for short credit. While it is set,
    /// UpdateCheckoutButton starts Checkout again as soon as credit reaches the total.
    /// </summary>
    private bool PayNowPopupVisible;
    /// <summary>
    /// Written inside the worker task in DoVends and read after that task is awaited.
    /// </summary>
    private DeviceService.Devices.SellResult resultOfSell;
    private string TieredPricingFee;
    /// <summary>
    /// Text of the out-of-stock alert.
    /// </summary>
    private string message;

    iShoppingCartService shoppingCartService;
    iLanguageService languageService;
    iUCBMonitorService UCBMonitorService;
    BririlixConfiguration ventureConfig;
    ProcessingDialogViewModel processingVM;
    GeneralDialogViewModel generalVM;
    MainMenuViewModel mainMenuVM;
    EventMessageViewModel emvm;
    ChangeLanguageViewModel changeLanguageVM;
    PaymentDialogViewModel paymentVM;
    #endregion
    #region Commands
    public ICommand AddItemCommand { get; private set; }
    public ICommand RemoveItemCommand { get; private set; }
    public ICommand CheckoutCommand { get; private set; }
    public ICommand EmptyCartCommand { get; private set; }
    public ICommand AllProductsCommand { get; private set; }
    public ICommand GoHomeCommand { get; private set; }
    public ICommand ChangeLanguageCommand { get; private set; }
    public ICommand SwapViewCommand { get; private set; }
    public ICommand HidePayNowPopupCommand { get; private set; }
    #endregion

    /// <summary>
    /// Subscribes to cart and credit events for the life of the instance and wires the commands.
    /// The ADA button shows by default until LoadContent applies the configured setting.
    /// </summary>
    public ShoppingCartViewModel(iShoppingCartService cartSvc, iLanguageService lngSvc,
        iUCBMonitorService ucbSvc, BririlixConfiguration config)
    {
        shoppingCartService = cartSvc;
        languageService = lngSvc;
        UCBMonitorService = ucbSvc;
        ventureConfig = config;

        //hookup events
        shoppingCartService.CartItemChanged += ShoppingCartService_CartItemChanged;
        // This event may be raised off the UI thread, so its handler marshals to the dispatcher.
        UCBMonitorService.CreditChanged += UCBMonitorService_CreditChanged;

        CheckoutCommand = new RelayCommand(Checkout);
        EmptyCartCommand = new RelayCommand(EmptyCart);
        AllProductsCommand = new RelayCommand(AllProducts);
        GoHomeCommand = new RelayCommand(GoHome);
        ChangeLanguageCommand = new RelayCommand(ChangeLanguage);
        SwapViewCommand = new RelayCommand(ToggleADAMode);
        HidePayNowPopupCommand = new RelayCommand(HidePayNowPopup);

        AddItemCommand = new RelayCommand<ShoppingCartItemModel>(AddItem);
        RemoveItemCommand = new RelayCommand<ShoppingCartItemModel>(RemoveItem);

        ADAButtonVisible = true;
        ADASpacerVisible = false;
    }

    /// <summary>
    /// Does nothing unless the view is loaded. Otherwise it updates Funds and the credit text on
    /// the UI thread, then re-checks the button, which can start an automatic checkout.
    /// </summary>
    private void UCBMonitorService_CreditChanged(object? sender, decimal e)
    {
        try
        {
            if (viewLoaded)
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Funds = e;
                    FundsText = $"{languageService.GetValue(LanguageEntry.CREDIT, false)}: {e:c}";
                    UpdateCheckoutButton();
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Any change in the cart service rebuilds the items, totals and button state.
    /// </summary>
    private void ShoppingCartService_CartItemChanged(object? sender, EventArgs e)
    {
        UpdateCart();
    }

    /// <summary>
    /// Resets every label from the language service each time the view is shown, so a language
    /// change made elsewhere is picked up on the next load.
    /// </summary>
    public void LoadContent()
    {
        //init the ui components
        NavButtonFontSize = 35;
        AddRemoveText = languageService.GetValue(LanguageEntry.MODIFY, false);
        QuantityText = languageService.GetValue(LanguageEntry.QTY, false);
        DescriptionText = languageService.GetValue(LanguageEntry.DESCRIPTION, false);
        PriceText = languageService.GetValue(LanguageEntry.PRICE, false);
        CreditText = languageService.GetValue(LanguageEntry.CREDIT, true);
        TitleText = languageService.GetValue(LanguageEntry.SHOPPINGCART, false);
        CardText = languageService.GetValue(LanguageEntry.CARD, true);
        CashText = languageService.GetValue(LanguageEntry.CASH, true);
        ButtonMessage = languageService.GetValue(LanguageEntry.ENTERYOURSELECTION, true);
        CancelText = languageService.GetValue(LanguageEntry.CANCEL, true);
        PayNowText = languageService.GetValue(LanguageEntry.PAYNOW, true);

        //this is a hack to make the french text fit on the button
        if (languageService.GetCurrentLanguage().ISO639Code == Services.ISOLanguage.FRENCH.ISO639Code)
        {
            NavButtonFontSize = 30;
        }
        // Default wait of 12000 ms, used until ShowVideo replaces it with a configured play time.
        videoTimeout = 12000;

        CheckoutText = languageService.GetValue(LanguageEntry.CHECKOUT, true);
        TieredPricingFee = ventureConfig.TieredPricingFee.ToString();
        GrandTotalRowSpan = 2;
        CreditTotalVisible = false;
        CreditValueVisible = false;
        CashIconVisible = true;
        CreditIconVisible = true;
        PayNowPopupVisible = false;

        //get the current shopping cart
        CartItems = shoppingCartService.ShoppingCart.ToList<ShoppingCartItemModel>();
        CalculateTotals();
        //update the available funds
        UpdateCredit();
        viewLoaded = true;
        vending = false;

        // ShoppingCartEnable picks the multi-vend or single-vend layout; exactly one flag is true.
        MultiVendEnabled = ventureConfig.ShoppingCartEnable;
        SingleVendEnabled = !MultiVendEnabled;

        ADAButtonVisible = ventureConfig.ADAModeEnable;
        ADASpacerVisible = !ADAButtonVisible;

        CheckADA();
    }

    /// <summary>
    /// Applies the standard blue view and palette first, then switches to the gray ADA view if the
    /// main menu reports ADA mode as active.
    /// </summary>
    private async void CheckADA()
    {
        StandardViewVisible = true;
        ADAViewVisible = false;
        CartBorderColor = App.DarkBlue;
        CartBackgroundColor = App.BlueFill;
        CartLineColor = App.BlueLine;

        mainMenuVM = App.Current.IoC.GetService<MainMenuViewModel>();
        if (mainMenuVM.GetADAStatus())
        {
            StandardViewVisible = false;
            ADAViewVisible = true;
            CartBorderColor = App.GrayOutline;
            CartBackgroundColor = App.GrayFill;
            CartLineColor = App.GrayLine;
        }
        await Task.Delay(250);
    }

    /// <summary>
    /// Clearing viewLoaded stops credit events from updating this screen. The bound lists are
    /// emptied in place.
    /// </summary>
    public void UnloadContent()
    {        
        if (CartItems != null) { CartItems.Clear(); }
        if (CartTotals != null) { CartTotals.Clear(); }
        viewLoaded = false;
    }

    /// <summary>
    /// After one second, reads the monitor's current Credit directly, so credit inserted before the
    /// view loaded is shown without waiting for the next CreditChanged event.
    /// </summary>
    private async void UpdateCredit()
    {
        await Task.Delay(1000);
        Funds = UCBMonitorService.Credit;
        FundsText = $"{languageService.GetValue(LanguageEntry.CREDIT, true)}: {UCBMonitorService.Credit:c}";
        UpdateCheckoutButton();
    }

    /// <summary>
    /// Runs on the UI thread. With funds of 5.00 and a total of 3.50 it shows Checkout; with 2.00
    /// it shows Pay Now. The comparison uses GrandTotalValue, not the surcharge total, and an empty
    /// cart's total of zero always gives Checkout.
    /// </summary>
    private void UpdateCheckoutButton()
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (Funds >= GrandTotalValue)
            {
                CheckoutButtonText = languageService.GetValue(LanguageEntry.CHECKOUT, false);
                //close the paynow popup if it's visible, and vend
                if (PayNowPopupVisible)
                {
                    PayNowPopupVisible = false;
                    Checkout();
                }
            }
            else
            {
                CheckoutButtonText = languageService.GetValue(LanguageEntry.PAYNOW, false);
            }
        });
    }

    /// <summary>
    /// Opens the language dialog and passes this view model to it through SetDialog.
    /// </summary>
    private void ChangeLanguage()
    {
        changeLanguageVM = App.Current.IoC.GetService<ChangeLanguageViewModel>();
        changeLanguageVM.SetDialog(this);
        this.ShowDialog(changeLanguageVM, 30000);
    }

    /// <summary>
    /// The main menu owns the ADA state. After toggling it, this view copies ADAModeEnabled and
    /// picks the gray palette for ADA or the blue one otherwise.
    /// </summary>
    private void ToggleADAMode()
    {
        mainMenuVM = App.Current.IoC.GetService<MainMenuViewModel>();
        mainMenuVM.ToggleADAMode();
        ADAViewVisible = mainMenuVM.ADAModeEnabled;
        StandardViewVisible = !ADAViewVisible;
        CartBorderColor = ADAViewVisible ? App.GrayOutline : App.DarkBlue;
        CartBackgroundColor = ADAViewVisible ? App.GrayFill : App.BlueFill;
        CartLineColor = ADAViewVisible ? App.GrayLine : App.BlueLine;
    }

    /// <summary>
    /// Fee, discount and deposit rows appear only when their amount is above zero. For example, a
    /// 3.00 subtotal with a 0.25 fee gives Subtotal, Fee and Total rows.
    /// </summary>
    private void CalculateTotals()
    {
        var totals = new List<CartTotal>();

        var total = shoppingCartService.GetShoppingCartTotal();
        if (shoppingCartService.ShoppingCart.Any())
        {
            totals.Add(new CartTotal() { Name = "Subtotal", Amount = total.TotalProducts.ToString("c") });
            if (total.TotalFees > 0)
            {
                totals.Add(new CartTotal() { Name = "Fee", Amount = total.TotalFees.ToString("c") });
            }
            if (total.TotalDiscounts > 0)
            {
                totals.Add(new CartTotal() { Name = "Discount", Amount = total.TotalDiscounts.ToString("c") });
            }
            if (total.TotalDeposits > 0)
            {
                totals.Add(new CartTotal() { Name = "Deposit", Amount = total.TotalDeposits.ToString("c") });
            }
            totals.Add(new CartTotal() { Name = "Total", Amount = total.Total.ToString("c") });
        }
        else
        {
            // An empty cart shows a single Total row of zero in currency format.
            totals.Add(new CartTotal() { Name = "Total", Amount = 0d.ToString("c") });
        }
        GrandTotalValue = total.Total;

        //process credit pricing total
        if (ventureConfig.TieredPricingFee > 0)
        {
            decimal creditTotal = 0.00M;
            GrandTotalRowSpan = 1;
            CreditTotalVisible = true;
            CreditValueVisible = true;
            CreditTotalText = $"Credit Total";
            foreach (var item in shoppingCartService.ShoppingCart)
            {
                // The card surcharge is TieredPricingFee read as cents and added per unit. For
                // example, a fee of 25 on a 1.50 item gives 1.75, and two units give 3.50.
                creditTotal += (item.Product.Price + (ventureConfig.TieredPricingFee / 100m)) * item.Quantity;
            }
            CreditTotalValue = creditTotal;
        }
        else
        {
            // Without a surcharge, the card total equals the cash total.
            CreditTotalValue = total.Total;
        }
        // Assigned last, as a new list, so the UI receives the fully built rows at once.
        CartTotals = totals;
    }

    /// <summary>
    /// Adds one more unit of the same product with its scanned barcode and refreshes the screen.
    /// </summary>
    private void AddItem(ShoppingCartItemModel item)
    {
        var slotNum = 0;
        // The slot number passed is the Value of the first SlotNumbers entry, and 0 when the item has
        // no slots.
        if (item.SlotNumbers.Any())
        {
            slotNum = item.SlotNumbers.FirstOrDefault().Value;
        }
        shoppingCartService.AddItem(item.Product, item.ScannedBarcode, slotNum);
        UpdateCart();
    }

    /// <summary>
    /// Removing the last item plays the cancel video and returns to the main menu instead of
    /// showing an empty cart.
    /// </summary>
    private void RemoveItem(ShoppingCartItemModel item)
    {
        shoppingCartService.RemoveItem(item.Product);
        if (shoppingCartService.ShoppingCart.Any()) 
        { 
            UpdateCart(); 
        }
        else
        {
            ShowVideo(true);
            GoHome();
        }
    }

    /// <summary>
    /// Copies the items, recomputes totals, then re-evaluates the button. That order matters
    /// because the button reads GrandTotalValue.
    /// </summary>
    private void UpdateCart()
    {
        CartItems = shoppingCartService.ShoppingCart.ToList<ShoppingCartItemModel>();
        CalculateTotals();
        UpdateCheckoutButton();
    }

    /// <summary>
    /// structure our vend prior to calling the devices
    /// </summary>
    private async void Checkout()
    {
        // An empty cart makes checkout do nothing.
        if (shoppingCartService.ShoppingCart.Any())
        {
            // Compares a freshly computed cart total with the monitor's live Credit rather than
            // the cached Funds.
            if (shoppingCartService.GetShoppingCartTotal().Total <= UCBMonitorService.Credit)
            {
                //setup our processing dialog
                processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
                this.ShowDialog(processingVM, 30000);
                processingVM.SetDialog(languageService.GetValue(LanguageEntry.VENDING, false), false, true);
                // Holds the vending dialog for two seconds. DoVends is not awaited, so Checkout
                // returns at DoVends' first await.
                await Task.Delay(2000);

                // Passes a copy, so emptying the cart later does not change the list being vended.
                DoVends(shoppingCartService.ShoppingCart.ToList<ShoppingCartItemModel>());
            }
            else
            {
                // The payment dialog receives both the cash and card totals and the current funds.
                // The flag lets UpdateCheckoutButton resume checkout once credit is enough.
                PayNowPopupVisible = true;
                paymentVM = App.Current.IoC.GetService<PaymentDialogViewModel>();
                paymentVM.SetDialog(CashIconVisible, CreditIconVisible, GrandTotalValue, CreditTotalValue, Funds, ADAViewVisible);
                this.ShowDialog(paymentVM, 60000);
            }
        }
    }

    /// <summary>
    /// Vends every unit of every cart item one at a time and records only what sold. The Sale is
    /// always created with the CREDIT_CARD payment type.
    /// </summary>
    private async void DoVends(List<ShoppingCartItemModel> selections)
    {
        purchaseQTY = 0;
        grandTotal = 0.00M;
        creditPrice = ventureConfig.TieredPricingFee;

        //setup our sale, in case some vends fail we'll save the portion that's successful
        var sale = new Sale()
        {
            TransactionDate = DateTime.Now,
            TransactionId = ((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString(),
            PaymentTypeId = PaymentType.CREDIT_CARD,
            SaleItems = new List<SaleItem>()
        };

        vending = true;

        try
        {
            //this will run once for each unique product in the cart
            foreach (var item in selections)
            {
                purchaseQTY = 0;
                //this will process the quantity we ordered of the single product
                for (int i = 1; i <= item.Quantity; i++)
                {
                    // The dialog is shown on the UI thread and awaited before the sale call
                    // starts.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
                        this.ShowDialog(processingVM, 60000);
                        processingVM.SetDialog($"{languageService.GetValue(LanguageEntry.VENDING, false)}{Environment.NewLine}{item.SlotNumbers[i]}", false, true);
                    });
                    await Task.Delay(250);

                    resultOfSell = null;

                    // The Sell call runs on a worker task and is awaited, so units never vend in
                    // parallel.
                    await Task.Factory.StartNew(() =>
                    {
                        // With UCBPricingEnable set, Sell gets a null price instead of the product
                        // price.
                        if (ventureConfig.UCBPricingEnable)
                        {
                            resultOfSell = UCBMonitorService.Sell(item.SlotNumbers[i], null);
                        }
                        else
                        {
                            resultOfSell = UCBMonitorService.Sell(item.SlotNumbers[i], item.Product.Price);
                        }
                    });
                    if (resultOfSell != null)
                    {
                        if (resultOfSell.Status == DeviceService.Devices.UCBMachineStatus.SELECTION_OK)
                        {
                            purchaseQTY++;
                            //update the processing dialog      
                            processingVM.SetDialog(languageService.GetValue(LanguageEntry.VENDING, false), false, true);

                            //check inventory for OOS
                            // A failed check is only logged, so the unit already dispensed is
                            // still recorded as sold below.
                            try
                            {
                                using (var context = new EFDBContext())
                                {
                                    var dbslot = context.PlanogramSlots.Where(ps => ps.SlotNum == item.SlotNumbers[i]).FirstOrDefault();
                                    // Only slots found in the planogram with a Par above zero have
                                    // their inventory checked.
                                    if (dbslot != null && dbslot.Par > 0)
                                    {
                                        var inv = dbslot.CheckInventory(true);
                                        if (inv.OutOfStock)
                                        {
                                            message = $"Product {inv.POGSlotProduct?.Name} in slot {item.SlotNumbers[i]} is Out Of Stock";
                                            this.SendActivityAlert("OutOfStock", message);
                                        }
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                logger.Error(exc, $"An exception was thrown while attempting to check the inventory of selection {item.SlotNumbers[i]}");
                            }
                            logger.Info($"Vend Result OK, selection {item.SlotNumbers[i]} sold for {item.Product.Price}");
                        }
                        else
                        {
                            // A refused vend is shown for two seconds, alerted and logged, then
                            // the loop moves on to the next unit.
                            processingVM.SetDialog($"{languageService.GetValue(LanguageEntry.UNABLETOVEND, false)}{item.SlotNumbers[i]}", false, false);
                            await Task.Delay(2000);
                            this.SendActivityAlert("TransactionFailure", resultOfSell.Status.ToString());
                            logger.Warn($"Unable to vend {item.SlotNumbers[i]}, UCB returned {resultOfSell.Status}");
                        }
                    }
                    else
                    {
                        logger.Error($"The UCB Result returned NULL, unable to vend selection {item.SlotNumbers[i]}");
                        generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        this.ShowDialog(generalVM, 5000);
                        generalVM.SetDialog(
                            $"An error has occured while attempting to vend {item.Product.Name}{Environment.NewLine}canceling . . .",
                            MessageIcon.Error, null);
                        // A null result ends only this product's unit loop. Units already sold for
                        // it are still recorded, and the next product is still vended.
                        break;
                    }
                    // Leaves a two-second gap after each unit before the next vend.
                    await Task.Delay(2000);
                }
                //add the sale item
                if (purchaseQTY > 0)
                {
                    // The price recorded is the product's price, and only products with at least
                    // one successful unit are added.
                    sale.SaleItems.Add(new SaleItem()
                    {
                        Price = item.Product.Price,
                        ProductCode = item.Product.Code,
                        ProductName = item.Product.Name,
                        ScannedBarcode = string.Join(',', item.SlotNumbers.Values),
                        Quantity = purchaseQTY
                    });

                    //calc grand total
                    grandTotal = 0.00M;
                    // Recomputed from all sale items, so 2 × 1.50 plus 1 × 2.00 gives 5.00. Fees
                    // and the surcharge are not included.
                    foreach (var saleItem in sale.SaleItems)
                    {
                        grandTotal += (saleItem.Price * saleItem.Quantity);
                    }
                    sale.GrandTotal = grandTotal;
                }
                else
                {
                    logger.Warn("No purchase quantity found, ignoring sale");
                }
            }

            //record the sale
            if (sale.SaleItems.Any())
            {
                // If the save fails, the error is logged and the UI reset below still runs.
                try
                {
                    using (EFDBContext db = new EFDBContext())
                    {
                        db.Sales.Add(sale);
                        db.SaveChanges();
                    }
                }
                catch (Exception exc)
                {
                    logger.Error(exc, "An exception was thrown while attempting to record a sale");
                }                
            }
            else
            {
                logger.Warn("No sales items found, ignoring sale with transaction ID " + sale.TransactionId);
            }

            //this part allows us to wait to make the changes in the ui until all threads are done
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Always closes the dialog, empties the cart and goes home. The purchase video and
                // the language and ADA reset happen only when something sold.
                this.CloseDialog();
                shoppingCartService.EmptyCart();
                if (sale.SaleItems.Any()) 
                {
                    ShowVideo(false);
                    Task.Delay(1000);
                    //reset the promo state
                    mainMenuVM = App.Current.IoC.GetService<MainMenuViewModel>();
                    mainMenuVM.ResetLanguageAndADA();
                }
                GoHome();

                //return any remaining credit
                if (UCBMonitorService.Credit > 0.00M)
                {
                    // Any credit left after the vend is handed to Escrow.
                    UCBMonitorService.Escrow();
                }
            });
        }
        catch (Exception ex)
        {
            // An exception anywhere in the vend loop lands here. It is logged with the names of
            // the selected products, and the cart-emptying and UI reset above are skipped.
            if (selections.Any())
            {
                var products = string.Join(",", selections.Select(x => x.Product.Name).ToList());
                logger.Error(ex, $"Vending failed out for one or more of these products: {products}");
            }
            else
            {
                logger.Error(ex, "Vending failed");
            }
        }
        // Cleared on both the normal and the exception path.
        vending = false;
    }

    /// <summary>
    /// Acts only while a vend is running. It shows a timeout message, runs the full cancel path in
    /// EmptyCart and clears the vending flag.
    /// </summary>
    public void ResetShoppingCart()
    {
        //if we're in the middle of vending, let's put up a dialog
        if (vending)
        {
            generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
            this.ShowDialog(generalVM, 5000);
            generalVM.SetDialog("Vending has timed out, shopping cart has been cleared", MessageIcon.Exclamation, null);
            EmptyCart();
            vending = false;
        }
    }

    /// <summary>
    /// Cancel path: sends an alert, empties the cart, resets language and ADA on the main menu,
    /// plays the cancel video and goes home.
    /// </summary>
    private void EmptyCart()
    {
        this.SendActivityAlert("ShoppingCartCancelled", "Shopping Cart Cancelled");
        shoppingCartService.EmptyCart();
        mainMenuVM = App.Current.IoC.GetService<MainMenuViewModel>();
        mainMenuVM.ResetLanguageAndADA();
        ShowVideo(true);
        GoHome();
    }

    private void AllProducts()
    {
        this.ChangeView(App.Current.IoC.GetService<AllProductsViewModel>());
    }

    private void GoHome()
    {
        this.ChangeView(App.Current.IoC.GetService<MainMenuViewModel>());
    }

    /// <summary>
    /// Clearing the flag stops a later credit event from starting checkout automatically.
    /// </summary>
    private void HidePayNowPopup()
    {
        PayNowPopupVisible = false;
        this.CloseDialog();
    }

    /// <summary>
    /// Chooses the cancel or purchase animation and its configured play time, then starts HideVideo
    /// without awaiting it.
    /// </summary>
    private void ShowVideo(bool isCancel)
    {
        emvm = App.Current.IoC.GetService<EventMessageViewModel>();
        if (isCancel)
        {
            emvm.SelectVideo(AnimationType.CANCEL, languageService.GetCurrentLanguageType());
            videoTimeout = ventureConfig.CancelVideoPlayTime;
        }
        else
        {
            emvm.SelectVideo(AnimationType.BURST, languageService.GetCurrentLanguageType());
            videoTimeout = ventureConfig.PurchaseVideoPlayTime;
        }
        HideVideo();
    }

    /// <summary>
    /// After videoTimeout, stops playback and, if the viewer window exists, drops it from topmost
    /// and hides it.
    /// </summary>
    private async void HideVideo()
    {
        await Task.Delay(videoTimeout);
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
}
