/*
 * Drives the UCB setup screens end to end through the view models in the app's container, with the
 * board simulator answering, and checks each change by reading the setting back from the board.
 * Most tests open the hub with OpenHub, use Screen to wait until MainWindowViewModel.CurrentView
 * holds the expected view model, act through its commands, and end with Home. Board strips a raw
 * setting reply down to the bare value the asserts compare. Where a test needs chosen replies or
 * failures, FakeBoard stands in for the board service, and the view model under test is built
 * directly with it.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using Bririlix;
using Bririlix.Extensions;
using Bririlix.ViewModels;
using DeviceService.Devices;
using Microsoft.Extensions.DependencyInjection;

// The UCB setup jobs (issue 9), one test each, through the view models as App wires them, against the
// board simulator: the operator menu's UCB SETUP opens the hub, the hub opens each screen.
public class UCBSetupTests
{
    /// <summary>
    /// Resolves from App.Current.IoC, the container the running app uses, rather than building new
    /// view models.
    /// </summary>
    private static T VM<T>() => App.Current.IoC.GetService<T>();

    /// <summary>
    /// The value the board holds for a setting: the text after the last ';' of its read reply.
    /// </summary>
    private static string Board(string name)
    {
        // CR LF pairs are removed first so none trail the value. A reply of "a;b;45\r\n" gives
        // "45". With no ';' in the reply, LastIndexOf gives -1 and the whole reply is returned.
        var reply = App.UCBMonitorService.GetSettingElement(name).Replace("\r\n", string.Empty);
        return reply.Substring(reply.LastIndexOf(';') + 1);
    }

    private static async Task<T> Screen<T>(MainWindowViewModel main)
    {
        await KioskApp.Until(() => main.CurrentView is T);
        // Until polls the condition. The cast goes through object so the generic T can be
        // converted from CurrentView's static type.
        return (T)(object)main.CurrentView;
    }

    /// <summary>
    /// Back to the main menu, where the other test classes expect the kiosk.
    /// </summary>
    private static async Task Home(MainWindowViewModel main)
    {
        var menu = VM<MainMenuViewModel>();
        // The menu switches to itself through ChangeView, the same pattern OpenHub uses for the
        // operator menu.
        menu.ChangeView(menu);
        await Screen<MainMenuViewModel>(main);
    }

    /// <summary>
    /// Opens the hub as the operator does: operator menu, UCB SETUP, admin password on its keypad.
    /// </summary>
    private static async Task<(MainWindowViewModel, UCBHubViewModel)> OpenHub()
    {
        // Started returns the main window, and its DataContext is the main view model that holds
        // CurrentView and the dialog state.
        var main = (MainWindowViewModel)(await KioskApp.Started()).DataContext;
        var menu = VM<OperatorMenuViewModel>();
        menu.ChangeView(menu);
        // With admin access reset first, UCB SETUP is expected to show the admin keypad instead of
        // going straight to the hub, as the assert checks.
        menu.ResetAdminAccess();
        menu.UCBSetupCommand.Execute(null);
        Assert.True(menu.AdminKeypadVisible);
        // The password is typed from VentureConfig and confirmed with Enter, and only after that
        // does the hub appear.
        menu.KeypadTextCommand.Execute(App.VentureConfig.AdminPassword);
        menu.KeypadEnterCommand.Execute(null);
        menu.ResetAdminAccess();
        return (main, await Screen<UCBHubViewModel>(main));
    }

    [AvaloniaFact]
    public async Task Clock_save_reaches_the_board_clock()
    {
        var (main, hub) = await OpenHub();
        // The hub shows "Pending . . ." until the board has answered, so waiting past it means the
        // board values are loaded.
        await KioskApp.Until(() => hub.UCBTime != "Pending . . .");

        hub.SetClockCommand.Execute(null);
        Assert.True(hub.SetClockVisible);
        // The clock editor is synced before the one-year step back, so the saved time should be
        // about now minus a year.
        hub.SyncClockCommand.Execute(null);
        hub.SetClockParameterCommand.Execute("YEAR_DOWN");
        var expected = DateTime.Now.AddYears(-1);
        hub.SaveClockCommand.Execute(null);
        Assert.False(hub.SetClockVisible);

        // The board reports its clock as d/M/yyyy H:m, with no seconds and no leading zeros.
        var clock = DateTime.ParseExact(Board("set.ddmmyyyy"), "d/M/yyyy H:m", CultureInfo.InvariantCulture);
        // Two minutes of slack covers the missing seconds and the time between computing expected
        // and the save. The board's clock is the failure message.
        Assert.True(Math.Abs((clock - expected).TotalMinutes) < 2, clock.ToString(CultureInfo.InvariantCulture));

        // The board's clock back to now.
        hub.SetClockCommand.Execute(null);
        hub.SyncClockCommand.Execute(null);
        hub.SaveClockCommand.Execute(null);
        // Only the date part, before the space, is checked after the clock is set back to now.
        Assert.EndsWith(DateTime.Now.Year.ToString(), Board("set.ddmmyyyy").Split(' ')[0]);
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Bill_escrow_toggle_reaches_the_board()
    {
        var (main, hub) = await OpenHub();
        await KioskApp.Until(() => hub.UCBTime != "Pending . . .");
        // A board value of "1" counts as escrow on, and the hub's flag must agree before anything
        // is toggled.
        var before = Board("set.escrow") == "1";
        Assert.Equal(before, hub.BillEscrowEnabled);

        hub.BillEscrowToggleCommand.Execute(null);
        // Each toggle is awaited on the board itself. Two toggles leave the board as it was found.
        await KioskApp.Until(() => Board("set.escrow") == (before ? "0" : "1"));

        hub.BillEscrowToggleCommand.Execute(null);
        await KioskApp.Until(() => Board("set.escrow") == (before ? "1" : "0"));
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Dex_read_shows_the_board_dex()
    {
        var (main, hub) = await OpenHub();
        hub.DexExportCommand.Execute(null);
        var dex = await Screen<DexExportViewModel>(main);

        dex.LoadDexCommand.Execute(null);
        // Loading is done when the text holds the DXE*1*1 line, the loading indicator is gone and
        // the buttons are back. The 30 gives the read a longer limit.
        await KioskApp.Until(() => dex.DexData.Contains("DXE*1*1") && !dex.LoadingVisible && dex.ButtonsEnabled, 30);

        // The audit's time stamp (EA3) may have moved on by a minute.
        static IEnumerable<string> Lines(string text) =>
            text.Split('\n').Select(l => l.Trim('\r')).Where(l => l.Length > 0 && !l.StartsWith("EA3*"));
        // The board's DEX, read directly from the service, must match the screen line by line.
        Assert.Equal(Lines(App.UCBMonitorService.GetDex()), Lines(dex.DexData));

        dex.ClearDexCommand.Execute(null);
        Assert.Empty(dex.DexData);
        dex.CancelCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Drop_sensor_mode_for_a_row_is_saved_to_the_board_and_read_back()
    {
        var (main, hub) = await OpenHub();
        hub.DropSensorsCommand.Execute(null);
        var ds = await Screen<DropSensorViewModel>(main);
        // The list is ready once it has rows and the loading dialog has closed.
        await KioskApp.Until(() => ds.DropSensors.Count > 0 && !main.DialogVisible, 30);

        ds.DropSensors.First(x => x.Selection == "201").ChangeModeCommand.Execute(null);
        Assert.True(ds.SelectModeVisible);
        // Mode 4 applied with "2": the wait expects every selection starting with '2' at mode 4,
        // and the next assert expects those starting with '1' still at 0.
        ds.ModeSelectCommand.Execute("4");
        ds.ApplyToModeSelectCommand.Execute("2");
        ds.SaveCommand.Execute(null);
        await KioskApp.Until(() => !ds.SelectModeVisible && ds.DropSensors.Where(x => x.Selection.StartsWith('2')).All(x => x.DropSensorMode == 4));
        Assert.All(ds.DropSensors.Where(x => x.Selection.StartsWith('1')), x => Assert.Equal(0, x.DropSensorMode));

        // Save Changes writes to the board and returns to the hub. ds.205 is one of the row-2
        // selections.
        ds.SaveChangesCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        Assert.Equal("4", Board("ds.205"));

        hub.DropSensorsCommand.Execute(null);
        ds = await Screen<DropSensorViewModel>(main);
        await KioskApp.Until(() => ds.DropSensors.Count > 0 && !main.DialogVisible, 30);
        // On reopening, the counts come from the board: ten selections at mode 4 and ten at mode
        // 0.
        Assert.Equal(10, ds.Mode4Count);
        Assert.Equal(10, ds.Mode0Count);
        ds.CancelMainCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Machine_lockout_is_saved_to_the_board_read_back_and_deleted()
    {
        var (main, hub) = await OpenHub();
        hub.LockoutManagerCommand.Execute(null);
        var lm = await Screen<LockoutManagerViewModel>(main);
        await KioskApp.Until(() => !main.DialogVisible);
        Assert.Empty(lm.Lockouts);

        // Tuesdays 3:00 AM to Thursdays 3:00 PM.
        lm.AddNewCommand.Execute(null);
        // Start day "2" and end day "4" match LockoutDay.TUESDAYS and THURSDAYS in the read-back
        // below.
        lm.SelectTypeCommand.Execute("MACHINE");
        lm.NextCommand.Execute("TYPE");
        Assert.True(lm.DateTimePickerVisible);
        lm.StartDayCommand.Execute("2");
        lm.EndDayCommand.Execute("4");
        // Three increments take both hours to 3, which the read-back confirms. Toggling endAmPm
        // then makes the end 3 PM.
        for (int i = 0; i < 3; i++)
        {
            lm.IncrementCommand.Execute("startHour");
            lm.IncrementCommand.Execute("endHour");
        }
        lm.IncrementCommand.Execute("endAmPm");
        lm.SaveDateTimeCommand.Execute(null);
        await KioskApp.Until(() => !lm.DateTimePickerVisible && lm.Lockouts.Count == 1);

        lm.SaveChangesCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        // The board keeps the start in td.disable.0 and the end in td.enable.0, with hours in
        // 24-hour form: 3 PM is stored as 15.
        Assert.Equal("2,3,0,0", Board("td.disable.0"));
        Assert.Equal("4,15,0,12", Board("td.enable.0"));

        hub.LockoutManagerCommand.Execute(null);
        lm = await Screen<LockoutManagerViewModel>(main);
        await KioskApp.Until(() => !main.DialogVisible && lm.Lockouts.Count > 0);
        var lockout = Assert.Single(lm.Lockouts);
        // Read back, the hours return to 12-hour form with separate PM flags: Tuesdays 3 AM to
        // Thursdays 3 PM.
        Assert.Equal((LockoutType.MACHINE, LockoutDay.TUESDAYS, 3, false, LockoutDay.THURSDAYS, 3, true),
            (lockout.Type, lockout.StartDay, lockout.StartHour, lockout.StartPM, lockout.EndDay, lockout.EndHour, lockout.EndPM));

        lm.DeleteLockoutCommand.Execute(lockout);
        Assert.Empty(lm.Lockouts);
        lm.SaveChangesCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        // After the delete is saved, slot 0 holds "1,0,0,0" again.
        Assert.Equal("1,0,0,0", Board("td.disable.0"));
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Selection_lockout_with_nothing_locked_is_refused()
    {
        var (main, hub) = await OpenHub();
        hub.LockoutManagerCommand.Execute(null);
        var lm = await Screen<LockoutManagerViewModel>(main);
        await KioskApp.Until(() => !main.DialogVisible);

        lm.AddNewCommand.Execute(null);
        lm.SelectTypeCommand.Execute("SELECTIONS");
        lm.NextCommand.Execute("TYPE");
        Assert.True(lm.SelectionPickerVisible);
        // The selection grid fills from the board behind a dialog, so both the grid and the closed
        // dialog are awaited.
        await KioskApp.Until(() => !main.DialogVisible && lm.LockoutSelections?.Count > 0);

        // No selection is locked, so Next is refused: neither picker stays open, the general
        // dialog explains, and no lockout is added.
        lm.NextCommand.Execute("SELECTIONS");
        Assert.False(lm.SelectionPickerVisible);
        Assert.False(lm.DateTimePickerVisible);
        Assert.StartsWith("No Locked Selections Found!", VM<GeneralDialogViewModel>().Message);
        Assert.Empty(lm.Lockouts);
        // EXIT leaves the lockout screen for the hub.
        lm.CancelCommand.Execute("EXIT");
        await Screen<UCBHubViewModel>(main);
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Temperature_set_point_and_exemption_are_saved_to_the_board_and_read_back()
    {
        var (main, hub) = await OpenHub();
        hub.TemperatureSetupCommand.Execute(null);
        var tm = await Screen<TemperatureManagerViewModel>(main);
        await KioskApp.Until(() => !main.DialogVisible && tm.Lockouts?.Count > 0);
        // The simulator reports 38 degrees until a test sends another reading.
        Assert.Equal("38°F", tm.ActualTemperature);

        tm.ChangeSetpointCommand.Execute(null);
        Assert.True(tm.ChangeSetpointVisible);
        // The expected 45 treats the four MAJOR steps as tens and the five MINOR steps as ones.
        for (int i = 0; i < 4; i++)
            tm.IncreaseCommand.Execute("MAJOR");
        for (int i = 0; i < 5; i++)
            tm.IncreaseCommand.Execute("MINOR");
        tm.SaveSetpointCommand.Execute(null);
        // The set point is saved on its own, before Save Changes, and lands in set.Temper.
        await KioskApp.Until(() => Board("set.Temper") == "45");

        // Exemption for 105 only: select the row, enable it, apply to that one selection and save,
        // which closes the panel.
        tm.SelectExemptionCommand.Execute(tm.Lockouts.First(x => x.Selection == "105"));
        tm.ToggleExemptionCommand.Execute("ENABLE");
        tm.ApplyToCommand.Execute("SELECTION");
        tm.SaveExemptionCommand.Execute(null);
        Assert.False(tm.ChangeLockoutsVisible);
        tm.SaveChangesCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        // The board's health exemption list then reads "105".
        Assert.Equal("105", Board("selHealth"));

        hub.TemperatureSetupCommand.Execute(null);
        tm = await Screen<TemperatureManagerViewModel>(main);
        await KioskApp.Until(() => !main.DialogVisible && tm.Lockouts?.Count > 0);
        // The reopened screen reads both values back from the board.
        Assert.Equal("45°F", tm.CurrentSetpoint);
        Assert.Equal(new[] { "105" }, tm.Lockouts.Where(x => x.ExemptionEnabled).Select(x => x.Selection));
        tm.ExitCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Console_keys_change_the_board_display()
    {
        var (main, hub) = await OpenHub();
        hub.KeypadEmulatorCommand.Execute(null);
        var console = await Screen<UCBConsoleViewModel>(main);

        // A digit key shows in the board's SELECT prompt, and "star" clears it again.
        console.ConsoleCommand.Execute("7");
        await KioskApp.Until(() => console.UcbDisplay == "SELECT 7__");
        console.ConsoleCommand.Execute("star");
        await KioskApp.Until(() => console.UcbDisplay == "SELECT ___");

        // The menu toggle enters program mode, and a second toggle returns to the SELECT prompt.
        console.ToggleMenuCommand.Execute(null);
        await KioskApp.Until(() => console.UcbDisplay == "PROGRAM MODE");
        console.ToggleMenuCommand.Execute(null);
        await KioskApp.Until(() => console.UcbDisplay == "SELECT ___");

        // The console exits to the operator menu, not the hub.
        console.ExitConsoleCommand.Execute(null);
        await Screen<OperatorMenuViewModel>(main);
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Events_dialog_lists_board_events_with_text_and_parameter()
    {
        var main = (MainWindowViewModel)(await KioskApp.Started()).DataContext;
        // Counts coin-in-tube events over a ToArray copy of the service's event queue.
        int coins() => App.UCBMonitorService.EventsQueue.ToArray().Count(x => x.Event == UCBEventTypes.EVENT_COIN_IN_TUBE);
        int before = coins();
        // "coin 5" is a simulator command, answered "OK", and the wait needs one more coin event
        // than before.
        Assert.Equal("OK", KioskApp.Board.Send("coin 5"));
        await KioskApp.Until(() => coins() > before);

        VM<OperatorMenuViewModel>().ShowUCBEvents();
        var events = Assert.IsType<UCBEventsViewModel>(main.DialogView);
        var coin = events.UCBEventList.First(x => x.Detail.EndsWith("Coin In Tube"));
        // The coin's value text contains 0.05.
        Assert.Contains("0.05", coin.Value);
        events.ExitCommand.Execute(null);
        await KioskApp.Until(() => !main.DialogVisible);
        App.UCBMonitorService.Escrow();
    }

    [AvaloniaFact]
    public async Task Temperature_shows_the_saved_set_point_no_probe_above_150_and_keeps_exemptions_when_not_loaded()
    {
        var (main, hub) = await OpenHub();
        hub.TemperatureSetupCommand.Execute(null);
        var tm = await Screen<TemperatureManagerViewModel>(main);
        await KioskApp.Until(() => !main.DialogVisible && tm.Lockouts?.Count > 0);
        var setpoint = Board("set.Temper");

        // The saved set point is shown at once; the timer it starts reads 200 as no probe.
        tm.ChangeSetpointCommand.Execute(null);
        tm.IncreaseCommand.Execute("MAJOR");
        tm.SaveSetpointCommand.Execute(null);
        await KioskApp.Until(() => Board("set.Temper") == "10");
        await KioskApp.Until(() => tm.CurrentSetpoint == "10°F", 2, () => tm.CurrentSetpoint);
        // A reading of 200 is shown as "--°F" once the screen's timer picks it up, within 25.
        Assert.Equal("OK", KioskApp.Board.Send("temp 200"));
        await KioskApp.Until(() => tm.ActualTemperature != "38°F", 25);
        Assert.Equal("--°F", tm.ActualTemperature);
        tm.ExitCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);

        // Without a probe (200) the health locks are not loaded: Save Changes keeps the board's list.
        App.UCBMonitorService.ChangeSetting("selHealth.0", "105");
        hub.TemperatureSetupCommand.Execute(null);
        tm = await Screen<TemperatureManagerViewModel>(main);
        await KioskApp.Until(() => VM<GeneralDialogViewModel>().Message == "No Temperature Probe Installed");
        // Clearing exemptions and saving must leave the board's list at "105", because it was
        // never loaded.
        tm.ClearExemptionsCommand.Execute(null);
        tm.SaveChangesCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        Assert.Equal("105", Board("selHealth"));

        // Puts back the probe reading, the saved set point and an empty health list, then waits
        // until the service reads 38 again.
        Assert.Equal("OK", KioskApp.Board.Send("temp 38"));
        App.UCBMonitorService.ChangeSetting("set.Temperatura", setpoint);
        App.UCBMonitorService.ChangeSetting("selHealth.0", string.Empty);
        await KioskApp.Until(() => App.UCBMonitorService.GetTemperature() == "38");
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Selection_lockout_of_one_selection_is_read_back_locked_and_cleared_on_delete()
    {
        var (main, hub) = await OpenHub();
        hub.LockoutManagerCommand.Execute(null);
        var lm = await Screen<LockoutManagerViewModel>(main);
        await KioskApp.Until(() => !main.DialogVisible);

        // Tuesdays 1:00 AM to 2:00 AM, 101 only.
        lm.AddNewCommand.Execute(null);
        lm.SelectTypeCommand.Execute("SELECTIONS");
        lm.NextCommand.Execute("TYPE");
        await KioskApp.Until(() => !main.DialogVisible && lm.LockoutSelections?.Count > 0);
        // Only 101 is locked, and the wait checks that exactly one row shows locked before moving
        // on.
        lm.SelectLockCommand.Execute(lm.LockoutSelections.First(x => x.Selection == "101"));
        lm.SetLockStateCommand.Execute("1");
        lm.SetApplicationStateCommand.Execute("1");
        lm.SaveLockStateCommand.Execute(null);
        await KioskApp.Until(() => lm.LockoutSelections.Count(x => x.IsLocked) == 1);
        lm.NextCommand.Execute("SELECTIONS");
        Assert.True(lm.DateTimePickerVisible);
        // Tuesday to Tuesday. One start increment and two end increments give 1 AM to 2 AM.
        lm.StartDayCommand.Execute("2");
        lm.EndDayCommand.Execute("2");
        lm.IncrementCommand.Execute("startHour");
        lm.IncrementCommand.Execute("endHour");
        lm.IncrementCommand.Execute("endHour");
        lm.SaveDateTimeCommand.Execute(null);
        await KioskApp.Until(() => !lm.DateTimePickerVisible && lm.Lockouts.Count == 1);
        lm.SaveChangesCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        // The board's first selection lockout slot lists the locked selection.
        Assert.Equal("101", Board("selLockout.0"));

        hub.LockoutManagerCommand.Execute(null);
        lm = await Screen<LockoutManagerViewModel>(main);
        await KioskApp.Until(() => !main.DialogVisible && lm.Lockouts.Count > 0);
        var lockout = Assert.Single(lm.Lockouts);
        // Modify reopens the selection grid with only 101 locked, read from the saved lockout.
        lm.ModifyLockoutCommand.Execute(lockout);
        await KioskApp.Until(() => !main.DialogVisible && lm.LockoutSelections?.Count > 0);
        Assert.Equal(new[] { "101" }, lm.LockoutSelections.Where(x => x.IsLocked).Select(x => x.Selection));
        // HIDE closes the picker and keeps the test on the lockout screen.
        lm.CancelCommand.Execute("HIDE");

        // A second selection lockout does not start with the first one's 101 locked.
        lm.AddNewCommand.Execute(null);
        lm.SelectTypeCommand.Execute("SELECTIONS");
        lm.NextCommand.Execute("TYPE");
        await KioskApp.Until(() => !main.DialogVisible && lm.LockoutSelections?.Count > 0);
        Assert.DoesNotContain(lm.LockoutSelections, x => x.IsLocked);

        lm.CancelCommand.Execute("HIDE");
        // Deleting and saving empties selLockout.0.
        lm.DeleteLockoutCommand.Execute(lockout);
        lm.SaveChangesCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        Assert.Equal(string.Empty, Board("selLockout.0"));
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Lockout_added_after_a_delete_is_modified_alone()
    {
        var (main, hub) = await OpenHub();
        hub.LockoutManagerCommand.Execute(null);
        var lm = await Screen<LockoutManagerViewModel>(main);
        await KioskApp.Until(() => !main.DialogVisible);

        // Machine lockouts on Tuesdays starting at the given hour, AM.
        async Task Add(int hour)
        {
            // The count before adding lets the wait check that exactly one lockout was added.
            var n = lm.Lockouts.Count;
            lm.AddNewCommand.Execute(null);
            lm.SelectTypeCommand.Execute("MACHINE");
            lm.NextCommand.Execute("TYPE");
            lm.StartDayCommand.Execute("2");
            lm.EndDayCommand.Execute("2");
            for (int i = 0; i < hour; i++)
                lm.IncrementCommand.Execute("startHour");
            lm.SaveDateTimeCommand.Execute(null);
            await KioskApp.Until(() => !lm.DateTimePickerVisible && lm.Lockouts.Count == n + 1);
        }
        // After these calls the list holds hours [2, 3]. Deleting the hour-1 lockout and adding
        // hour 3 leaves kept at 2.
        await Add(1);
        await Add(2);
        lm.DeleteLockoutCommand.Execute(lm.Lockouts[0]);
        await Add(3);

        var kept = lm.Lockouts[0];
        // Raising the second lockout's start from 3 to 4 must leave the first one at 2.
        lm.ModifyLockoutCommand.Execute(lm.Lockouts[1]);
        lm.IncrementCommand.Execute("startHour");
        lm.SaveDateTimeCommand.Execute(null);
        await KioskApp.Until(() => !lm.DateTimePickerVisible);
        Assert.Equal((2, 4), (kept.StartHour, lm.Lockouts[1].StartHour));
        // EXIT goes back to the hub without Save Changes.
        lm.CancelCommand.Execute("EXIT");
        await Screen<UCBHubViewModel>(main);
        await Home(main);
    }

    // Drop sensors, events, hub, motor coupling and up front selections.

    /// <summary>
    /// A board service whose answers come from a function of the member name.
    /// </summary>
    public class FakeBoard : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Given only the member name, with the call's arguments ignored. Whatever it returns is
        /// the call's result, and whatever it throws the call throws.
        /// </summary>
        private Func<string, object> answer;

        public static UCBMonitorService.iUCBMonitorService Of(Func<string, object> answer)
        {
            // Create builds an object that implements the service interface and routes each member
            // call, property getters included under names like get_Available, to Invoke.
            var board = Create<UCBMonitorService.iUCBMonitorService, FakeBoard>();
            ((FakeBoard)(object)board).answer = answer;
            return board;
        }

        protected override object Invoke(System.Reflection.MethodInfo method, object[] args) => answer(method.Name);
    }

    [AvaloniaFact]
    public async Task Drop_sensor_save_without_a_mode_changes_nothing()
    {
        var (main, hub) = await OpenHub();
        hub.DropSensorsCommand.Execute(null);
        var ds = await Screen<DropSensorViewModel>(main);
        await KioskApp.Until(() => ds.DropSensors.Count > 0 && !main.DialogVisible, 30);

        ds.DropSensors.First(x => x.Selection == "101").ChangeModeCommand.Execute(null);
        // No mode is picked before Apply and Save. After half a second the picker must still be
        // open and every row must still hold its OriginalState.
        ds.ApplyToModeSelectCommand.Execute("3");
        ds.SaveCommand.Execute(null);
        await KioskApp.Wait(500);
        Assert.True(ds.SelectModeVisible);
        Assert.All(ds.DropSensors, x => Assert.Equal(x.OriginalState, x.DropSensorMode));
        ds.CancelModeSelectCommand.Execute(null);
        ds.CancelMainCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        await Home(main);
    }

    [AvaloniaFact]
    public async Task Drop_sensor_load_and_save_failures_close_the_progress_dialog()
    {
        var main = (MainWindowViewModel)(await KioskApp.Started()).DataContext;
        // Null while the dialog shown is not a GeneralDialogViewModel.
        string Message() => (main.DialogView as GeneralDialogViewModel)?.Message;

        // An empty settings reply.
        var ds = new DropSensorViewModel(FakeBoard.Of(name => name switch
        {
            "GetSelections" => "101;102;",
            "ChangeSetting" => throw new TimeoutException(),
            _ => string.Empty
        }), App.VentureConfig);
        ds.LoadContent();
        await KioskApp.Until(() => ds.DropSensors.Count > 0 && !main.DialogVisible, 15);
        Assert.Equal(new[] { "101", "102" }, ds.DropSensors.Select(x => x.Selection));

        // Picks the row directly instead of through its ChangeModeCommand.
        ds.SetCurrentSelection(ds.DropSensors[0]);
        ds.ModeSelectCommand.Execute("4");
        ds.ApplyToModeSelectCommand.Execute("1");
        ds.SaveCommand.Execute(null);
        await KioskApp.Until(() => ds.DropSensors[0].DropSensorMode == 4);
        ds.SaveChangesCommand.Execute(null);
        // The failed save replaces the progress dialog with the failure message, which CloseDialog
        // dismisses.
        await KioskApp.Until(() => Message() == "Drop Sensor Save Failed!");
        ds.CloseDialog();
        await KioskApp.Until(() => !main.DialogVisible);

        // No selections.
        new DropSensorViewModel(FakeBoard.Of(name => string.Empty), App.VentureConfig).LoadContent();
        await KioskApp.Until(() => Message() == "Drop Sensor Load Failed!");
        ds.CloseDialog();
        await KioskApp.Until(() => !main.DialogVisible);
    }

    [AvaloniaFact]
    public async Task Events_dialog_timer_refreshes_on_the_ui_thread()
    {
        var main = (MainWindowViewModel)(await KioskApp.Started()).DataContext;
        VM<OperatorMenuViewModel>().ShowUCBEvents();
        var events = Assert.IsType<UCBEventsViewModel>(main.DialogView);
        var onUIThread = new List<bool>();
        // Records, for each property change, whether it was raised on Avalonia's UI thread.
        void Changed(object s, System.ComponentModel.PropertyChangedEventArgs e) => onUIThread.Add(Avalonia.Threading.Dispatcher.UIThread.CheckAccess());
        events.PropertyChanged += Changed;
        // At least one timer refresh must arrive within 15, and every change recorded must have
        // come on the UI thread.
        await KioskApp.Until(() => onUIThread.Count > 0, 15);
        events.PropertyChanged -= Changed;
        Assert.All(onUIThread, Assert.True);
        events.ExitCommand.Execute(null);
        await KioskApp.Until(() => !main.DialogVisible);
    }

    [AvaloniaFact]
    public async Task Hub_without_a_board_shows_communication_lost()
    {
        await KioskApp.Started();
        // Available reads false, and every other member returns null.
        var hub = new UCBHubViewModel(FakeBoard.Of(name => name == "get_Available" ? false : null), App.VentureConfig);
        hub.LoadContent();
        await KioskApp.Until(() => hub.MachineType != "Pending . . .", 10);
        // With no board the hub shows COMMUNICATION LOST as machine type and Unavailable as time.
        Assert.Equal(("COMMUNICATION LOST", "Unavailable"), (hub.MachineType, hub.UCBTime));
        hub.UnloadContent();
    }

    [AvaloniaFact]
    public async Task Motor_coupling_shows_a_coupled_pair_and_uncouples_it()
    {
        var main = (MainWindowViewModel)(await KioskApp.Started()).DataContext;
        // 101 is coupled on the board only until the screen has loaded, then set back to 0. The
        // screen keeps the pair it read.
        App.UCBMonitorService.ChangeSetting("set.motorCoupled.101", "1");
        var mc = VM<MotorCouplingViewModel>();
        VM<MainMenuViewModel>().ChangeView(mc);
        await Screen<MotorCouplingViewModel>(main);
        await KioskApp.Until(() => mc.MotorCouplings?.Count > 0 && !main.DialogVisible, 30);
        App.UCBMonitorService.ChangeSetting("set.motorCoupled.101", "0");

        MotorCouplingModel Tile(string selection) => mc.MotorCouplings.First(x => x.Selection == selection);
        // 101 shows its right connector and 102 its left, the two facing sides of the pair. The
        // outer sides stay hidden.
        Assert.Equal((false, true, true, false),
            (Tile("101").IsLeftConnectVisible, Tile("101").IsRightConnectVisible, Tile("102").IsLeftConnectVisible, Tile("102").IsRightConnectVisible));
        // Selecting 101 uncouples it on screen: its value drops to 0 and both facing connectors
        // hide.
        mc.SelectCouplingCommand.Execute(Tile("101"));
        Assert.Equal(0, Tile("101").CouplingValue);
        Assert.False(Tile("101").IsRightConnectVisible || Tile("102").IsLeftConnectVisible);

        mc.ExitCommand.Execute(null);
        await Screen<UCBHubViewModel>(main);
        await Home(main);
    }

    [AvaloniaFact]
    public void Up_front_commands_bind_and_a_lone_selection_goes_back_to_0_0()
    {
        var vm = new UpFrontSelectionsViewModel();
        var button = new Avalonia.Controls.Button { DataContext = vm };
        // A binding by command name must resolve to the very same command object.
        button.Bind(Avalonia.Controls.Button.CommandProperty, new Avalonia.Data.Binding(nameof(vm.AddGroupCommand)));
        Assert.Same(vm.AddGroupCommand, button.Command);

        var group = vm.SelectionGroups[0];
        group.AddToList("101");
        group.AddToList("102");
        group.RemoveFromList("102");
        var left = Assert.Single(group.SelectionsAndPositions);
        Assert.Equal((0, 0), (left.LinePosition, left.ColumnPosition));
    }
}
