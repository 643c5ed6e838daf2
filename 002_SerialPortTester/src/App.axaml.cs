/*
 * Starts the tester: it creates the shared device service, adds one device from UCB.Factory and
 * starts it, then builds a small service container holding the view models. It then shows the main
 * view model, either in an 800x1000 centred window for a desktop lifetime or in a content control
 * for a single-view lifetime. The start and stop methods let other code run or halt the device
 * service again later.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using DeviceService;
using DeviceService.Devices;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using SerialPortTester.ViewModels;
using SerialPortTester.Views;

namespace SerialPortTester;

public class App : Application
{
    private MainWindowViewModel mainWindowViewModel;

#region Public Properties --------------------------

    public static App Current => (App)Application.Current;

    /// <summary>
    /// Holds null until OnFrameworkInitializationCompleted builds it, so nothing may resolve
    /// services before startup finishes.
    /// </summary>
    public IServiceProvider IoC { get; private set; }

    /// <summary>
    /// Static and shared by the whole app, and assigned only during startup.
    /// </summary>
    public static iDeviceService DeviceService;

#endregion


#region Public Methods -----------------------------

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The service must exist before ConfigureServicesAndModels runs, because MainMenuViewModel
        // receives it in its constructor and would otherwise get null.
        DeviceService = new DeviceService.DeviceService();
        var ucb = UCB.Factory();
        DeviceService.AddDevice(ucb);
        DeviceService.StartAll();

        LogManager.Configuration.Variables["SerialNumber"] = "SerialPortTester";

        IoC = ConfigureServicesAndModels();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classicLifetime)
        {
            // The container holds this view model as a singleton, so both lifetime branches get
            // the same instance that was built at startup.
            mainWindowViewModel = Current.IoC.GetService<MainWindowViewModel>();
            mainWindowViewModel.LoadContent();
            var w = new MainWindow
            {
                DataContext = mainWindowViewModel,
                WindowState = Avalonia.Controls.WindowState.Normal,
                WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen,
                SystemDecorations = Avalonia.Controls.SystemDecorations.Full,
                Width = 800,
                Height = 1000,
            };
            classicLifetime.MainWindow = w;
            Program.MainWin = w;
            w.Show();
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewLifetime)
        {
            mainWindowViewModel = Current.IoC.GetService<MainWindowViewModel>();
            mainWindowViewModel.LoadContent();
            // A single view hosts no window, so the view shows the window's content itself.
            singleViewLifetime.MainView = new Avalonia.Controls.ContentControl
            {
                Content = mainWindowViewModel.CurrentView,
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    public void StartDeviceService()
    {
        DeviceService.StartAll();
    }

    public void StopDeviceService()
    {
        DeviceService.StopAll();
    }

#endregion

#region Private Methods ----------------------------

    private static IServiceProvider ConfigureServicesAndModels()
    {
        // The view models are built here and registered as ready-made instances, so the container
        // hands back these exact objects.
        var mainWindowViewModel = new MainWindowViewModel();
        var mainMenuViewModel = new MainMenuViewModel(DeviceService);

        var services = new ServiceCollection();

        services.AddSingleton(mainWindowViewModel);
        services.AddSingleton(mainMenuViewModel);

        return services.BuildServiceProvider();
    }

#endregion

}
