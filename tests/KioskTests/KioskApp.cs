// Shared bootstrap of the kiosk tests: one headless Avalonia session for the whole test run, whose
// application is the kiosk's own App. Before App starts, the program folder (the test output, where
// Database/Migrations, Images/ and NLog.config are copied) becomes the working directory, the
// database beside the program is deleted so App.Init starts from a fresh one (created here first,
// with hour-long screen saver and session time-outs), and the board simulator is started behind
// socat with UCB_PORT pointing at it. App.OnFrameworkInitializationCompleted then
// runs App.Init as the program does; Started() waits for it to show the main window.
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Bririlix;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.ViewModels;
using Bririlix.Views;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(KioskApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class KioskApp
{
    /// <summary>
    /// The board the kiosk talks to: Board.Send("coin 100"), Board.Send("door open") ...
    /// </summary>
    public static Simulator Board { get; private set; }

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.CurrentDirectory = AppContext.BaseDirectory;
        var database = Path.Combine(AppContext.BaseDirectory, "Database");
        if (Directory.Exists(database))
        {
            foreach (var file in Directory.GetFiles(database, "VentureDB.sqlite*"))
                File.Delete(file);
        }

        // The screen saver and session time-outs (180 s, 120 s by default) would fire between
        // tests of a long run; an hour keeps the screens where the tests put them.
        using (var db = new EFDBContext())
            db.RunInitializer();
        var config = new BririlixConfiguration().LoadFromDB();
        config.UpdateOrAddSetting("ScreenSaverTimeout", "3600");
        config.UpdateOrAddSetting("SessionTimeout", "3600");

        Board = new Simulator();
        Environment.SetEnvironmentVariable("UCB_PORT", Board.Port);
        AppDomain.CurrentDomain.ProcessExit += (s, e) => Board.Dispose();

        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// Waits, letting the UI thread run, until App.Init has shown the main window and the main
    /// menu has finished its first load from the board (navigation enabled, no dialog open), at
    /// most 90 s, and returns the window. Call it first in every [AvaloniaFact].
    /// </summary>
    public static async Task<MainWindow> Started()
    {
        bool ready() => Program.WindowMain is { IsVisible: true } window
            && !((MainWindowViewModel)window.DataContext).DialogVisible
            && App.Current.IoC.GetService<MainMenuViewModel>().NavButtonsEnabled;

        for (int i = 0; i < 900 && !ready(); i++)
            await Task.Delay(100);
        Assert.True(ready());
        return Program.WindowMain;
    }

    /// <summary>
    /// Lets the UI thread run for the given time (timers, posted work, bindings, layout).
    /// </summary>
    public static async Task Wait(int milliseconds)
    {
        await Task.Delay(milliseconds);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Waits, letting the UI thread run, until the condition holds; fails after the given seconds.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 20, Func<string> state = null)
    {
        for (int i = 0; i < seconds * 10 && !condition(); i++)
            await Wait(100);
        Assert.True(condition(), state?.Invoke());
    }
}
