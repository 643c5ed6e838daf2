/*
 * Starts the application: it initializes the database, loads configuration, optionally shows a
 * splash screen, then runs an ordered list of LoadAction steps that create and start the shared
 * services held in static fields, updating splash progress before each step. After all steps
 * finish, a service provider of view model singletons is built from those statics, the asset URIs
 * are scanned for four animated images, the main window is shown and the splash is closed.
 * StopServices and RestartMiddleWare later act on the same static services. The file also holds a
 * shared brush palette, the LoadAction type and an int-to-bool binding converter.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Media;

using Microsoft.Extensions.DependencyInjection;

using NLog;

using MiddlewareService;

using UCBMonitorService;

using Bririlix.Services;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Views;
using Bririlix.ViewModels;

namespace Bririlix
{
    public partial class App : Avalonia.Application
    {
        /// <summary>
        /// Created by the first load step; the UCB monitor, middleware and many view models receive
        /// this same instance, so it must be assigned before they are built.
        /// </summary>
        public static DeviceService.iDeviceService DeviceService;

        public static UCBMonitorService.iUCBMonitorService UCBMonitorService;

        public static iShoppingCartService ShoppingCartService;

        public static MiddlewareService.iMiddlewareService MiddlewareService;

        public static iLanguageService LanguageService;

        public static BririlixConfiguration VentureConfig;

		private MainWindowViewModel mainWindowViewModel;

        private SplashViewModel splashVM;

		public MainWindow main;

        /// <summary>
        /// Hides the base Current so callers get the App type directly; the cast throws
        /// InvalidCastException if the running application is not an App.
        /// </summary>
        public new static App Current
        {
            get { return (App)Avalonia.Application.Current; }
        }

        /// <summary>
        /// Null until Init has finished its load steps, so view models can only be resolved after
        /// that point.
        /// </summary>
        public IServiceProvider IoC { get; private set; }

        /// <summary>
        /// Filled by a second load from the database, separate from VentureConfig; the view models
        /// are given VentureConfig, not this property.
        /// </summary>
        public BririlixConfiguration VentureConfiguration { get; set; }

        /// <summary>
        /// Every asset URI under the Assets folder, filled in Init and then scanned for the four
        /// GIF URIs below.
        /// </summary>
        public static List<Uri> AssetImages;

        private static readonly NLog.Logger logger = LogManager.GetLogger("VENTURE");

        /// <summary>
        /// Each brush packs its color as an ARGB value for Color.FromUInt32, with brush opacity 1;
        /// being static, views share one instance of each.
        /// </summary>
        public static IBrush BannerBackground = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4294943488u), 1);

        public static IBrush BannerForeground = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4294967295u), 1);

        public static IBrush Black = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4283256143u), 1);

        public static IBrush Blue = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4280051365u), 1);

        public static IBrush BlueFill = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4293653497u), 1);

        public static IBrush BlueLine = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4281633214u), 1);
            
        public static IBrush ComplementBlue = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4281579763u), 1);

        public static IBrush ComplementPurple = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4290642041u), 1);

        public static IBrush Cyan = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4283946481u), 1);

        public static IBrush DarkBlue = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4280037465u), 1);

        public static IBrush DarkGray = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4282466370u), 1);

        public static IBrush DarkOrange = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4290076677u), 1);

        public static IBrush Gray = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4286611584u), 1);

        public static IBrush GrayAlternate = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4291612367u), 1);

        public static IBrush GrayBorder = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4289374890u), 1);

        public static IBrush GrayBrush = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4285953914u), 1);

        public static IBrush GrayFill = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4293717485u), 1);

        public static IBrush GrayLine = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4285361777u), 1);

        public static IBrush GrayOutline = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4283980123u), 1);

        public static IBrush Green = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4278238789u), 1);

        public static IBrush LightBlue = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4282953688u), 1);
            
        public static IBrush LightGray = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4290230715u), 1);

        public static IBrush LightGrayADA = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4288849063u), 1);

        public static IBrush LightGrayBrush = new SolidColorBrush(Avalonia.Media.Colors.LightSlateGray, 1);

        public static IBrush Orange = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4294143539u), 1);

        public static IBrush SystemBlack = new SolidColorBrush(Avalonia.Media.Colors.Black, 1);
            
        public static IBrush White = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4294967295u), 1);

        public static IBrush Yellow = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(4294967040u), 1);

        /// <summary>
        /// Null until the asset scan in Init, and it stays null if no asset path contains the
        /// matching name.
        /// </summary>
        public static Uri SelectionGif;

        public static Uri PurchaseGif;

        public static Uri CancelGif;

        public static Uri SpinnerGif;

        /// <summary>
        /// Gates the language reset step; it is never changed here, so only the configuration flag
        /// decides.
        /// </summary>
        private bool autoResetLanguages = true;
        
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Init is async void and is not awaited. It runs synchronously up to the first
            // Task.Delay in the load loop, so the database, configuration, splash and first load
            // step are done before the base call, and the rest continues later on the UI thread.
            Init();
            base.OnFrameworkInitializationCompleted();
        }

        public async void Init()
        {
            // Hooked first so that crashes in the rest of startup are also logged.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            List<LoadAction> startItems = new List<LoadAction>();

            // Initialize database
            using (EFDBContext db = new EFDBContext())
            {
                // Initialize the database
                db.RunInitializer();
            }

            // Load Configuration
            Console.WriteLine("Loading configuration . . .");
            // Loaded before the splash check and before any load step, since the steps read it
            // when they run.
            VentureConfig = new BririlixConfiguration().LoadFromDB();

            if (VentureConfig.ShowSplashScreen)
            {
                ShowSplash();
            }

            // The steps run in list order and depend on earlier ones: the UCB monitor takes
            // DeviceService, the middleware takes both, and the log serial step needs
            // DeviceService for the MAC address.
            startItems.Add(new LoadAction
            {
                Description = "Loading Device Service . . .",
                Action = () =>
                {
                    DeviceService = new DeviceService.DeviceService();
                    // Devices are only registered here; they are started by a later step, after
                    // every service that uses them exists.
                    DeviceService.AddDevice(global::DeviceService.Devices.UCB.Factory());
                },
            });

            // Load and start UCB Monitor
            startItems.Add(new LoadAction
            {
                Description = "Loading UCB Monitor . . .",
                Action = () =>
                {
                    UCBMonitorService = new UCBMonitorService.UCBMonitorService(deviceService: DeviceService, VentureConfig);
                    UCBMonitorService.Start();
                },
            });

            startItems.Add(new LoadAction
            {
                Description = "Loading Middleware Service . . .",
                Action = () =>
                {
                    MiddlewareService = new MiddlewareService.MiddlewareService(deviceService: DeviceService, ucbMonitorService: UCBMonitorService, config: VentureConfig);
                },
            });

            startItems.Add(new LoadAction
            {
                Description = "Loading Shopping Cart Service . . .",
                Action = () =>
                {
                    ShoppingCartService = new ShoppingCartService();
                    ShoppingCartService.Start();
                },
            });

            startItems.Add(new LoadAction
            {
                Description = "Loading Language Service . . .",
                Action = () =>
                {
                    // The starting language comes from the saved configuration value.
                    LanguageService = new LanguageService(ISOLanguage.GetLanguage(VentureConfig.SelectedLanguage));

                    // Check to see if the languages were reset from the portal or if its first load
                    // if so and the setting is enabled reset the languages to their default settings
                    try
                    {
                        // If ResetLanguages throws, the flag is not cleared or saved, so the reset
                        // is tried again on the next start; Start below still runs either way.
                        if (autoResetLanguages && VentureConfig.LanguagesResetToDefault)
                        {
                            LanguageService.ResetLanguages();

                            // Update configuration value
                            VentureConfig.LanguagesResetToDefault = false;
                            // Persists the cleared flag so the reset runs only once per request.
                            VentureConfig.Save();
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "An exception was thrown while attempting to reset language values");
                    }

                    LanguageService.Start();
                },
            });

            // Set global variable defined in the NLog configuration file, SerialNumber, unique to each machine
            startItems.Add(new LoadAction
            {
                Description = "Setting Log SerialNumber . . .",
                Action = () =>
                {
                    // Joins the configuration name and the MAC address with an underscore, e.g. a
                    // name of Unit7 and MAC 001122334455 gives Unit7_001122334455.
                    LogManager.Configuration.Variables["serialNumber"] = VentureConfig.Name + "_" + DeviceService.GetMacAddress();
                },
            });

            startItems.Add(new LoadAction
            {
                Description = "Starting All Devices . . .",
                Action = () =>
                {
                    // Runs only after every service that holds DeviceService has been built.
                    DeviceService.StartAll();
                },
            });

            // Start Middleware service
            startItems.Add(new LoadAction
            {
                Description = "Starting Middleware Service . . .",
                Action = () =>
                {
                    // Started last, once the devices are running.
                    MiddlewareService.Start();
                },
            });

            foreach (LoadAction startItem in startItems)
            {
                // Progress is the step's 1-based position over the step count: with eight steps
                // the first shows 12.5 and the last 100. It is set before the step runs, so the
                // splash names the step in progress.
                UpdateProgress(startItem.Description, ((double)(startItems.IndexOf(startItem) + 1) / (double)startItems.Count) * 100);
                startItem.Action();
                // The pause yields the UI thread so the splash can redraw between steps; across
                // eight steps it adds two seconds.
                await Task.Delay(250);
            }

            // Load the view and view models
            UpdateProgress("Loading View Models . . .");

            VentureConfiguration = new BririlixConfiguration().LoadFromDB();

            // Must follow the load loop, because the view models are built from the static
            // services and would otherwise receive null.
            IoC = ConfigureServicesAndModels();

            UpdateProgress("Loading display, Please Wait . . .");
            
            UpdateProgress("Loading Assets, Please Wait . . .");

            // GetAssets with a null base URI lists the assets under that folder; the Select is an
            // identity projection and ToList snapshots the result.
            AssetImages = AssetLoader.GetAssets(new Uri("avares://Bririlix/Assets/"), null).Select(x => x).ToList();

            // Matching is a case-sensitive substring test on the path; if several assets match one
            // name, the last one enumerated wins.
            foreach (Uri asset in AssetImages)
            {
                if (asset.AbsolutePath.Contains("confettiCheck"))
                {
                    SelectionGif = asset;
                }

                if (asset.AbsolutePath.Contains("confettiBurst"))
                {
                    PurchaseGif = asset;
                }

                if (asset.AbsolutePath.Contains("CancelX"))
                {
                    CancelGif = asset;
                }

                if (asset.AbsolutePath.Contains("ajaxSpinner"))
                {
                    SpinnerGif = asset;
                }
            }

            // Resolves the instance registered in ConfigureServicesAndModels; LoadContent runs
            // before the window binds to it.
            mainWindowViewModel = Current.IoC.GetService<MainWindowViewModel>();
            mainWindowViewModel.LoadContent();

            // Maximized with no system decorations, matching the splash screen.
            var window = new MainWindow
            {
                DataContext = mainWindowViewModel,
                WindowState = Avalonia.Controls.WindowState.Maximized,
                SystemDecorations = Avalonia.Controls.SystemDecorations.None,
            };

            // Replaces the splash as the lifetime's main window or main view.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = window;
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
            {
                single.MainView = window;
            }

            // Program's catch block closes this window when startup fails.
            Program.WindowMain = window;

            window.Show();

            // The main window stays on screen for a second before the splash closes, so the
            // display is not left empty between them.
            await Task.Delay(1000);

            // When the splash is disabled, this closes the instance from the field initializer,
            // which was never shown.
            splash?.Close();
        }

        /// <summary>
        /// Configures the ViewModels for use in the app
        /// </summary>
        private static IServiceProvider ConfigureServicesAndModels()
        {
            // Each view model is constructed eagerly here and registered as a singleton under its
            // concrete type, so every GetService call for that type returns this one instance.
            var services = new ServiceCollection();

            #region ViewModels
            services.AddSingleton(new MainWindowViewModel(VentureConfig, ShoppingCartService, UCBMonitorService));

            services.AddSingleton(new MainMenuViewModel(UCBMonitorService, ShoppingCartService, LanguageService, VentureConfig, DeviceService));

            services.AddSingleton(new ShowProductViewModel(UCBMonitorService, DeviceService, ShoppingCartService, LanguageService, VentureConfig));

            services.AddSingleton(new ShoppingCartViewModel(ShoppingCartService, LanguageService, UCBMonitorService, VentureConfig));

            services.AddSingleton(new AllProductsViewModel(ShoppingCartService, LanguageService, UCBMonitorService, VentureConfig));

            services.AddSingleton(new ScreenSaverViewModel(LanguageService, DeviceService, UCBMonitorService));

            services.AddSingleton(new OperatorMenuViewModel(DeviceService, UCBMonitorService, MiddlewareService, LanguageService, VentureConfig));

            services.AddSingleton(new UCBConsoleViewModel(UCBMonitorService, LanguageService, DeviceService));

            services.AddSingleton(new ManagePlanogramViewModel(LanguageService, VentureConfig, MiddlewareService, UCBMonitorService, DeviceService));

            services.AddSingleton(new ResolveConflictsViewModel(LanguageService));

            services.AddSingleton(new GeneralDialogViewModel());

            services.AddSingleton(new ProcessingDialogViewModel());

            services.AddSingleton(new SettingsDialogViewModel(DeviceService, VentureConfig, LanguageService, UCBMonitorService));

            services.AddSingleton(new PriceChangeDialogViewModel());

            services.AddSingleton(new UCBEventsViewModel(UCBMonitorService, LanguageService));

            services.AddSingleton(new EventMessageViewModel());

            services.AddSingleton(new ChangeLanguageViewModel(LanguageService, VentureConfig));

            services.AddSingleton(new PaymentDialogViewModel(LanguageService));

            services.AddSingleton(new UCBHubViewModel(UCBMonitorService, VentureConfig));

            services.AddSingleton(new MotorCouplingViewModel(UCBMonitorService, VentureConfig));

            services.AddSingleton(new DropSensorViewModel(UCBMonitorService, VentureConfig));

            services.AddSingleton(new DexExportViewModel(UCBMonitorService, VentureConfig));

            services.AddSingleton(new LockoutManagerViewModel(UCBMonitorService, VentureConfig));

            services.AddSingleton(new TemperatureManagerViewModel(UCBMonitorService, VentureConfig));

            services.AddSingleton(new SettingsViewModel(DeviceService, VentureConfig, LanguageService, UCBMonitorService));

            services.AddSingleton(new ImportContentViewModel());
            #endregion

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Initialized at construction so the final Close in Init has an object even when
        /// ShowSplash never runs; ShowSplash replaces it.
        /// </summary>
        public Bririlix.Views.SplashScreen splash = new Bririlix.Views.SplashScreen();

        /// <summary>
        /// Both branches build the same splash starting at progress 0. If the lifetime matches
        /// neither, splashVM stays null and every UpdateProgress call becomes a no-op.
        /// </summary>
        private void ShowSplash()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                splashVM = new SplashViewModel();
                splashVM.UpdateProgress(text: "LOADING PLEASE WAIT . . .", value: 0);

                splash = new Bririlix.Views.SplashScreen()
                {
                    DataContext = splashVM,
                    WindowState = Avalonia.Controls.WindowState.Maximized,
                    SystemDecorations = Avalonia.Controls.SystemDecorations.None,
                };

                // A temporary main window; Init later assigns the real main window in its place.
                desktop.MainWindow = splash;
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
            {
                splashVM = new SplashViewModel();
                splashVM.UpdateProgress(text: "LOADING PLEASE WAIT . . .", value: 0);

                splash = new Bririlix.Views.SplashScreen()
                {
                    DataContext = splashVM,
                    WindowState = Avalonia.Controls.WindowState.Maximized,
                    SystemDecorations = Avalonia.Controls.SystemDecorations.None,
                };

                single.MainView = splash;
            }
        }

        /// <summary>
        /// Text-only update; the null check makes it a no-op when no splash was shown.
        /// </summary>
        private void UpdateProgress(string text)
        {
            splashVM?.UpdateProgress(text: text);
        }

        private void UpdateProgress(string text, double value)
        {
            splashVM?.UpdateProgress(text: text, value: value);
        }

        /// <summary>
        /// Being async void, callers cannot wait for the restart; the one-second gap separates Stop
        /// from Start.
        /// </summary>
        public async void RestartMiddleWare()
        {
            // Stop and reset the MiddlewareService
            MiddlewareService.Stop();
            await Task.Delay(1000);
            MiddlewareService.Start();
        }

        /// <summary>
        /// Stops all services in preparation for closing the application, this is handled inside the 'try/catch' block in Program.cs due to exiting when UCB Monitor Service cannot spawn the Communications thread in Linux.
		/// When this action is called on that thread, an exception is thrown from the then running AvaloniaUI framework and UCBMonitorService.Stop() hangs.
		/// After the exception is thrown, UCB Monitor Service stop is bypassed and application exits by stopping services.
        /// </summary>
        public void StopServices()
        {
            // Stop all initialized devices
            DeviceService.StopAll();

            // Stop MiddlewareService
            MiddlewareService.Stop();

            // Stop LanguageService
            LanguageService.Stop();

            // Stop UCBMonitor
            UCBMonitorService.Stop();
        }

        /// <summary>
        /// Writes any exception that causes the application to exit in a crash.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The message ends with a terminating note when the runtime is shutting down, and
            // otherwise with a single space.
            logger.Error((Exception)e.ExceptionObject, "An unhandled exception has occurred" + (e.IsTerminating ? ", terminating application . . ." : " "));
        }
    }

    /// <summary>
    /// One startup step: its Description is shown on the splash just before its Action runs on the
    /// UI thread.
    /// </summary>
    public class LoadAction
    {
        public string Description { get; set; }

        public Action Action { get; set; }
    }
}

namespace Bririlix.Services
{
    /// <summary>
    /// Compares a bound integer with the converter parameter, e.g. value 2 with parameter "2" gives
    /// true, and with parameter "3" gives false.
    /// </summary>
    public class IntToBoolConverter : Avalonia.Data.Converters.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unbox requires value to be a boxed int; any other type throws
            // InvalidCastException.
            int myValue = (int)value;

            // A parameter that is not an integer string gives false rather than an error.
            if (int.TryParse(parameter.ToString(), out int numResult))
            {
                return myValue == numResult;
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the converter parameter whatever the incoming value is, so the source is set
            // to the parameter itself.
            return parameter;
        }
    }
}
