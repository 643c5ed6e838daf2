/*
 * Checks the kiosk that KioskApp.Started brings up headless, reading the static services on App
 * and the view models in its container. One group confirms start-up: a seeded database and
 * configuration, a reachable board device, the other services, the language table, and the log's
 * serial number. Another confirms that each listed view model resolves to one shared instance. The
 * rest drive the main window: the main menu shown through its view, dialogs that lie over it until
 * a time-out of at least two seconds, function-key shortcuts, screen-saver adverts, and language
 * reseeding. The adverts one test adds are deleted in its finally block.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Bririlix;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.ViewModels;
using Bririlix.Views;
using DeviceService.Devices;
using Microsoft.Extensions.DependencyInjection;
using NLog;

public class StartupTests
{
    [AvaloniaFact]
    public async Task Init_brings_up_every_service()
    {
        await KioskApp.Started();

        // Database and configuration come first; the fresh database holds the defaults.
        using (var db = new EFDBContext())
            Assert.NotEmpty(db.Settings.ToList());
        Assert.NotNull(App.VentureConfig);

        // The UCB device is registered and started: the monitor reaches the simulator.
        Assert.True(App.DeviceService.GetDevice<iUCB>().Available);
        Assert.NotNull(App.UCBMonitorService);
        Assert.NotNull(App.MiddlewareService);
        Assert.NotNull(App.ShoppingCartService);

        // The language service was started: its table was seeded.
        Assert.Equal("WELCOME!", App.LanguageService.GetValue(LanguageEntry.WELCOME, true));
        using (var db = new EFDBContext())
            Assert.NotEmpty(db.Languages.ToList());

        // The log serial number joins the configured name and the MAC address.
        Assert.Equal(App.VentureConfig.Name + "_" + App.DeviceService.GetMacAddress(),
            LogManager.Configuration.Variables["serialNumber"].Render(LogEventInfo.CreateNullEvent()));
    }

    [AvaloniaFact]
    public async Task ConfigureServicesAndModels_builds_every_registered_view_model()
    {
        await KioskApp.Started();

        var types = new[]
        {
            typeof(MainWindowViewModel), typeof(MainMenuViewModel), typeof(ShowProductViewModel), typeof(ShoppingCartViewModel),
            typeof(AllProductsViewModel), typeof(ScreenSaverViewModel), typeof(OperatorMenuViewModel), typeof(UCBConsoleViewModel),
            typeof(ManagePlanogramViewModel), typeof(ResolveConflictsViewModel), typeof(GeneralDialogViewModel),
            typeof(ProcessingDialogViewModel), typeof(SettingsDialogViewModel), typeof(PriceChangeDialogViewModel),
            typeof(UCBEventsViewModel), typeof(EventMessageViewModel), typeof(ChangeLanguageViewModel), typeof(PaymentDialogViewModel),
            typeof(UCBHubViewModel), typeof(MotorCouplingViewModel), typeof(DropSensorViewModel), typeof(DexExportViewModel),
            typeof(LockoutManagerViewModel), typeof(TemperatureManagerViewModel), typeof(SettingsViewModel), typeof(ImportContentViewModel)
        };

        foreach (var type in types)
        {
            // Each type must resolve to an iViewModel. A second resolve must return the very same
            // instance, so each is shared rather than built anew.
            var vm = App.Current.IoC.GetService(type);
            Assert.IsAssignableFrom<iViewModel>(vm);
            Assert.Same(vm, App.Current.IoC.GetService(type));
        }
    }

    [AvaloniaFact]
    public async Task Main_window_shows_the_main_menu_and_a_dialog_over_it_until_its_timeout()
    {
        var window = await KioskApp.Started();
        // The window's DataContext is the view model holding the current view and dialog.
        var mainVM = (MainWindowViewModel)window.DataContext;
        var menuVM = App.Current.IoC.GetService<MainMenuViewModel>();

        // The ViewLocator builds the main menu's view, with the view model as its DataContext.
        Assert.Same(menuVM, mainVM.CurrentView);
        var menu = window.GetVisualDescendants().OfType<MainMenuView>().Single();
        Assert.Same(menuVM, menu.DataContext);
        Assert.Equal("WELCOME!", menuVM.WelcomeText);

        // A dialog sent with ShowDialog lies over the menu and closes after its time-out.
        menuVM.ShowDialog("Hello", 2000);
        // The wait lets the dialog view enter the visual tree before it is looked up.
        await KioskApp.Wait(200);
        Assert.True(mainVM.DialogVisible);
        var dialog = window.GetVisualDescendants().OfType<GeneralDialogView>().Single();
        Assert.True(dialog.IsEffectivelyVisible);
        Assert.Equal("Hello", ((GeneralDialogViewModel)dialog.DataContext).Message);

        // 2500 passes the 2000 time-out, and the extra 100 lets the close take effect before the
        // checks.
        await KioskApp.Wait(2500);
        await KioskApp.Wait(100);
        // Closing clears both DialogVisible and DialogView, removes the view, and leaves the main
        // menu in place.
        Assert.False(mainVM.DialogVisible);
        Assert.Null(mainVM.DialogView);
        Assert.Empty(window.GetVisualDescendants().OfType<GeneralDialogView>());
        Assert.Same(menuVM, mainVM.CurrentView);
    }

    [AvaloniaFact]
    public async Task A_dialog_time_out_below_two_seconds_is_raised_to_two_seconds()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;

        // Asked for 500, the dialog is still up at 1200, and gone by 2600, just past two seconds.
        App.Current.IoC.GetService<MainMenuViewModel>().ShowDialog("Short", 500);
        await KioskApp.Wait(1200);
        Assert.True(mainVM.DialogVisible);

        await KioskApp.Wait(1300);
        await KioskApp.Wait(100);
        Assert.False(mainVM.DialogVisible);
    }

    [AvaloniaFact]
    public async Task Window_hotkeys_open_screens_and_toggle_cursor_and_topmost()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        var menuVM = App.Current.IoC.GetService<MainMenuViewModel>();

        // Keys reach the headless window as released physical keys: F10 opens the operator menu,
        // and F9 the screen saver.
        window.KeyReleaseQwerty(PhysicalKey.F10, RawInputModifiers.None);
        await KioskApp.Wait(300);
        Assert.IsType<OperatorMenuViewModel>(mainVM.CurrentView);

        window.KeyReleaseQwerty(PhysicalKey.F9, RawInputModifiers.None);
        await KioskApp.Wait(300);
        Assert.IsType<ScreenSaverViewModel>(mainVM.CurrentView);

        // F7 swaps MainCursor for another instance, and a second F7 brings back the first.
        var cursor = mainVM.MainCursor;
        window.KeyReleaseQwerty(PhysicalKey.F7, RawInputModifiers.None);
        Assert.NotSame(cursor, mainVM.MainCursor);
        window.KeyReleaseQwerty(PhysicalKey.F7, RawInputModifiers.None);
        Assert.Same(cursor, mainVM.MainCursor);

        // F11 flips the window's Topmost from the view model's starting value, and a second F11
        // flips it back.
        bool topmost = mainVM.MainTopMost;
        window.KeyReleaseQwerty(PhysicalKey.F11, RawInputModifiers.None);
        Assert.Equal(!topmost, window.Topmost);
        window.KeyReleaseQwerty(PhysicalKey.F11, RawInputModifiers.None);
        Assert.Equal(topmost, window.Topmost);

        // Puts the main menu back for the tests that follow.
        menuVM.ChangeView(menuVM);
        await KioskApp.Wait(300);
        Assert.Same(menuVM, mainVM.CurrentView);
    }

    [AvaloniaFact]
    public async Task Screen_saver_shows_flagged_adverts_with_their_text_and_steps_on_a_swipe()
    {
        var window = await KioskApp.Started();
        var mainVM = (MainWindowViewModel)window.DataContext;
        var screenSaverVM = App.Current.IoC.GetService<ScreenSaverViewModel>();
        // The decoded bytes become the one data file that all three adverts point to.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
        using (var db = new EFDBContext())
        {
            db.DataFiles.Add(new DataFile { Id = "startup-ad", Data = png, Created = DateTime.Now, LastAccessed = DateTime.Now });
            // Stored ahead of any other advert; the first is not flagged for the screen saver.
            foreach (var (id, flagged, title) in new[] { (-3, false, "Hidden"), (-2, true, "First"), (-1, true, "Second") })
                db.Advertisements.Add(new Advertisement { Id = id, AdvertisementType = AdvertisementTypes.Screensaver, ScreenSaver = flagged, Title = title, Description = "Text", DataFileGuid = "startup-ad", LastUpdatedUtc = DateTime.UtcNow });
            db.SaveChanges();
        }
        try
        {
            mainVM.KeyUpHandler(Avalonia.Input.Key.F9);
            // Title and description show upper-cased, so First appears as FIRST and Text as TEXT.
            // The unflagged Hidden is skipped.
            await KioskApp.Until(() => screenSaverVM.AdTitle == "FIRST", 3, () => screenSaverVM.AdTitle);
            Assert.Equal("TEXT", screenSaverVM.AdDescription);

            // A swipe while the video window exists shows the next advert at once.
            Program.VideoViewer ??= new VideoViewer();
            await KioskApp.Wait(300);
            // Right is the key used as the swipe.
            mainVM.KeyUpHandler(Avalonia.Input.Key.Right);
            await KioskApp.Until(() => screenSaverVM.AdTitle == "SECOND", 3, () => screenSaverVM.AdTitle);
        }
        finally
        {
            // The screen saver is stopped and given time before its adverts and their data file
            // are deleted.
            screenSaverVM.StopCommand.Execute(null);
            await KioskApp.Wait(500);
            using (var db = new EFDBContext())
            {
                db.Advertisements.RemoveRange(db.Advertisements.Where(x => x.DataFileGuid == "startup-ad"));
                db.DataFiles.RemoveRange(db.DataFiles.Where(x => x.Id == "startup-ad"));
                db.SaveChanges();
            }
        }
    }

    [AvaloniaFact]
    public async Task Language_service_reseeds_its_defaults_after_a_stop_and_a_reset()
    {
        await KioskApp.Started();

        // Stop, reset and start run in that order. The WELCOME! value read afterwards and the
        // non-empty table show the defaults were written again.
        App.LanguageService.Stop();
        App.LanguageService.ResetLanguages();
        App.LanguageService.Start();
        Assert.Equal("WELCOME!", App.LanguageService.GetValue(LanguageEntry.WELCOME, true));
        using (var db = new EFDBContext())
            Assert.NotEmpty(db.Languages.ToList());
    }
}
