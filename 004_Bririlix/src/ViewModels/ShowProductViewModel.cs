/*
 * Shows one product on a vending screen, lets the customer vend it directly against credit from
 * the UCB monitor service or add it to the shopping cart, and handles Go Back and Go Home
 * navigation. The hosting navigation calls SetReturnView and SetProductInfo to fill the screen,
 * and LoadContent and UnloadContent to subscribe to and release the credit feed and per-product
 * state. Checkout either redirects to a non-empty cart or checks credit and calls DoVend. DoVend
 * runs the sale on a background task, records it in the database with a PAR inventory check, then
 * returns to the main menu. The fields cartItem, slotnumber, returnView and sellResult carry state
 * between these steps.
 */
#region

using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bririlix.Models;
using UCBMonitorService;
using Bririlix.Extensions;
using Microsoft.EntityFrameworkCore;
using Bririlix.Configuration;
using DeviceService;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Controls;
using Bririlix.Services;
using DeviceService.Devices;
using System.Windows.Input;
using System.Threading.Tasks;
using System;
using NLog;
using Avalonia.Threading;
using Bririlix.Database;
using System.IO;
using Avalonia.Media.Imaging;

#endregion

namespace Bririlix.ViewModels;

public partial class ShowProductViewModel : ObservableObject, iViewModel
{
    /// <summary>
    /// Named logger shared by every instance; all vend outcomes and failures are written through
    /// it.
    /// </summary>
    private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");

    [ObservableProperty]
    string productName;
    [ObservableProperty]
    string productDescription;
    [ObservableProperty]
    Bitmap productImage;
    [ObservableProperty]
    GridLength creditPriceAvailable;
    [ObservableProperty]
    string selectionText;
    [ObservableProperty]
    string selectionNumber;
    [ObservableProperty]
    string priceText;
    [ObservableProperty]
    string price;
    [ObservableProperty]
    string creditPriceText;
    [ObservableProperty]
    string creditPrice;
    [ObservableProperty]
    string checkoutText;
    [ObservableProperty]
    string addToCartText;
    [ObservableProperty]
    string goBackText;
    [ObservableProperty]
    string goHomeText;
    [ObservableProperty]
    string ucbCredit;
    [ObservableProperty]
    bool addToCartVisible;
    [ObservableProperty]
    int checkoutColumnSpan;
    [ObservableProperty]
    bool goBackVisible;
    [ObservableProperty]
    int goHomeColumnSpan;
    /// <summary>
    /// Page of the all-products list to restore when going back; UnloadContent does not reset it,
    /// so SetReturnView overwrites it.
    /// </summary>
    [ObservableProperty]
    int allProductsIndex;

    //Commands
    public ICommand CheckoutCommand {get; private set;}
    public ICommand AddToCartCommand {get; private set;}
    public ICommand GoBackCommand {get; private set;}
    public ICommand GoHomeCommand {get; private set;}

    //private variables   
    CartItemViewModel cartItem;
    /// <summary>
    /// Last dialog view models resolved from the container; DoVend reuses processingVM to report
    /// the vend result.
    /// </summary>
    ProcessingDialogViewModel processingVM;
    GeneralDialogViewModel generalVM;
    AllProductsViewModel allProductsVM;
    /// <summary>
    /// Result of the last Sell call; it is read again inside the UI-thread callback after the vend,
    /// so it must stay set until that callback runs.
    /// </summary>
    SellResult sellResult;
    /// <summary>
    /// Zero means no slot was chosen; Checkout then looks one up from the planogram.
    /// </summary>
    int slotnumber;

    private iUCBMonitorService UCBMonitorService;
    private iDeviceService deviceService;
    private iShoppingCartService shoppingCartService;
    private iLanguageService languageService;

    ObservableObject returnView;
    BririlixConfiguration ventureConfig;
    string ucbCreditText;
    string message;

    public ShowProductViewModel(iUCBMonitorService ucbSvc, iDeviceService devSvc, iShoppingCartService cartSvc, iLanguageService lngSvc, BririlixConfiguration config)
    {
        UCBMonitorService = ucbSvc;
        deviceService = devSvc;
        shoppingCartService = cartSvc;
        languageService = lngSvc;
        ventureConfig = config;
        CheckoutCommand = new RelayCommand(Checkout);
        AddToCartCommand = new RelayCommand(AddToCart);
        GoBackCommand = new RelayCommand(GoBack);
        GoHomeCommand = new RelayCommand(GoHome);
    }

    /// <summary>
    /// LoadContent reads returnView, so SetReturnView has to run before it for Go Back to be shown.
    /// </summary>
    public void LoadContent()
    {
        //'subscribe' to the UCB credit changes to update display as needed
        UCBMonitorService.CreditChanged += UCBMonitorService_CreditChanged;
        //Perform a SELECT and/or 'map' data from previous screen.
        ucbCreditText = languageService.GetValue(LanguageEntry.CREDIT);
        SelectionText = "Selection";
        PriceText = "Cash Price";
        CreditPriceText = "Credit Price";
        AddToCartText = "Add To Cart";
        GoBackText = "Go Back";
        GoHomeText = "Go Home";
        ProductName = string.Empty;
        ProductDescription = string.Empty;
 
        // Currency formatting uses the current culture; for example, 1.5 becomes "$1.50" under
        // en-US.
        UcbCredit = ucbCreditText + ": " + UCBMonitorService.Credit.ToString("c");
        // Without a return view, Go Back is hidden and Go Home spans both columns to fill the gap.
        GoBackVisible = returnView != null;
        GoHomeColumnSpan = returnView != null ? 1 : 2;

        // With the cart disabled, Add To Cart is hidden, Checkout spans both columns, and its
        // label becomes a plain vend action.
        if (ventureConfig.ShoppingCartEnable)
        {
            CheckoutText = languageService.GetValue(LanguageEntry.CHECKOUT);
            AddToCartVisible = true;
            CheckoutColumnSpan = 1;
        }
        else
        {
            CheckoutText = "Vend";
            AddToCartVisible = false;
            CheckoutColumnSpan = 2;
        }
    }

    /// <summary>
    /// Clears per-product state so the next SetProductInfo starts fresh; a zero slotnumber makes
    /// Checkout consult the planogram again.
    /// </summary>
    public void UnloadContent()
    {
        //'unsubscribe' to the UCB credit activity to prevent interference in other view models
        UCBMonitorService.CreditChanged -= UCBMonitorService_CreditChanged;
        
        slotnumber = 0;
        cartItem = null;
        returnView = null;
        ProductImage = null;
    }

    /// <summary>
    /// Credit events are posted to the Avalonia UI thread before the bound text changes; any
    /// exception while scheduling is swallowed so it cannot reach the event source.
    /// </summary>
    private void UCBMonitorService_CreditChanged(object sender, decimal e)
    {
        try
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                UcbCredit = ucbCreditText + ": " + e.ToString("c");

            }, DispatcherPriority.Normal);
        }
        catch
        {

        }
    }

    /// <summary>
    /// async void, so callers cannot await it; the short delay runs first, and every property is
    /// set after it.
    /// </summary>
    public async void SetProductInfo(CartItemViewModel item, int slotNum = 0)
    {
       await Task.Delay(250);
        slotnumber = slotNum;
        // The credit price row is collapsed to zero width by default and widened only when a
        // tiered fee applies.
        CreditPriceAvailable = new GridLength(0, GridUnitType.Star);
        SelectionText = "Selection";
        cartItem = item;
        Price = item.Product.Price.ToString("c");
        // Slot numbers come from the item first, then from the slotNum argument; "None" is shown
        // when neither is available.
        if (item.SlotNumbers != null)
        {
            if (item.SlotNumbers.Count > 1)
            {
                SelectionText = "Selections";
                SelectionNumber = string.Join(", ", item.SlotNumbers.Values);
            }
            else
            {
                SelectionNumber = item.SlotNumbers.FirstOrDefault().Value.ToString();
            }
        }
        else if (slotNum > 0)
        {
            SelectionNumber = slotNum.ToString();
        }
        else
        {
            SelectionNumber = "None";
        }

        if (ventureConfig.TieredPricingFee > 0)
        {
            // The fee is stored in cents; a price of 1.50 with a fee of 25 gives 1.50 + 0.25 =
            // 1.75 as the credit price.
            CreditPrice = (item.Product.Price + (ventureConfig.TieredPricingFee / 100M)).ToString("c");
            CreditPriceAvailable = new GridLength(1, GridUnitType.Star);
        }

        try
        {
            using(EFDBContext Database = new EFDBContext())
            {
                // Looks up the product's nutritional portrait image by product code, loading its
                // DataFile so the raw bytes are available.
                var imgRecord = Database.ProductImages
                .Include("DataFile")
                .Where(x => x.ImageType == ImageTypes.NutritionalPortrait.ToString() && x.ProductCode == item.Product.Code)
                .FirstOrDefault();

                // With an image, the name is shown as the title above it; without one, the name
                // goes into the description area and the image is cleared.
                if(imgRecord != null)
                {
                    // Load the image into an Avalonia Bitmap object.
                    using (var ms = new MemoryStream(imgRecord.DataFile.Data))
                    {
                        ProductImage = new Bitmap(ms);
                    }

                    ProductName = item.Product.Name.ToUpper();
                    ProductDescription = string.Empty;
                }
                else
                {
                    ProductImage = null;
                    ProductName = string.Empty;
                    ProductDescription = item.Product.Name.ToUpper();
                }
            }    
        }
        catch(Exception ex)
        {
            // On a database or image failure, both text fields are cleared; the failure is only
            // logged.
            logger.Error(ex, $"An exception was thrown while attempting to load the nutritional product image for product {item.Product.Name}");
            ProductName = string.Empty;
            ProductDescription = string.Empty;
        }
    }
    public void SetReturnView(ObservableObject view, int pageIndex = 0)
    {
        returnView = view;
        AllProductsIndex = pageIndex;
    }

    /// <summary>
    /// A non-empty cart takes priority: the customer is sent to the cart view instead of vending
    /// this single product.
    /// </summary>
    private async void Checkout()
    {
        try
        {
            this.ActivityDetected();
            if (shoppingCartService.ShoppingCart.Any())
            {
                this.ChangeView(App.Current.IoC.GetService<ShoppingCartViewModel>());
                return;
            }
            
            // Vends only when current credit covers the cash price; otherwise an info dialog asks
            // for more credit.
            if (UCBMonitorService.Credit >= cartItem.Product.Price)
            {
                if (slotnumber == 0)
                {
                    // Takes the first planogram slot for the product code when no slot was
                    // supplied.
                    slotnumber = PlanogramExtension.GetProductPlanogram(cartItem.Product.Code).FirstOrDefault();
                }
                processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
                this.ShowDialog(processingVM, 10000);
                processingVM.SetDialog($"Processing Request{System.Environment.NewLine}Vending {cartItem.Product.Name}", false, false);
                await Task.Delay(250);
                // DoVend is async void and is not awaited; it reports its own outcome through
                // dialogs and logs.
                DoVend(slotnumber, cartItem.Product);
            }
            else
            {
                generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                this.ShowDialog(generalVM, 5000);
                generalVM.SetDialog($"Insufficient credit.{System.Environment.NewLine}Please add more credit and try again.", MessageIcon.Info);
            }   
        }
        catch(Exception ex)
        {
            logger.Error(ex, "An exception was thrown while attempting to perform a checkout");
        }
        
    }
    
    async private void DoVend(int slot, Product item)
    {
        Sale sale = new Sale
        {
            TransactionDate = DateTime.Now,
            TransactionId = ((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString(),
            PaymentTypeId = PaymentType.UCB,
            SaleItems = new List<SaleItem>()
        };

        // The dialog is shown through the UI dispatcher because DoVend may continue on other
        // threads after its awaits.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            this.ShowDialog(processingVM, 60000);
            processingVM.SetDialog($"Vending {item.Name}", false, false);
        }, DispatcherPriority.Normal);
        
        await Task.Delay(250);
        try
        {
            sellResult = null;
            
            message = $"vending selection {slot}{System.Environment.NewLine}Product: {item.Name} - Vend Price: {item.Price}";
            System.Console.WriteLine(message);
            logger.Info(message);

            // The blocking Sell call runs on a worker task to keep the UI thread free.
            await Task.Factory.StartNew(() =>
            {
                // With UCB pricing, the vending machine supplies the price; otherwise the
                // product's own price is passed.
                if (ventureConfig.UCBPricingEnable)
                {
                    sellResult = UCBMonitorService.Sell(slot);
                }
                else
                {
                    sellResult = UCBMonitorService.Sell(slot, item.Price);
                }
            });

            if (sellResult != null)
            {
                if (sellResult.Status == UCBMachineStatus.SELECTION_OK)
                {
                    message = $"{item.Name} vended OK";
                    processingVM.SetDialog(message, false, false);
                    System.Console.WriteLine(message);
                    logger.Info(message);
                    try
                    {
                        // A sale line is added only on SELECTION_OK, so an empty SaleItems list
                        // later means nothing is saved.
                        sale.SaleItems.Add(new SaleItem
                        {
                            Price = item.Price,
                            ProductCode = item.Code,
                            ProductName = item.Name,
                            ScannedBarcode = slot.ToString(),
                            Quantity = 1
                        });
                        sale.GrandTotal = item.Price;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "An exception was thrown while attempting to record a sale");
                    }
                }
                else
                {
                    message = $"Unable To Vend!{System.Environment.NewLine}{System.Environment.NewLine}ERROR: {sellResult.Status}";
                    processingVM.SetDialog(message, false, false);
                    System.Console.WriteLine(message);
                    logger.Info(message);
                    this.SendActivityAlert("TransactionFailure", sellResult.Status.ToString());
                }

                // The pause keeps the success or failure message visible before the screen
                // changes.
                await Task.Delay(2000);

                if (sale.SaleItems.Any())
                {
                    try
                    {
                        using (var Database = new EFDBContext())
                        {
                            var planogramSlot = Database.PlanogramSlots.Where(x => x.SlotNum == slot).FirstOrDefault();
                            // The inventory check runs only for slots with a positive PAR level;
                            // it raises an OutOfStock alert when the check reports the slot empty.
                            if(planogramSlot != null && planogramSlot.Par > 0)
                            {
                                PARInventoryStatus status = planogramSlot.CheckInventory(true);
                                if (status.OutOfStock)
                                {
                                    message = $"Product {status.POGSlotProduct?.Name} in slot {slot} is Out Of Stock";
                                    this.SendActivityAlert("OutOfStock", message);
                                }
                            }
                            
                            // The sale is saved even if the inventory lookup found no slot.
                            Database.Sales.Add(sale);
                            Database.SaveChanges();    
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "An exception was thrown while attempting to record a sale");
                    }
                }

                // Closing the dialog, emptying the cart and going home all happen on the UI
                // thread, in that order.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    this.CloseDialog();
                    shoppingCartService.EmptyCart();
                    GoHome();
                    await Task.Delay(250);
                    
                    //force escrow of UCB in case still inialised and there is remining credit
                    if (sellResult.Status == UCBMachineStatus.SELECTION_OK && UCBMonitorService.Credit > 0.01M)
                    {
                        UCBMonitorService.Escrow();
                    }
                }, DispatcherPriority.Normal);

                return;
            }

            // A null result skips recording and navigation; only an error dialog is shown.
            logger.Error("The UCB Result returned NULL");
            
            generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
            this.ShowDialog(generalVM, 5000);
            generalVM.SetDialog($"An error has occured while attempting to vend {item.Name}{System.Environment.NewLine}canceling . . .", MessageIcon.Error);
            return ;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Vending failed");
        }
    }

    /// <summary>
    /// Does nothing when no product has been set; otherwise it adds the product with its scanned
    /// barcode and current slot, then opens the cart.
    /// </summary>
    private void AddToCart()
    {
        this.ActivityDetected();
        if (cartItem != null)
        {
            shoppingCartService.AddItem(cartItem.Product, cartItem.ScannedBarcode, slotnumber);
            this.ChangeView(App.Current.IoC.GetService<ShoppingCartViewModel>());
        }
    }

    private void GoBack()
    {
        this.ActivityDetected();
        if (returnView != null)
        {
            // The exact type is compared, so subclasses take the else branch; for the all-products
            // list, a fresh instance from the container is paged to AllProductsIndex instead of
            // reusing the stored one.
            if (returnView.GetType() == typeof(AllProductsViewModel))
            {
                allProductsVM = App.Current.IoC.GetService<AllProductsViewModel>();
                allProductsVM.SetCurrentPage(AllProductsIndex);
                this.ChangeView(allProductsVM);
            }
            else
            {
                this.ChangeView(returnView);
            }
            
        }
        else
        {
            GoHome();
        }
    }

    /// <summary>
    /// Always resolves the main menu from the container; DoVend also uses this after a vend.
    /// </summary>
    private void GoHome()
    {
        this.ChangeView(App.Current.IoC.GetService<MainMenuViewModel>());
    }
}
