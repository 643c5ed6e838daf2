// Operator jobs (issue 8) through the view models as App wires them, on the shared headless kiosk
// (KioskApp: fresh database, board simulator); the sync test adds the portal stand-in on loopback.
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Bririlix;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.ViewModels;
using Bririlix.Views;
using Microsoft.Extensions.DependencyInjection;
using MiddlewareService;
using Newtonsoft.Json;

/// <summary>
/// Tests that open the operator menu through OpenMenu end with Leave, so the next test starts from
/// the main menu. Rows a test adds sit in try/finally blocks and are reset or removed even when an
/// assert fails.
/// </summary>
public class OperatorJobTests
{
    /// <summary>
    /// The keypad code that every admin-gated step types. OpenMenu writes it as the AdminPassword
    /// setting first, so the tests do not rely on whatever password the database held.
    /// </summary>
    private const string ADMIN = "4321";

    /// <summary>
    /// Resolved from the container on every access. The tests read its CurrentView and DialogView
    /// to tell which screen and which dialog are showing.
    /// </summary>
    private static MainWindowViewModel Main => App.Current.IoC.GetService<MainWindowViewModel>();

    [AvaloniaFact]
    public async Task Door_open_shows_the_operator_menu_and_door_close_leaves_it()
    {
        var window = await KioskApp.Started();
        // The door messages below are sent only after the monitor reports both DoorStateEnable and
        // DoorStateReady.
        await KioskApp.Until(() => App.UCBMonitorService.DoorStateEnable && App.UCBMonitorService.DoorStateReady, 60);

        KioskApp.Board.Send("door open");
        await KioskApp.Until(() => Main.CurrentView is OperatorMenuViewModel);
        // The short wait lets the view for the new view model be built before the visual tree is
        // searched for exactly one OperatorMenuView.
        await KioskApp.Wait(200);
        Assert.Single(window.GetVisualDescendants().OfType<OperatorMenuView>());

        KioskApp.Board.Send("door close");
        await KioskApp.Until(() => Main.CurrentView is MainMenuViewModel);
    }

    [AvaloniaFact]
    public async Task Admin_keypad_refuses_a_wrong_password_and_opens_the_function_with_the_right_one()
    {
        var menu = await OpenMenu();

        // Settings is admin-gated, so the command shows the keypad, which Enter asserts. "1111"
        // does not match ADMIN, so the keypad closes and a refusal dialog takes its place.
        menu.ShowSettingsCommand.Execute(null);
        Enter(menu, "1111");
        Assert.False(menu.AdminKeypadVisible);
        var refused = Assert.IsType<GeneralDialogViewModel>(Main.DialogView);
        Assert.Equal("Incorrect Administrator Password Entered!", refused.Message);

        // A second attempt with the right code replaces the refusal with the settings dialog.
        menu.ShowSettingsCommand.Execute(null);
        Enter(menu, ADMIN);
        Assert.IsType<SettingsDialogViewModel>(Main.DialogView);

        // Once entered, the other functions open without the keypad.
        menu.CloseDialog();
        menu.ManagePOGCommand.Execute(null);
        Assert.False(menu.AdminKeypadVisible);
        await KioskApp.Until(() => Main.CurrentView is ManagePlanogramViewModel);
        await Leave();
    }

    [AvaloniaFact]
    public async Task Sync_content_fills_products_planogram_and_adverts_from_the_portal()
    {
        // The portal serves products.json, planogram.json and advertisements.json from this
        // folder. Beside them is a Media folder holding the advert's video, named after its Guid.
        var store = Directory.CreateTempSubdirectory("operator-portal-").FullName;
        var video = Guid.NewGuid();
        Directory.CreateDirectory(Path.Combine(store, "Media"));
        File.WriteAllBytes(Path.Combine(store, "Media", $"{video}.mp4"), [1, 2, 3]);
        Write(store, "products.json", new[] { new ProductDTO { Id = 901, Code = "SYNC-1", Name = "Synced chips", Price = 1.75m } });
        // The planogram puts product SYNC-1 in slot 210 with par 4. The check below expects that
        // row to arrive as an inactive slot row.
        Write(store, "planogram.json", new PlanogramDTO { Created = DateTime.UtcNow, LastUpdated = DateTime.UtcNow, Slots = [new PlanogramSlotDTO { SlotNum = 210, ProductCode = "SYNC-1", Par = 4 }] });
        Write(store, "advertisements.json", new[] { new AdvertisementDTO { Id = 901, PlacementType = (int)AdvertisementTypes.CarouselVideo, Title = "Synced ad", DataFileGuid = video, Filename = $"{video}.mp4", MimeType = "video/mp4", LastUpdated = DateTime.UtcNow } });

        // Port 0: the system picks a free loopback port, which Urls gives back once started.
        var portal = PortalStandIn.Program.Build(["--urls", "http://127.0.0.1:0", "--store", store, "--api-key", "operator-key", "--Logging:LogLevel:Default=Warning"]);
        await portal.StartAsync();
        var uri = portal.Urls.Single();
        try
        {
            var menu = await OpenMenu();
            // The address and the key are written to settings before the service is started. The
            // key matches the --api-key passed to the portal.
            App.VentureConfig.UpdateOrAddSetting("MiddlewareUri", uri);
            App.VentureConfig.UpdateOrAddSetting("MiddlewareAPIKey", "operator-key");
            App.MiddlewareService.Start();
            // Both conditions must hold before the sync runs. The products text is the two words
            // on separate lines, joined with the platform's newline.
            await KioskApp.Until(() => App.MiddlewareService.Online && menu.GetProductsText == "SYNC" + Environment.NewLine + "CONTENT");

            menu.GetMediaAndProductsCommand.Execute(null);
            // Right after OpenMenu, whose F10 resets admin access, the sync runs with the keypad
            // still hidden, so it needs no code.
            Assert.False(menu.AdminKeypadVisible);
            await KioskApp.Until(() =>
            {
                // A new context per poll, so each check reads whatever the sync has saved by then.
                using var db = new EFDBContext();
                // Rows are filtered by code in the query, and the price is compared in memory
                // after AsEnumerable. All three tables must hold the synced data within a wait of
                // up to 30.
                return db.Products.Where(p => p.Code == "SYNC-1").AsEnumerable().Any(p => p.Price == 1.75m)
                    && db.PlanogramSlots.Any(s => s.SlotNum == 210 && !s.Active && s.ProductCode == "SYNC-1")
                    && db.Advertisements.Any(a => a.Id == 901);
            }, 30);
        }
        finally
        {
            // The key is cleared and the service restarted with it. ClearPending then drops the
            // inactive slot-210 row that the sync added.
            App.VentureConfig.UpdateOrAddSetting("MiddlewareAPIKey", string.Empty);
            App.MiddlewareService.Start();
            await portal.StopAsync();
            await portal.DisposeAsync();
            Directory.Delete(store, true);
            ClearPending();
        }
        await Leave();
    }

    [AvaloniaFact]
    public async Task Settings_save_is_read_back_and_non_numeric_passwords_are_refused()
    {
        var menu = await OpenMenu();
        // The current fee and name are kept so the end of the test can write them back through the
        // settings.
        int fee = App.VentureConfig.TieredPricingFee;
        string name = App.VentureConfig.Name;
        menu.ShowSettingsCommand.Execute(null);
        Enter(menu, ADMIN);
        var settings = Assert.IsType<SettingsDialogViewModel>(Main.DialogView);
        // The dialog opens holding the stored admin password, which OpenMenu set to ADMIN.
        Assert.Equal(ADMIN, settings.AdminPassword);

        // Letter passwords refuse the save as a whole: the refusal dialog appears, and the name
        // set alongside them is not in the database afterwards.
        settings.EquipmentName = "REFUSED";
        settings.GeneralPassword = "abcd";
        settings.AdminPassword = "wxyz";
        settings.SaveCommand.Execute(null);
        await KioskApp.Wait(300);
        Assert.Equal("Passwords MUST be numbers only!", Assert.IsType<GeneralDialogViewModel>(Main.DialogView).Message);
        Assert.NotEqual("REFUSED", new BririlixConfiguration().LoadFromDB().Name);

        // Opening settings again needs no keypad, since admin access from the first Enter still
        // holds.
        menu.ShowSettingsCommand.Execute(null);
        settings = Assert.IsType<SettingsDialogViewModel>(Main.DialogView);
        settings.EquipmentName = "OPERATOR-TEST";
        // CreditPricing is entered as text and read back from the database as the integer
        // TieredPricingFee, 25. The admin password, untouched this time, stays ADMIN.
        settings.CreditPricing = "25";
        settings.SaveCommand.Execute(null);
        await KioskApp.Until(() => new BririlixConfiguration().LoadFromDB().Name == "OPERATOR-TEST");
        Assert.Equal(25, new BririlixConfiguration().LoadFromDB().TieredPricingFee);
        Assert.Equal(ADMIN, new BririlixConfiguration().LoadFromDB().AdminPassword);

        // Writes back the fee and name captured at the start, so later tests see the original
        // configuration.
        App.VentureConfig.UpdateOrAddSetting("TieredPricingFee", fee.ToString());
        App.VentureConfig.UpdateOrAddSetting("Name", name);
        await KioskApp.Wait(1500);
        await Leave();
    }

    [AvaloniaFact]
    public async Task A_price_change_for_a_tray_reaches_the_board()
    {
        var planogram = await OpenPlanogram();
        // Pages right until a tile on screen holds slot 201.
        while (!planogram.Selections.Any(s => s.CurrentSelection?.SlotNum == 201))
            planogram.RightCommand.Execute(null);
        // Slot 101 lies outside the changed slots. Its price is kept here to show afterwards that
        // it was left alone.
        decimal before = App.UCBMonitorService.GetPrice("101").Amount;

        planogram.Selections.Single(s => s.CurrentSelection?.SlotNum == 201).PriceChangeCommand.Execute(null);
        var dialog = Assert.IsType<PriceChangeDialogViewModel>(Main.DialogView);
        // Price mode "1" is chosen before typing. The asserts after saving show the new price on
        // every slot from 201 to 209.
        dialog.SetPriceModeCommand.Execute("1");
        // The keys shift in from the cents: 1 gives 0.01, 7 gives 0.17, and 5 gives 1.75. The
        // value is shown in the current culture's currency format.
        foreach (var key in new[] { "1", "7", "5" })
            dialog.KeypadEntryCommand.Execute(key);
        Assert.Equal(1.75m.ToString("c"), dialog.CurrentPrice);
        dialog.SubmitCommand.Execute(null);
        // Submitting the dialog counts one change on the planogram screen before any save.
        Assert.Equal(1, planogram.PricesChanged);

        planogram.SavePricesCommand.Execute(null);
        // Waits up to 30 on slot 209, then checks 201. The null-conditional lets the wait run
        // while 209 has no price yet.
        await KioskApp.Until(() => App.UCBMonitorService.GetPrice("209")?.Amount == 1.75m, 30);
        Assert.Equal(1.75m, App.UCBMonitorService.GetPrice("201").Amount);
        Assert.Equal(before, App.UCBMonitorService.GetPrice("101").Amount);

        // Before restoring, waits until the screen's board load has completed and nothing is
        // loading. The third argument composes pagination, load status, and any dialog's message
        // or type name.
        await KioskApp.Until(() => planogram.UcbLoadCompleted && !planogram.LoadingDisplay, 60,
            () => $"{planogram.PaginationText} / {planogram.LoadStatusText} / {(Main.DialogView as GeneralDialogViewModel)?.Message ?? Main.DialogView?.GetType().Name}");
        // Sends 150 for each slot 201 to 209 through the simulator, then calls
        // ResetUCBPricing(false, true) on the screen.
        for (int slot = 201; slot <= 209; slot++)
            KioskApp.Board.Send($"price {slot} 150");
        planogram.ResetUCBPricing(false, true);
        await Leave();
    }

    [AvaloniaFact]
    public async Task Applying_the_pending_planogram_makes_it_current()
    {
        // Slot 205 gets a pending row for POG-APPLY with par 6, beside its active row.
        await AddPending((205, "POG-APPLY", 6));
        try
        {
            var planogram = await OpenPlanogram();
            Assert.True(planogram.ApplyPogVisibility);

            planogram.ApplyPOGCommand.Execute(null);
            // After applying, slot 205 must have exactly one row: a single active row carrying the
            // pending code and par.
            await KioskApp.Until(() => Slots(205).Count == 1 && Slots(205)[0].ProductCode == "POG-APPLY");
            Assert.True(Slots(205)[0].Active);
            Assert.Equal(6, Slots(205)[0].Par);
            await KioskApp.Until(() => planogram.ApplyPOGEnable && !planogram.ApplyPogVisibility, 30);
        }
        finally
        {
            // Restore also clears pending rows, so slot 205 is reset even if applying never ran.
            Restore(205);
        }
        await Leave();
    }

    [AvaloniaFact]
    public async Task Resolve_conflicts_accepts_one_change_and_rejects_the_other()
    {
        // Two pending rows give two conflicts, one per page, with 206 shown first.
        await AddPending((206, "POG-ACCEPT", 3), (207, "POG-REJECT", 4));
        try
        {
            var planogram = await OpenPlanogram();
            Assert.True(planogram.ConflictsVisibility);
            planogram.ViewPOGConflictsCommand.Execute(null);
            await KioskApp.Until(() => Main.CurrentView is ResolveConflictsViewModel);
            var conflicts = (ResolveConflictsViewModel)Main.CurrentView;

            Assert.Equal("PAGE 1 OF 2", conflicts.PaginationText);
            Assert.Equal(206, conflicts.CurrentConflict.PendingSelection.SlotNum);
            // Accepting moves straight on to the next conflict, 207.
            conflicts.AcceptCommand.Execute(null);
            Assert.Equal(207, conflicts.CurrentConflict.PendingSelection.SlotNum);
            conflicts.RejectCommand.Execute(null);

            // The last decision saves the changes and goes back to manage planogram.
            await KioskApp.Until(() => Main.CurrentView is ManagePlanogramViewModel);
            Assert.Equal("POG-ACCEPT", Assert.Single(Slots(206)).ProductCode);
            Assert.Equal(3, Slots(206)[0].Par);
            // The rejected slot keeps its active row, whose code is the SELECTION_207 that Restore
            // also writes. Both slots end with active rows only.
            Assert.Equal("SELECTION_207", Assert.Single(Slots(207)).ProductCode);
            Assert.All(Slots(206).Concat(Slots(207)), s => Assert.True(s.Active));
        }
        finally
        {
            Restore(206, 207);
        }
        await Leave();
    }

    [AvaloniaFact]
    public async Task Price_entry_shifts_digits_in_from_the_cents_and_refuses_prices_off_the_five_cent_step()
    {
        await KioskApp.Started();
        // A tile built by hand rather than from the planogram: slot 123 with a product priced at
        // 2.
        var tile = new Bririlix.Models.SelectionModel(App.LanguageService) { CurrentSelection = new PlanogramSlot { SlotNum = 123 }, CurrentProduct = new Product { Price = 2m } };
        tile.PriceChangeCommand.Execute(null);
        var dialog = Assert.IsType<PriceChangeDialogViewModel>(Main.DialogView);
        Assert.Equal("ALL OF TRAY 2", dialog.SetTrayText);

        // Digits shift in from the cents, and DELETE drops the last one. 1 gives 0.01, 2 gives
        // 0.12, 3 gives 1.23, DELETE gives 0.12, and 5 gives 1.25.
        foreach (var key in new[] { "1", "2", "3", "DELETE", "5" })
            dialog.KeypadEntryCommand.Execute(key);
        Assert.Equal(1.25m.ToString("c"), dialog.CurrentPrice);
        // Four nines give 12.59, 125.99, 1259.99 and then 2599.99. The asserted value shows that
        // only the last six digits are kept.
        foreach (var key in new[] { "9", "9", "9", "9" })
            dialog.KeypadEntryCommand.Execute(key);
        Assert.Equal(2599.99m.ToString("c"), dialog.CurrentPrice);

        // 2599.99 is not a multiple of 0.05, so submitting writes the warning into the price text
        // and the dialog stays open.
        dialog.SubmitCommand.Execute(null);
        Assert.Equal("!! PRICE MUST BE WITHIN $0.05 !!", dialog.CurrentPrice);
        Assert.Same(dialog, Main.DialogView);
        // CLEAR brings the entry back to zero, and Cancel then closes the dialog.
        dialog.KeypadEntryCommand.Execute("CLEAR");
        Assert.Equal(0m.ToString("c"), dialog.CurrentPrice);
        dialog.CancelCommand.Execute(null);
        await KioskApp.Wait(200);

        // A slot number that maps to no machine row gets an error instead of the dialog.
        new Bririlix.Models.SelectionModel(App.LanguageService) { CurrentSelection = new PlanogramSlot { SlotNum = 99 } }.PriceChangeCommand.Execute(null);
        Assert.StartsWith("Unable to set price.", Assert.IsType<GeneralDialogViewModel>(Main.DialogView).Message);
        // The error dialog is the container's GeneralDialogViewModel, closed directly because no
        // operator menu is open.
        App.Current.IoC.GetService<GeneralDialogViewModel>().CloseDialog();
        await KioskApp.Wait(200);
    }

    [Fact]
    public void Unsupported_files_cannot_be_selected_for_import()
    {
        // The items are built directly, with paths that need not exist.
        var movie = new FileListItem(FileItemType.MOVIE, "clip.mp4", "/media/usbDrive/clip.mp4");
        var other = new FileListItem(FileItemType.NOT_SUPPORTED, "notes.txt", "/media/usbDrive/notes.txt");

        // A movie item turns on when selected; a NOT_SUPPORTED item stays unselected.
        movie.SelectCommand.Execute(null);
        other.SelectCommand.Execute(null);
        Assert.True(movie.Selected);
        Assert.False(other.Selected);

        // After SetSelected(true) on the unsupported item and a second select on the movie,
        // neither item is selected; the movie has toggled back off.
        other.SetSelected(true);
        movie.SelectCommand.Execute(null);
        Assert.False(other.Selected);
        Assert.False(movie.Selected);
    }

    [AvaloniaFact]
    public async Task A_selection_price_skips_a_pending_slot_with_no_current_selection()
    {
        // Called with no slots, AddPending only turns off auto-accept and clears pending rows. Its
        // wait over an empty list is met at once.
        await AddPending();
        using (var db = new EFDBContext())
        {
            // Slot 211 gets only a pending row, with no active row for the same slot.
            db.PlanogramSlots.Add(new PlanogramSlot { SlotNum = 211, ProductCode = "POG-NEW", Par = 2, Active = false, Created = DateTime.UtcNow, LastUpdated = DateTime.UtcNow });
            db.SaveChanges();
        }
        try
        {
            var planogram = await OpenPlanogram();
            // Nothing is asserted after SetPrice. The test passes if setting a price on slot 201
            // completes while that row is present.
            planogram.SetPrice(1.75m, 201);
        }
        finally
        {
            Restore(211);
        }
        await Leave();
    }

    [AvaloniaFact]
    public async Task Settings_refuse_a_letter_general_password_beside_a_numeric_admin_one()
    {
        var menu = await OpenMenu();
        menu.ShowSettingsCommand.Execute(null);
        Enter(menu, ADMIN);
        var dialog = Assert.IsType<SettingsDialogViewModel>(Main.DialogView);
        // Only the general password is letters; the admin password stays the numeric ADMIN, and
        // the save is still refused.
        dialog.GeneralPassword = "abcd";
        dialog.SaveCommand.Execute(null);
        await KioskApp.Wait(300);
        Assert.Equal("Passwords MUST be numbers only!", Assert.IsType<GeneralDialogViewModel>(Main.DialogView).Message);
        Assert.NotEqual("abcd", new BririlixConfiguration().LoadFromDB().Password);
        await KioskApp.Wait(1500);
        await Leave();
    }

    [AvaloniaFact]
    public async Task Dex_save_to_a_read_only_stick_reports_the_failure()
    {
        // The hub needs the keypad. The stick is then inserted, with the new temp folder and sdb1
        // passed to the script.
        var hub = await OpenHub();
        var files = Directory.CreateTempSubdirectory("stick-").FullName;
        Stick("insert", files, "sdb1");
        try
        {
            hub.DexExportCommand.Execute(null);
            await KioskApp.Until(() => Main.CurrentView is DexExportViewModel);
            var dex = (DexExportViewModel)Main.CurrentView;
            dex.LoadDexCommand.Execute(null);
            // Waits up to 30 until the loaded DEX text holds DXE*1*1, loading has stopped and the
            // buttons are enabled.
            await KioskApp.Until(() => dex.DexData.Contains("DXE*1*1") && !dex.LoadingVisible && dex.ButtonsEnabled, 30);
            dex.SaveDexCommand.Execute(null);
            await KioskApp.Until(() => dex.SaveDexVisible, 30);

            // The stick is remounted read-only after the save panel opened, so the write to it
            // fails. Run asserts that the remount exited with 0.
            Run("mount", "-o", "remount,ro", "/media/usbDrive");
            dex.SaveToDriveCommand.Execute(null);
            // The failure closes the save panel and raises the general dialog with the DEX error
            // text.
            await KioskApp.Until(() => !dex.SaveDexVisible && Main.DialogView is GeneralDialogViewModel, 30);
            Assert.Equal("An error was encountered while trying to save DEX", ((GeneralDialogViewModel)Main.DialogView).Message);
            dex.CancelCommand.Execute(null);
            await KioskApp.Until(() => Main.CurrentView is UCBHubViewModel);
        }
        finally
        {
            // Removed even when an assert fails, so later tests start without a stick.
            Stick("remove");
            Directory.Delete(files, true);
        }
        await Leave();
    }

    [AvaloniaFact]
    public async Task Import_from_a_stick_without_media_keeps_its_error_on_screen()
    {
        var files = Directory.CreateTempSubdirectory("stick-").FullName;
        // The stick holds only a text file and no media.
        File.WriteAllText(Path.Combine(files, "notes.txt"), "no media");
        await OpenMenu();
        Stick("insert", files, "sdb1");
        try
        {
            var import = App.Current.IoC.GetService<ImportContentViewModel>();
            import.ChangeView(import);
            await KioskApp.Until(() => Main.CurrentView is ImportContentViewModel);
            import.LoadFromUSBCommand.Execute(null);
            await KioskApp.Until(() => Main.DialogVisible && (Main.DialogView as GeneralDialogViewModel)?.Message == "Unable to load media!", 60);
            // The error must still be showing a second after it first appeared.
            await KioskApp.Wait(1000);
            Assert.True(Main.DialogVisible);
            Assert.Equal("Unable to load media!", Assert.IsType<GeneralDialogViewModel>(Main.DialogView).Message);
        }
        finally
        {
            Stick("remove");
            Directory.Delete(files, true);
        }
        await Leave();
    }

    /// <summary>
    /// F10 opens the operator menu from any screen (admin access reset); the admin password is ADMIN.
    /// </summary>
    private static async Task<OperatorMenuViewModel> OpenMenu()
    {
        await KioskApp.Started();
        // Written on every call, so the keypad code is ADMIN whatever an earlier test saved.
        App.VentureConfig.UpdateOrAddSetting("AdminPassword", ADMIN);
        // The handler is called on the view model directly, not through window input.
        Main.KeyUpHandler(Key.F10);
        await KioskApp.Until(() => Main.CurrentView is OperatorMenuViewModel);
        return (OperatorMenuViewModel)Main.CurrentView;
    }

    private static async Task<ManagePlanogramViewModel> OpenPlanogram()
    {
        var menu = await OpenMenu();
        menu.ManagePOGCommand.Execute(null);
        Enter(menu, ADMIN);
        await KioskApp.Until(() => Main.CurrentView is ManagePlanogramViewModel);
        var planogram = (ManagePlanogramViewModel)Main.CurrentView;
        // The screen is ready once its pagination text starts with ROW, allowing up to 60. The
        // third argument composes the same state text as the price test.
        await KioskApp.Until(() => planogram.PaginationText?.StartsWith("ROW") == true, 60,
            () => $"{planogram.PaginationText} / {planogram.LoadStatusText} / {(Main.DialogView as GeneralDialogViewModel)?.Message ?? Main.DialogView?.GetType().Name}");
        return planogram;
    }

    private static void Enter(OperatorMenuViewModel menu, string code)
    {
        // Fails when the command did not ask for a code, so callers use Enter only on gated
        // functions.
        Assert.True(menu.AdminKeypadVisible);
        foreach (char digit in code)
            menu.KeypadTextCommand.Execute(digit.ToString());
        // Each character is typed as its own keypad key before Enter submits them.
        menu.KeypadEnterCommand.Execute(null);
    }

    private static async Task Leave()
    {
        // Closes any dialog, leaves the operator menu, and waits for the main menu, so the next
        // test starts there.
        var menu = App.Current.IoC.GetService<OperatorMenuViewModel>();
        menu.CloseDialog();
        menu.ExitMenu();
        await KioskApp.Until(() => Main.CurrentView is MainMenuViewModel);
    }

    /// <summary>
    /// Pending (inactive) slots beside the board's active ones; changes are reviewed, not taken at load.
    /// </summary>
    private static async Task AddPending(params (int Slot, string Code, int Par)[] slots)
    {
        await KioskApp.Started();
        // Waits up to 60 until each requested slot has an active row, so the pending rows are
        // added beside loaded ones.
        await KioskApp.Until(() => slots.All(s => Slots(s.Slot).Any(x => x.Active)), 60);
        App.VentureConfig.UpdateOrAddSetting("AutoAcceptPlanogramChanges", "False");
        // Pending rows left by an earlier test are removed first, so only the rows added here are
        // pending.
        ClearPending();
        using var db = new EFDBContext();
        foreach (var (slot, code, par) in slots)
            db.PlanogramSlots.Add(new PlanogramSlot { SlotNum = slot, ProductCode = code, Par = par, Active = false, Created = DateTime.UtcNow, LastUpdated = DateTime.UtcNow });
        db.SaveChanges();
    }

    private static void ClearPending()
    {
        using var db = new EFDBContext();
        // Removes every inactive row in any slot, whichever test added it.
        db.PlanogramSlots.RemoveRange(db.PlanogramSlots.Where(s => !s.Active));
        db.SaveChanges();
    }

    private static void Restore(params int[] slots)
    {
        ClearPending();
        using var db = new EFDBContext();
        // After ClearPending, only active rows remain for these slots. Each gets the
        // SELECTION_<slot> code and par 0.
        foreach (var slot in db.PlanogramSlots.Where(s => slots.Contains(s.SlotNum)))
        {
            slot.ProductCode = $"SELECTION_{slot.SlotNum}";
            slot.Par = 0;
        }
        db.SaveChanges();
    }

    private static List<PlanogramSlot> Slots(int slot)
    {
        // A new context per call, so the list reflects what other contexts have saved.
        using var db = new EFDBContext();
        return db.PlanogramSlots.Where(s => s.SlotNum == slot).ToList();
    }

    private static async Task<UCBHubViewModel> OpenHub()
    {
        var menu = await OpenMenu();
        menu.UCBSetupCommand.Execute(null);
        Enter(menu, ADMIN);
        await KioskApp.Until(() => Main.CurrentView is UCBHubViewModel);
        return (UCBHubViewModel)Main.CurrentView;
    }

    /// <summary>
    /// The USB stick stand-in (stubs/UsbStick/usbstick.sh) on an image of these tests' own.
    /// </summary>
    private static void Stick(params string[] args)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries' folder until a folder holds the script.
        while (!File.Exists(Path.Combine(dir.FullName, "stubs/UsbStick/usbstick.sh")))
            dir = dir.Parent;
        // Set in this process's environment, which the started child process inherits.
        Environment.SetEnvironmentVariable("USBSTICK_IMG", Path.Combine(Path.GetTempPath(), "operator-tests-stick.img"));
        // Runs sh with the script path followed by the caller's arguments.
        Run(new[] { "sh", Path.Combine(dir.FullName, "stubs/UsbStick/usbstick.sh") }.Concat(args).ToArray());
    }

    private static void Run(params string[] args)
    {
        // With UseShellExecute off, args[0] is started directly. Each further argument goes
        // through ArgumentList as a single argument, with no quoting needed.
        var start = new System.Diagnostics.ProcessStartInfo(args[0]) { UseShellExecute = false };
        foreach (var arg in args.Skip(1))
            start.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(start);
        process.WaitForExit();
        // The calling step fails unless the process exits with 0.
        Assert.Equal(0, process.ExitCode);
    }

    private static void Write(string store, string name, object value) =>
        File.WriteAllText(Path.Combine(store, name), JsonConvert.SerializeObject(value));

    [AvaloniaFact]
    public async Task Saving_a_slot_whose_pending_row_comes_first_leaves_one_active_row_listed_by_number()
    {
        // With no slots given, this only turns off auto-accept and clears pending rows. The next
        // wait covers slot 208's active row.
        await AddPending();
        await KioskApp.Until(() => Slots(208).Any(x => x.Active), 60);
        using (var db = new EFDBContext())
        {
            // An id below the active row's, so the pending row is the first row of the slot.
            db.PlanogramSlots.Add(new PlanogramSlot { Id = -208, SlotNum = 208, ProductCode = "POG-FIRST", Par = 2, Active = false, Created = DateTime.UtcNow, LastUpdated = DateTime.UtcNow });
            db.SaveChanges();
        }
        try
        {
            // Works without the planogram screen: every pending row is accepted and then saved.
            var pending = PlanogramExtension.GetPendingSelections(App.LanguageService);
            pending.ForEach(x => x.Accept());
            pending.SavePlanogramChanges();

            // Accepting the pending row leaves one row for slot 208, active, with the pending
            // code.
            var slot = Assert.Single(Slots(208));
            Assert.True(slot.Active);
            Assert.Equal("POG-FIRST", slot.ProductCode);
            // GetSelections over that row yields exactly one selection, labelled Selection: 208.
            Assert.Equal("Selection: 208", Assert.Single(PlanogramExtension.GetSelections(Slots(208), App.LanguageService, App.VentureConfig.MachineMode)).CurrentSelectionID);
        }
        finally
        {
            Restore(208);
        }
    }

    [AvaloniaFact]
    public async Task Product_image_import_drops_local_images_the_list_lacks_and_a_missing_image_gets_a_placeholder()
    {
        await KioskApp.Started();
        var guid = Guid.NewGuid().ToString();
        var folder = Directory.CreateTempSubdirectory("operator-images-").FullName;
        // The file is named after the Guid that the DTO gives as DataFileGuid. Its three bytes are
        // what the check expects to find stored.
        var file = Path.Combine(folder, $"{guid}.png");
        File.WriteAllBytes(file, [1, 2, 3]);
        try
        {
            // A stale image for IMG-STALE is imported first, under its own data file id,
            // "stale-image".
            Assert.True(ProductImageExtension.ImportProductImage("stale-image", [9], "image/png", "IMG-STALE", "Thumbnail"));
            // The list holds only IMG-NEW. After this import, IMG-STALE's image and data file are
            // gone, and IMG-NEW's data file holds the bytes from the file.
            Assert.True(ProductImageExtension.ImportProductImages([new ProductImageDTO { ProductCode = "IMG-NEW", ImageType = "Thumbnail", MimeType = "image/png", DataFileGuid = guid, LastUpdated = DateTime.UtcNow }], [file]));
            using (var db = new EFDBContext())
            {
                Assert.False(db.ProductImages.Any(x => x.ProductCode == "IMG-STALE") || db.DataFiles.Any(x => x.Id == "stale-image"));
                var image = db.ProductImages.Single(x => x.ProductCode == "IMG-NEW");
                Assert.Equal([1, 2, 3], db.DataFiles.Single(x => x.Id == image.DataFileId).Data);
            }
            // No image exists for IMG-NONE, yet a non-null image comes back carrying that product
            // code.
            Assert.Equal("IMG-NONE", ProductImageExtension.GetProductImage("IMG-NONE", "Thumbnail")?.ProductCode);
        }
        finally
        {
            using (var db = new EFDBContext())
            {
                // Data files are found through the images that reference them, so they are removed
                // first. RemoveRange enumerates the query at once, while those images still exist.
                db.DataFiles.RemoveRange(db.DataFiles.Where(f => db.ProductImages.Any(x => x.DataFileId == f.Id && (x.ProductCode == "IMG-NEW" || x.ProductCode == "IMG-STALE"))));
                db.ProductImages.RemoveRange(db.ProductImages.Where(x => x.ProductCode == "IMG-NEW" || x.ProductCode == "IMG-STALE"));
                db.SaveChanges();
            }
            Directory.Delete(folder, true);
        }
    }

    [AvaloniaFact]
    public async Task Price_change_on_a_tile_without_a_selection_or_product_shows_an_error()
    {
        await KioskApp.Started();
        // One tile with no selection and one with a slot but no product. Each must raise the error
        // dialog, which is closed before the next tile.
        foreach (var tile in new[] { new Bririlix.Models.SelectionModel(App.LanguageService), new Bririlix.Models.SelectionModel(App.LanguageService) { CurrentSelection = new PlanogramSlot { SlotNum = 123 } } })
        {
            tile.PriceChangeCommand.Execute(null);
            Assert.StartsWith("Unable to set price.", Assert.IsType<GeneralDialogViewModel>(Main.DialogView).Message);
            App.Current.IoC.GetService<GeneralDialogViewModel>().CloseDialog();
            await KioskApp.Wait(200);
        }
    }
}
