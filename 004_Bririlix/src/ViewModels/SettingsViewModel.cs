/*
 * Backs the operator settings screen. LoadContent copies the stored configuration, plus localized
 * or fixed labels, into observable properties that the view binds to. The relay commands flip
 * those values or start Linux helper processes through shell calls, and SaveChanges writes the
 * values back. Volume changes pass through a one-shot timer, so the audio sink is set once after
 * the slider settles. A valid save resets UCB pricing, pushes cart and credit limits to the UCB
 * monitor when the device is available, persists the configuration, restarts the middleware and
 * reloads the operator menu, while UnloadContent closes the keyboard and Wi-Fi helper processes.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceService;
using DeviceService.Devices;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows.Input;
using UCBMonitorService;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Services;

namespace Bririlix.ViewModels
{
    public partial class SettingsViewModel : ObservableObject, iViewModel
    {
        #region PRIVATE MEMBERS

        /// <summary>
        /// Used only in SaveChanges, to look up the UCB device and check whether it is available.
        /// </summary>
        private iDeviceService deviceService;
        /// <summary>
        /// Shared configuration object: LoadContent reads it and SaveChanges changes and saves it.
        /// Edits made through the bound properties do not reach it until a valid save.
        /// </summary>
        private BririlixConfiguration ventureConfig;
        private iLanguageService languageService;

        /// <summary>
        /// Receives the multi-vend and maximum-credit settings on save, but only when the UCB
        /// device reports Available.
        /// </summary>
        private iUCBMonitorService UCBMonitorService;

        /// <summary>
        /// Holds the processing dialog shown while the saved changes are applied and the middleware
        /// restarts.
        /// </summary>
        private ProcessingDialogViewModel? processingVM;

        #endregion  PRIVATE MEMBERS

        #region PRIVATE MEMBERS

        private int charOffset;
        /// <summary>
        /// Assigned in the constructor, which is why it is declared with the null-forgiving
        /// initializer.
        /// </summary>
        private Timer changeVolumeTimer = null!;

        #endregion  PRIVATE MEMBERS

        #region OBSERVABLE PROPERTIES

        /// <summary>
        /// Each [ObservableProperty] field here gets a generated public property with a capitalised
        /// name, such as TitleText, that raises change notifications for the bindings.
        /// </summary>
        [ObservableProperty]
        private string? titleText;

        [ObservableProperty]
        private string? selectionPricingTitle;

        /// <summary>
        /// Holds the UCBMachineMode enum as an int for binding; SaveChanges casts it back to the
        /// enum.
        /// </summary>
        [ObservableProperty]
        private int setMachineMode;

        [ObservableProperty]
        private string? enabledText;

        [ObservableProperty]
        private string? _disabledText;

        [ObservableProperty]
        private bool ucbPricingEnable;

        [ObservableProperty]
        private string? shoppingCartTitle;

        [ObservableProperty]
        private bool shoppingCartEnabled;

        [ObservableProperty]
        private string? creditPricingTitle;

        /// <summary>
        /// Kept as text so a textbox can edit it; on save a value that does not parse as an int is
        /// stored as 0.
        /// </summary>
        [ObservableProperty]
        private string? creditPricing;

        [ObservableProperty]
        private string? splashScreenTitle;

        [ObservableProperty]
        private bool showSplashScreen;

        [ObservableProperty]
        private string? showCashTitle;

        [ObservableProperty]
        private bool showCashEnabled;

        [ObservableProperty]
        private string? showCreditTitle;

        [ObservableProperty]
        private bool showCreditEnabled;

        [ObservableProperty]
        private string? systemVolumeTitle;

        /// <summary>
        /// A double so a slider can bind to it. Every change restarts the volume timer through
        /// OnSystemVolumeChanged, and the value is truncated to an int for the shell call and for
        /// saving.
        /// </summary>
        [ObservableProperty]
        private double systemVolume;

        [ObservableProperty]
        private string? testAudioText;

        [ObservableProperty]
        private string? wifiAccessText;

        [ObservableProperty]
        private string? wifiButtonText;

        [ObservableProperty]
        private string? equipmentNameTitle;

        [ObservableProperty]
        private string? equipmentName;

        [ObservableProperty]
        private string? apiKeyTitle;

        [ObservableProperty]
        private string? apiKey;

        [ObservableProperty]
        private string? saveText;

        [ObservableProperty]
        private string? cancelText;

        /// <summary>
        /// Visibility flags for the keyboard. HideOSK and LoadContent clear it together with the
        /// four key-set flags below.
        /// </summary>
        [ObservableProperty]
        private bool keyboardVisible;

        [ObservableProperty]
        private string? maxCreditTitle;

        /// <summary>
        /// Text form of the maximum credit, parsed the same way as CreditPricing when saving.
        /// </summary>
        [ObservableProperty]
        private string? maxUCBCredit;

        [ObservableProperty]
        private bool infoPanelVisible;

        [ObservableProperty]
        private string? infoMessage;

        /// <summary>
        /// On save this must parse as an int or still equal the stored password, or nothing is
        /// saved.
        /// </summary>
        [ObservableProperty]
        private string? generalPassword;

        /// <summary>
        /// Must parse as an int for the save to go ahead.
        /// </summary>
        [ObservableProperty]
        private string? adminPassword;

        [ObservableProperty]
        private string? keyboardTitle;

        [ObservableProperty]
        private string? keyboardTextbox;

        [ObservableProperty]
        private bool normalKeysVisible;

        [ObservableProperty]
        private bool shiftedKeysVisible;

        [ObservableProperty]
        private bool numberKeysVisible;

        [ObservableProperty]
        private bool specialKeysVisible;

        #endregion  OBSERVABLE PROPERTIES

        #region COMMANDS

        public ICommand TestAudioCommand { get; private set; }
        public ICommand ToggleSelectionPricingCommand { get; private set; }
        public ICommand ToggleShoppingCartCommand { get; private set; }
        public ICommand ToggleMachineModeCommand { get; private set; }
        public ICommand ToggleSplashScreenCommand { get; private set; }
        public ICommand ToggleCashCommand { get; private set; }
        public ICommand ToggleCreditCommand { get; private set; }
        public ICommand ShowOSKCommand { get; private set; }
        public ICommand ShowKeyboardCommand { get; private set; }
        public ICommand KeyBoardCommand { get; private set; }
        public ICommand ShowWifiCommand { get; private set; }
        public ICommand SaveCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ShowUCBSetupCommand { get; private set; }

        #endregion COMMANDS

        #region CONSTRUCTOR

        /// <summary>
        /// Only stores the services and builds the commands and the timer. The bound values stay
        /// empty until LoadContent runs.
        /// </summary>
        public SettingsViewModel(iDeviceService devSvc, BririlixConfiguration currentConfig, iLanguageService lngSvc, iUCBMonitorService ucb)
        {
            deviceService = devSvc;
            ventureConfig = currentConfig;
            languageService = lngSvc;
            this.UCBMonitorService = ucb;

            // Each command assigned here wraps one private method in a RelayCommand.
            ToggleSelectionPricingCommand = new RelayCommand(ToggleSelectionPricing);
            ToggleShoppingCartCommand = new RelayCommand(ToggleShoppingCart);
            ToggleSplashScreenCommand = new RelayCommand(ToggleSplashScreen);
            ToggleCashCommand = new RelayCommand(ToggleCashIcon);
            ToggleCreditCommand = new RelayCommand(ToggleCreditIcon);
            TestAudioCommand = new RelayCommand(TestAudio);
            ShowOSKCommand = new RelayCommand(ToggleOSK);
            ShowWifiCommand = new RelayCommand(ShowWifi);
            SaveCommand = new RelayCommand(SaveChanges);
            CancelCommand = new RelayCommand(Cancel);
            ShowUCBSetupCommand = new RelayCommand(ShowUCBSetup);

            // The timer fires once, 1000 ms after its last restart. For example, if the slider
            // moves at 0 s, 0.4 s and 0.9 s, each move restarts the timer and the volume is
            // applied once, at 1.9 s.
            changeVolumeTimer = new System.Timers.Timer()
            {
                Interval = 1000,
                AutoReset = false,
            };

            // System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread.
            changeVolumeTimer.Elapsed += ChangeVolumeTimer_Elapsed;
        }

        #endregion CONSTRUCTOR

        #region COMMAND METHODS

        /// <summary>
        /// Overwrites every bound value from the configuration, so any unsaved edits from an
        /// earlier visit are discarded. Only the first four labels come from the language service;
        /// the rest are fixed English text.
        /// </summary>
        public void LoadContent()
        {
            SystemVolumeTitle = languageService.GetValue(LanguageEntry.SYSTEMVOLUME, false);
            TestAudioText = languageService.GetValue(LanguageEntry.TESTAUDIO, false);
            TitleText = languageService.GetValue(LanguageEntry.VENTURESETTINGS, false);
            SelectionPricingTitle = languageService.GetValue(LanguageEntry.UCBPRICING, false);
            EnabledText = "Enabled";
            DisabledText = "Disabled";
            ShoppingCartTitle = "Shopping Cart";
            CreditPricingTitle = "Credit Price Fee";
            MaxCreditTitle = "MAXIMUM UCB CREDIT";
            SplashScreenTitle = "Splash Screen";
            ShowCashTitle = "Show Cash At Checkout";
            ShowCreditTitle = "Show Credit At Checkout";
            WifiAccessText = "Wi-Fi Access";
            WifiButtonText = "OPEN Wi-Fi ACCESS";
            EquipmentNameTitle = "Equipment Name";
            ApiKeyTitle = "API Key";
            SaveText = "Save";
            CancelText = "Cancel";
            InfoMessage = string.Empty;
            InfoPanelVisible = false;    // Info-Box is initially hidden until user selects a textbox
            EquipmentName = ventureConfig.Name;
            ApiKey = ventureConfig.MiddlewareAPIKey;
            GeneralPassword = ventureConfig.Password;
            AdminPassword = ventureConfig.AdminPassword;
            // Numbers become text for the textboxes and are parsed back with int.TryParse in
            // SaveChanges.
            CreditPricing = ventureConfig.TieredPricingFee.ToString();
            MaxUCBCredit = ventureConfig.MaxCredit.ToString();
            UcbPricingEnable = ventureConfig.UCBPricingEnable;
            SetMachineMode = (int)ventureConfig.MachineMode;
            ShoppingCartEnabled = ventureConfig.ShoppingCartEnable;
            ShowSplashScreen = ventureConfig.ShowSplashScreen;
            ShowCashEnabled = ventureConfig.ShowCashIcon;
            ShowCreditEnabled = ventureConfig.ShowCreditIcon;
            // Assigning this fires OnSystemVolumeChanged, so on Linux loading the screen also
            // reapplies the stored volume about a second later.
            SystemVolume = ventureConfig.SystemVolume;

            // Start, with the Keyboard NOT visible
            KeyboardVisible = false;
            NormalKeysVisible = false;
            ShiftedKeysVisible = false;
            SpecialKeysVisible = false;
            NumberKeysVisible = false;
        }

        /// <summary>
        /// Both calls are async void, so this method returns before the kill commands finish.
        /// </summary>
        public void UnloadContent()
        {
            HideOSK();
            HideWifi();
        }

        /// <summary>
        /// Generated partial hook, called only when SystemVolume actually changes value.
        /// </summary>
        partial void OnSystemVolumeChanged(double value)
        {
            AdjustVolume();
        }

        /// <summary>
        /// SystemVolume is read when the timer fires, so only the latest slider value is applied.
        /// The int cast truncates, so 42.7 becomes 42%.
        /// </summary>
        private void ChangeVolumeTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            if (Program.IsRunningInLinux())
            {
                ShellHelper.Bash($"pactl set-sink-volume 0 {(int)SystemVolume}%");
            }
        }

        /// <summary>
        /// Calling Stop and then Start resets the countdown, so a new change postpones the pending
        /// apply instead of adding a second one.
        /// </summary>
        private void AdjustVolume()
        {
            changeVolumeTimer.Stop();
            changeVolumeTimer.Start();
        }

        /// <summary>
        /// The shell call runs on a background task so the UI thread is not blocked while the sound
        /// plays. Off Linux this does nothing.
        /// </summary>
        private async void TestAudio()
        {
            if (Program.IsRunningInLinux())
            {
                await Task.Factory.StartNew(() =>
                {
                    ShellHelper.Bash($"ffplay ~/Venture/net8.0/Sounds/CreativeWelcome.wav -autoexit -nodisp");
                });
            }
        }

        /// <summary>
        /// This and the other toggles only flip a bound flag; the configuration changes only when
        /// SaveChanges copies the flag.
        /// </summary>
        private void ToggleSelectionPricing()
        {
            if (UcbPricingEnable == false)
            {
                UcbPricingEnable = true;
            }
            else
            {
                UcbPricingEnable = false;
            }
        }

        private void ToggleShoppingCart()
        {
            if (ShoppingCartEnabled == false)
            {
                ShoppingCartEnabled = true;
            }
            else
            {
                ShoppingCartEnabled = false;
            }
        }

        private void ToggleSplashScreen()
        {
            if (ShowSplashScreen == false)
            {
                ShowSplashScreen = true;
            }
            else
            {
                ShowSplashScreen = false;
            }
        }

        private void ToggleCashIcon()
        {
            if (ShowCashEnabled == false)
            {
                ShowCashEnabled = true;
            }
            else
            {
                ShowCashEnabled = false;
            }
        }

        private void ToggleCreditIcon()
        {
            if (ShowCreditEnabled == false)
            {
                ShowCreditEnabled = true;
            }
            else
            {
                ShowCreditEnabled = false;
            }
        }

        private void ShowKeyboard(string field)
        {
        }

        /// <summary>
        /// Forwards to ShowOSK, which decides between showing and hiding by whether the keyboard
        /// process is already running.
        /// </summary>
        private void ToggleOSK()
        {
            ShowOSK();
        }

        /// <summary>
        /// Empty output from the pgrep probe means no onboard process is running, so the keyboard
        /// flags are set and the process is started. Any output means the process is running, and
        /// the keyboard is hidden instead.
        /// </summary>
        private async void ShowOSK()
        {
            if (string.IsNullOrEmpty(ShellHelper.Bash("pgrep onboard")))
            {
                if (Program.IsRunningInLinux())
                {
                    KeyboardVisible = true;
                    NormalKeysVisible = true;

                    await Task.Factory.StartNew(() =>
                    {
                        // The trailing & puts the process in the background, so the shell call
                        // returns without waiting for the keyboard to close.
                        ShellHelper.Bash("onboard &");
                    });
                }
            }
            else
            {
                HideOSK();
            }
        }

        /// <summary>
        /// On Linux the five flags are cleared only after the kill command returns. Off Linux they
        /// are cleared at once.
        /// </summary>
        private async void HideOSK()
        {
            if (Program.IsRunningInLinux())
            {
                await Task.Factory.StartNew(() =>
                {
                    var result = ShellHelper.Bash("pkill -9 -f onboard");
                    return result;
                });
            }

            KeyboardVisible = false;
            NormalKeysVisible = false;
            ShiftedKeysVisible = false;
            SpecialKeysVisible = false;
            NumberKeysVisible = false;
        }

        /// <summary>
        /// Closes the network connection editor that ShowWifi opened. This runs only on Linux.
        /// </summary>
        private async void HideWifi()
        {
            if (Program.IsRunningInLinux())
            {
                await Task.Factory.StartNew(() =>
                {
                    var result = ShellHelper.Bash("pkill -9 -f nm-connection-editor");
                    return result;
                });
            }
        }

        /// <summary>
        /// Clears the main window's topmost state so the connection editor can appear above it.
        /// </summary>
        private async void ShowWifi()
        {
            if (Program.IsRunningInLinux())
            {
                var mainWindowVM = App.Current.IoC.GetService<MainWindowViewModel>();
                mainWindowVM!.SetTopMost(false);
                if (KeyboardVisible)
                {
                    // Hide the Onboard Keyboard to allow the nm-app to open
                    HideOSK();
                }

                // HideOSK is not awaited. This pause gives its kill time to land, so that
                // ToggleOSK's pgrep probe finds no process and starts a fresh keyboard instead of
                // hiding it.
                await Task.Delay(250);

                // Open the Onboard Keyboard (should be) on top of the NM-App
                ToggleOSK();

                // Lets the keyboard start before the connection editor opens.
                await Task.Delay(250);

                await Task.Factory.StartNew(() =>
                {
                    var result = ShellHelper.Bash("nm-connection-editor &");
                    return result;
                });
            }
        }

        private async void SaveChanges()
        {
            // Validate that the Passwords only contain numbers
            var Number = 0;
            var bIsValid = false;
            // The save goes ahead only when AdminPassword parses as an int and GeneralPassword
            // parses as one or is left as it was loaded. "1234" passes; an empty field, "12a4" or
            // a value past int.MaxValue fails and shows the numbers-only dialog.
            bIsValid = int.TryParse(AdminPassword, out Number)
                && (int.TryParse(GeneralPassword, out _) || GeneralPassword == ventureConfig.Password);

            if (bIsValid)
            {
                ventureConfig.AdminPassword = Number.ToString();
                bIsValid = true;
            }

            if (bIsValid)
            {
                // if Tiered pricing changes or toggled, all items need to be flushed in option to replace with current

                var managePlanVM = App.Current.IoC.GetService<ManagePlanogramViewModel>();
                // Runs on every valid save, before any new values are copied into the
                // configuration.
                managePlanVM!.ResetUCBPricing(true, true);

                ventureConfig.Name = EquipmentName;
                ventureConfig.MiddlewareAPIKey = ApiKey;
                ventureConfig.Password = GeneralPassword;
                ventureConfig.AdminPassword = AdminPassword;

                // Number is reused here: "15" is stored as 15, while "", "1.5" or "abc" is stored
                // as 0.
                ventureConfig.TieredPricingFee = int.TryParse(CreditPricing, out Number) ? Number : 0;
                ventureConfig.MaxCredit = int.TryParse(MaxUCBCredit, out Number) ? Number : 0;

                ventureConfig.UCBPricingEnable = UcbPricingEnable;
                // Casts the bound int back to the enum, which reverses the cast done in
                // LoadContent.
                ventureConfig.MachineMode = (UCBMachineMode)SetMachineMode;
                ventureConfig.ShoppingCartEnable = ShoppingCartEnabled;
                ventureConfig.ShowSplashScreen = ShowSplashScreen;
                ventureConfig.ShowCashIcon = ShowCashEnabled;
                ventureConfig.ShowCreditIcon = ShowCreditEnabled;
                ventureConfig.SystemVolume = (int)SystemVolume;

                // The cart flag and maximum credit are pushed to the monitor only when the UCB is
                // available; otherwise they are only stored in the configuration.
                var ucb = deviceService.GetDevice<iUCB>();
                if (ucb.Available)
                {
                    this.UCBMonitorService.SetMultiVend(ventureConfig.ShoppingCartEnable);
                    this.UCBMonitorService.SetMaxCredit(ventureConfig.MaxCredit);
                }

                // Persists the configuration before the processing dialog appears and before the
                // middleware restart.
                ventureConfig.Save();

                // Show the Processing Screen
                processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
                processingVM!.SetDialog("Apply Changes", false, false);
                this.ShowDialog(processingVM!, 5000);

                // The restart runs on a background task. Awaiting it means the operator menu is
                // reloaded only after the restart call returns.
                await Task.Factory.StartNew(() =>
                {
                    // Restart the Middleware
                    ((App)Avalonia.Application.Current!).RestartMiddleWare();
                });

                // Return to the Main Operator Menu
                var opMenuVM = App.Current.IoC.GetService<OperatorMenuViewModel>();
                // Calls LoadContent on the operator menu view model so its content is refreshed.
                opMenuVM!.LoadContent();
            }
            else
            {
                // Reached when password validation fails, in which case nothing has been written
                // to the configuration.
                this.ShowDialog("Passwords MUST be numbers only!", 5000);
            }
        }

        /// <summary>
        /// Posts the switch to the operator menu onto the UI thread. Bound edits are not copied to
        /// the configuration, and the next LoadContent restores the stored values.
        /// </summary>
        private void Cancel()
        {
            Dispatcher.UIThread.InvokeAsync(new Action(() =>
            {
                var opMenuVM = App.Current.IoC.GetService<OperatorMenuViewModel>();
                this.ChangeView(opMenuVM!);
            }), DispatcherPriority.Normal);
        }

        private void ShowUCBSetup()
        {
        }

        #endregion COMMAND METHODS
    }
}
