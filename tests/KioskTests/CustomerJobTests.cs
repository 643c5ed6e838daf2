/*
 * Runs customer jobs through the kiosk's view models in the one headless session that KioskApp
 * sets up. Each test waits for Started and adjusts VentureConfig or database rows as it needs. It
 * then drives the keypad, the all-products screen or the cart, and checks three things: the view
 * models, new Sale rows (id above the last one before the test) and the credit the simulator
 * reports. All tests share one app, one database and one board and run one after another. That is
 * why each finally block undoes its changes and calls Home. Money is sent to the simulator in
 * cents and read back in dollars.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Bririlix;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.ViewModels;
using Bririlix.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The customer's jobs on the kiosk's own view models, as App wires them, against the board
/// simulator: money goes in through the simulator's inputs, vends go out through the board.
/// </summary>
public class CustomerJobTests
{
    /// <summary>
    /// Resolved from the container on every use; the Assert.Same checks against CurrentView rely on
    /// it returning the same instance each time.
    /// </summary>
    private static MainMenuViewModel Menu => App.Current.IoC.GetService<MainMenuViewModel>();

    /// <summary>
    /// Asks the simulator for its state, takes the "credit=" token, drops its 7 characters and
    /// reads the rest as cents, so "credit=375" gives 3.75; First throws if no such token is
    /// present.
    /// </summary>
    private static decimal BoardCredit()
    {
        var credit = KioskApp.Board.Send("state").Split(' ').First(x => x.StartsWith("credit="));
        return decimal.Parse(credit.Substring(7)) / 100;
    }

    /// <summary>
    /// The simulator's answer is ignored; the method waits up to 5 s (50 checks at 100 ms) for the
    /// monitor's next polls to show the expected credit.
    /// </summary>
    private static async Task PutCredit(string input, decimal expected)
    {
        KioskApp.Board.Send(input);
        for (int i = 0; i < 50 && App.UCBMonitorService.Credit != expected; i++)
            await KioskApp.Wait(100);
        Assert.Equal(expected, App.UCBMonitorService.Credit);
    }

    /// <summary>
    /// Each digit goes through the menu's keypad command, with a 200 ms pause that lets the UI
    /// thread process it before the next digit.
    /// </summary>
    private static async Task Key(string digits)
    {
        foreach (var digit in digits)
        {
            Menu.SelectionKeyCommand.Execute(digit.ToString());
            await KioskApp.Wait(200);
        }
    }

    /// <summary>
    /// A fresh context on each try sees rows the app has written since; returns the first sale
    /// above lastId with its items, or null after seconds × 10 tries at 100 ms.
    /// </summary>
    private static async Task<Sale> NextSale(int lastId, int seconds = 20)
    {
        for (int i = 0; i < seconds * 10; i++)
        {
            using (var db = new EFDBContext())
            {
                var sale = db.Sales.Include(x => x.SaleItems).Where(x => x.Id > lastId).FirstOrDefault();
                if (sale != null)
                    return sale;
            }
            await KioskApp.Wait(100);
        }
        return null;
    }

    private static int LastSaleId()
    {
        using (var db = new EFDBContext())
            return db.Sales.Select(x => x.Id).ToList().DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Returns any credit left on the board, closes a dialog and goes back to the main menu.
    /// </summary>
    private static async Task Home(MainWindowViewModel mainVM)
    {
        // Escrow is called only when there is credit; the wait below then sees it reach zero.
        if (App.UCBMonitorService.Credit > 0)
            App.UCBMonitorService.Escrow();
        App.ShoppingCartService.EmptyCart();
        App.LanguageService.ChangeLanguage(Bririlix.Services.ISOLanguage.ENGLISH);
        Menu.ChangeView(Menu);
        Menu.CloseDialog();
        // The returned credit shows at the monitor's next poll of the board (every second).
        for (int i = 0; i < 50 && App.UCBMonitorService.Credit != 0; i++)
            await KioskApp.Wait(100);
        // A short extra wait lets the view change settle before CurrentView is checked.
        await KioskApp.Wait(100);
        Assert.Same(Menu, mainVM.CurrentView);
    }

    [AvaloniaFact]
    public async Task Keypad_vend_records_a_sale_and_lowers_the_board_credit()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        // With the cart off, a keyed selection sells at once; the finally block turns the cart
        // back on for the other tests.
        App.VentureConfig.ShoppingCartEnable = false;
        try
        {
            // The expected amounts follow the price saved in the planogram, whatever it is.
            var price = App.Current.IoC.GetService<ManagePlanogramViewModel>().GetSavedPrice("101");
            var lastId = LastSaleId();
            // $5.00 is enough, so the keypad goes straight to the processing dialog.
            await PutCredit("bill 500", 5.00m);

            await Key("101");
            Assert.IsType<ProcessingDialogViewModel>(mainVM.DialogView);

            var sale = await NextSale(lastId);
            Assert.NotNull(sale);
            Assert.Equal(price, sale.GrandTotal);
            Assert.Equal("SELECTION_101", Assert.Single(sale.SaleItems).ProductCode);
            // The board loses exactly the price: with a price of 1.25 it would show 3.75.
            Assert.Equal(5.00m - price, BoardCredit());
        }
        finally
        {
            App.VentureConfig.ShoppingCartEnable = true;
            await Home(mainVM);
        }
    }

    [AvaloniaFact]
    public async Task Short_credit_opens_the_payment_dialog_and_the_vend_follows_a_credit_event()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        App.VentureConfig.ShoppingCartEnable = false;
        // A 25-cent fee makes the credit total the price plus 0.25, while the grand total stays
        // the price.
        App.VentureConfig.TieredPricingFee = 25;
        try
        {
            var price = App.Current.IoC.GetService<ManagePlanogramViewModel>().GetSavedPrice("201");
            var lastId = LastSaleId();

            // With no credit, the keyed selection opens the payment dialog instead of vending.
            await Key("201");
            var payment = Assert.IsType<PaymentDialogViewModel>(mainVM.DialogView);
            Assert.Equal(price, payment.GrandTotalValue);
            Assert.Equal(price + 0.25m, payment.CreditTotalValue);
            Assert.Single(window.GetVisualDescendants().OfType<PaymentDialogView>());

            // Credit still short of the price only updates the dialog.
            await PutCredit("coin 100", 1.00m);
            await KioskApp.Wait(500);
            Assert.Equal(1.00m, payment.AvailableCredit);
            // A one-second look finds no sale while the credit is still short.
            Assert.Null(await NextSale(lastId, 1));

            // Sends the missing cents so the credit equals the price exactly: with a price of 1.75
            // that is "coin 75". The sale follows and the board ends at 0, so the fee shown in the
            // dialog is not taken from the board.
            await PutCredit($"coin {(int)((price - 1.00m) * 100)}", price);
            var sale = await NextSale(lastId);
            Assert.NotNull(sale);
            Assert.Equal(price, sale.GrandTotal);
            Assert.Equal("SELECTION_201", Assert.Single(sale.SaleItems).ProductCode);
            Assert.Equal(0.00m, BoardCredit());
        }
        finally
        {
            App.VentureConfig.ShoppingCartEnable = true;
            App.VentureConfig.TieredPricingFee = 0;
            await Home(mainVM);
        }
    }

    /// <summary>
    /// Opens the all-products screen and waits until its tiles are loaded.
    /// </summary>
    private static async Task<AllProductsViewModel> AllProducts(MainWindowViewModel mainVM)
    {
        var allVM = App.Current.IoC.GetService<AllProductsViewModel>();
        Menu.AllProductsCommand.Execute(null);
        // Waits until the all-products view is current, its loading indicator is hidden and it has
        // tiles.
        await KioskApp.Until(() => mainVM.CurrentView == allVM && !allVM.LoadingVisible && allVM.GridProducts.Any());
        return allVM;
    }

    [AvaloniaFact]
    public async Task Payment_dialog_closed_unpaid_starts_no_vend_when_credit_follows()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        App.VentureConfig.ShoppingCartEnable = false;
        try
        {
            var lastId = LastSaleId();
            await Key("202");
            // Cancelling the payment dialog must close it and drop the pending selection.
            Assert.IsType<PaymentDialogViewModel>(mainVM.DialogView).CancelCommand.Execute(null);
            await KioskApp.Wait(500);
            Assert.False(mainVM.DialogVisible);

            // The same on the all-products screen.
            var allVM = await AllProducts(mainVM);
            allVM.SelectProductCommand.Execute(allVM.GridProducts.First(x => x.Product.Selection == "102"));
            Assert.IsType<PaymentDialogViewModel>(mainVM.DialogView).CancelCommand.Execute(null);
            await KioskApp.Wait(500);

            // The next customer's money is credit only: no earlier selection vends.
            await PutCredit("bill 500", 5.00m);
            // Eight seconds without a sale, and the bill still fully on the board, show that
            // neither cancelled selection came back.
            Assert.Null(await NextSale(lastId, 8));
            Assert.Equal(5.00m, BoardCredit());
        }
        finally
        {
            App.VentureConfig.ShoppingCartEnable = true;
            await Home(mainVM);
        }
    }

    [AvaloniaFact]
    public async Task Vend_the_board_refuses_records_no_sale()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        App.VentureConfig.ShoppingCartEnable = false;
        // A health failure locks every selection on the board: sells answer "locked".
        KioskApp.Board.Send("health FAIL");
        try
        {
            var lastId = LastSaleId();
            await PutCredit("bill 500", 5.00m);
            await Key("102");
            Assert.IsType<ProcessingDialogViewModel>(mainVM.DialogView);
            // The board refuses the sale and the processing dialog closes without a vend.
            await KioskApp.Until(() => !mainVM.DialogVisible);

            var allVM = await AllProducts(mainVM);
            allVM.SelectProductCommand.Execute(allVM.GridProducts.First(x => x.Product.Selection == "103"));
            Assert.IsType<ProcessingDialogViewModel>(mainVM.DialogView);
            // The all-products path also returns to the main menu after the refusal.
            await KioskApp.Until(() => mainVM.CurrentView == Menu && !mainVM.DialogVisible);

            Assert.Null(await NextSale(lastId, 1));
            // No sale and an untouched $5.00 show that nothing was charged for the refused vends.
            Assert.Equal(5.00m, BoardCredit());
        }
        finally
        {
            KioskApp.Board.Send("health OK");
            App.VentureConfig.ShoppingCartEnable = true;
            await Home(mainVM);
        }
    }

    [AvaloniaFact]
    public async Task All_products_tile_of_a_slot_whose_product_is_missing_vends_that_slot()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        App.VentureConfig.ShoppingCartEnable = false;
        using (var db = new EFDBContext())
        {
            // Points slot 105 at a product code that has no product; the finally block puts
            // SELECTION_105 back.
            db.PlanogramSlots.Single(x => x.SlotNum == 105).ProductCode = "NOT_IN_PRODUCTS";
            db.SaveChanges();
        }
        try
        {
            var price = App.Current.IoC.GetService<ManagePlanogramViewModel>().GetSavedPrice("105");
            var lastId = LastSaleId();
            await PutCredit("bill 500", 5.00m);

            var allVM = await AllProducts(mainVM);
            var tile = allVM.GridProducts.First(x => x.Product.Selection == "105");
            // The tile still carries slot 105, and only that slot, so the vend goes to the right
            // slot.
            Assert.Equal(105, Assert.Single(tile.SlotNumbers).SlotNum);
            allVM.SelectProductCommand.Execute(tile);

            var sale = await NextSale(lastId);
            Assert.NotNull(sale);
            Assert.Equal(price, sale.GrandTotal);
            Assert.Equal(5.00m - price, BoardCredit());
        }
        finally
        {
            using (var db = new EFDBContext())
            {
                db.PlanogramSlots.Single(x => x.SlotNum == 105).ProductCode = "SELECTION_105";
                db.SaveChanges();
            }
            App.VentureConfig.ShoppingCartEnable = true;
            await Home(mainVM);
        }
    }

    [AvaloniaFact]
    public async Task Cart_checkout_vends_each_unit_and_records_one_sale()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        var cartVM = App.Current.IoC.GetService<ShoppingCartViewModel>();
        App.VentureConfig.ShoppingCartEnable = true;
        try
        {
            var price = App.Current.IoC.GetService<ManagePlanogramViewModel>().GetSavedPrice("103");
            var lastId = LastSaleId();
            // Taken before checkout and used below as the slot's FillDate, so the sale recorded
            // here falls after it.
            var filled = DateTime.UtcNow;

            // In cart mode the keyed selection goes into the cart and the cart opens.
            await Key("103");
            await KioskApp.Wait(500);
            Assert.Same(cartVM, mainVM.CurrentView);
            Assert.Single(window.GetVisualDescendants().OfType<ShoppingCartView>());
            // Adding the single cart line again raises its quantity from 1 to 2 and doubles the
            // total.
            cartVM.AddItemCommand.Execute(Assert.Single(cartVM.CartItems));
            Assert.Equal(2, Assert.Single(cartVM.CartItems).Quantity);
            Assert.Equal(2 * price, cartVM.GrandTotalValue);

            await PutCredit("bill 500", 5.00m);
            cartVM.CheckoutCommand.Execute(null);

            // Thirty seconds allows for one vend per unit before the single sale is recorded.
            var sale = await NextSale(lastId, 30);
            Assert.NotNull(sale);
            var item = Assert.Single(sale.SaleItems);
            Assert.Equal(2, item.Quantity);
            Assert.Equal(2 * price, sale.GrandTotal);
            // Both units count against the slot's par.
            Assert.Equal(2, new PlanogramSlot { SlotNum = 103, Par = 5, FillDate = filled }.CheckInventory().ToFillValue);
            // The cart empties and the view returns to the menu shortly after the sale is stored.
            await KioskApp.Wait(1000);
            Assert.Empty(App.ShoppingCartService.ShoppingCart);
            Assert.Same(Menu, mainVM.CurrentView);
            // Two units were paid from the board's credit, the rest was returned.
            Assert.Equal(0.00m, BoardCredit());
        }
        finally
        {
            await Home(mainVM);
        }
    }

    [AvaloniaFact]
    public async Task Cancelling_the_cart_empties_it_and_queues_an_alert_message()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        var cartVM = App.Current.IoC.GetService<ShoppingCartViewModel>();
        App.VentureConfig.ShoppingCartEnable = true;
        try
        {
            await Key("104");
            await KioskApp.Wait(500);
            Assert.Same(cartVM, mainVM.CurrentView);

            // Emptying the cart also queues a "ShoppingCartCancelled" message in the database.
            cartVM.EmptyCartCommand.Execute(null);
            await KioskApp.Wait(500);

            Assert.Empty(App.ShoppingCartService.ShoppingCart);
            Assert.Same(Menu, mainVM.CurrentView);
            using (var db = new EFDBContext())
                Assert.Contains(db.Messages.ToList(), x => x.Subject == "ShoppingCartCancelled");
        }
        finally
        {
            await Home(mainVM);
        }
    }

    [AvaloniaFact]
    public async Task Unknown_or_non_numeric_selection_shows_invalid_selection_and_vends_nothing()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        App.VentureConfig.ShoppingCartEnable = false;
        try
        {
            var lastId = LastSaleId();
            await PutCredit("bill 500", 5.00m);

            await Key("999");
            // 999 is not a selection on this board; the keyed text becomes "Invalid Selection".
            Assert.Equal("Invalid Selection", Menu.SelectionText);

            // Clearing between entries stops the second entry from being added to the first.
            Menu.ClearCommand.Execute(null);
            await Key("1A1");
            Assert.Equal("Invalid Selection", Menu.SelectionText);

            // Three seconds without a sale, and the bill still on the board, show that neither
            // entry vended.
            Assert.Null(await NextSale(lastId, 3));
            Assert.Equal(5.00m, BoardCredit());
        }
        finally
        {
            App.VentureConfig.ShoppingCartEnable = true;
            await Home(mainVM);
        }
    }

    [AvaloniaFact]
    public async Task Language_change_switches_the_texts_of_the_calling_screen()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        try
        {
            Menu.ChangeLanguageCommand.Execute(null);
            await KioskApp.Wait(200);
            var languageVM = Assert.IsType<ChangeLanguageViewModel>(mainVM.DialogView);
            Assert.Single(window.GetVisualDescendants().OfType<ChangeLanguageView>());

            languageVM.SelectLanguageCommand.Execute("FRENCH");
            await KioskApp.Wait(500);
            Assert.False(mainVM.DialogVisible);
            // The welcome text is compared as the kiosk spells it.
            Assert.Equal("BEINVENU!", Menu.WelcomeText);

            // Any value other than the three languages selects English.
            Menu.ChangeLanguageCommand.Execute(null);
            await KioskApp.Wait(200);
            languageVM.SelectLanguageCommand.Execute("KLINGON");
            await KioskApp.Wait(500);
            Assert.Equal("WELCOME!", Menu.WelcomeText);
        }
        finally
        {
            await Home(mainVM);
        }
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Screen_saver_shows_the_adverts_of_the_database_and_leaves_on_touch(bool fullScreen)
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        var screenSaverVM = App.Current.IoC.GetService<ScreenSaverViewModel>();
        // A 1x1 PNG.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
        using (var db = new EFDBContext())
        {
            // The advert finds its image through DataFileGuid matching this DataFile's Id.
            db.DataFiles.Add(new DataFile { Id = "customer-ad", Data = png, Created = DateTime.Now, LastAccessed = DateTime.Now });
            // Id -1 puts it ahead of any advert already stored, so it is the first one shown.
            db.Advertisements.Add(new Advertisement { Id = -1, AdvertisementType = AdvertisementTypes.Screensaver, ScreenSaver = true, FullScreen = fullScreen, Title = "Ad", Description = "Test", DataFileGuid = "customer-ad", LastUpdatedUtc = DateTime.UtcNow });
            db.SaveChanges();
        }
        try
        {
            // Releasing F9 starts the screen saver at once, without the hour-long timeout that
            // KioskApp configures.
            mainVM.KeyUpHandler(Avalonia.Input.Key.F9);
            await KioskApp.Wait(1000);
            Assert.Same(screenSaverVM, mainVM.CurrentView);
            Assert.Single(window.GetVisualDescendants().OfType<ScreenSaverView>());
            // Without adverts a default slide fills the screen; the advert shows as an image.
            Assert.True(screenSaverVM.AdImageVisible);
            Assert.False(screenSaverVM.FullAdImageVisible);
            Assert.NotNull(screenSaverVM.AdImage);
            // A full-screen advert with text shows its own image, at full size, under the text.
            if (fullScreen)
            {
                Assert.Same(screenSaverVM.FullAdImage, screenSaverVM.AdImage);
                // The full-screen case expects an image width of 800.
                Assert.Equal(800, screenSaverVM.AdImageWidth);
            }

            // Stopping the screen saver, as a touch does, returns to the main menu.
            screenSaverVM.StopCommand.Execute(null);
            await KioskApp.Wait(500);
            Assert.Same(Menu, mainVM.CurrentView);
        }
        finally
        {
            using (var db = new EFDBContext())
            {
                // Removes the advert and its file by the shared "customer-ad" key, so the other
                // theory case and later tests start without them.
                db.Advertisements.RemoveRange(db.Advertisements.Where(x => x.DataFileGuid == "customer-ad"));
                db.DataFiles.RemoveRange(db.DataFiles.Where(x => x.Id == "customer-ad"));
                db.SaveChanges();
            }
            await Home(mainVM);
        }
    }

    [AvaloniaFact]
    public async Task Par_counts_only_the_sales_of_its_own_slot()
    {
        await KioskApp.Started();
        var filled = DateTime.UtcNow;
        using (var db = new EFDBContext())
        {
            // "110" ends in "10" but belongs to another slot; only the sale of "10" may count.
            foreach (var barcode in new[] { "10", "110" })
                db.Sales.Add(new Sale { TransactionDate = DateTime.Now, SaleItems = [new SaleItem { ScannedBarcode = barcode, Quantity = 1 }] });
            db.SaveChanges();
        }

        var status = new PlanogramSlot { SlotNum = 10, Par = 2, FillDate = filled }.CheckInventory();
        // One of a par of 2 sold leaves 1 to fill, so the slot is not out of stock.
        Assert.Equal(1, status.ToFillValue);
        Assert.False(status.OutOfStock);
    }
}
