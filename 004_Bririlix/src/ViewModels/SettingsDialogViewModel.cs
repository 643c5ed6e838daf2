/*
 * View model for a settings dialog that copies a BririlixConfiguration into bindable properties,
 * lets the operator edit them, and writes them back on save. LoadContent must run before the
 * dialog is shown: it fills the labels and turns each boolean setting into a 0/1 int that the
 * toggle commands flip. Changes to the volume slider are debounced by a one-shot timer before a
 * pactl call sets the sink volume, and on Linux the on-screen keyboard and Wi-Fi editor are
 * started and killed as shell processes. SaveChanges checks both passwords, writes every field
 * back, pushes cart and credit settings to the UCB when it is available, persists the config and
 * restarts the middleware behind a processing dialog.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Services;
using DeviceService;
using Avalonia.Collections;
using System.Timers;
using UCBMonitorService;
using Bririlix.Models;
using DeviceService.Devices;

namespace Bririlix.ViewModels;

public partial class SettingsDialogViewModel : ObservableObject, iViewModel
{
    [ObservableProperty] bool infoPanelVisible;
    [ObservableProperty] bool keyboardIconVisible;
    [ObservableProperty] bool keyboardVisible;
    [ObservableProperty] double systemVolume;

    /// <summary>
    /// Each of these ints holds 1 for an enabled setting and 0 for a disabled one; SaveChanges
    /// treats only the value 1 as true. SetMachineMode is the exception and holds the int value of
    /// UCBMachineMode.
    /// </summary>
    [ObservableProperty] int aDAModeEnabled;
    [ObservableProperty] int physicalKeypadEnabled;
    [ObservableProperty] int setMachineMode;
    [ObservableProperty] int shoppingCartEnabled;
    [ObservableProperty] int showSplashScreen;
    [ObservableProperty] int ucbPricingEnable;
    [ObservableProperty] int verboseLoggingEnabled;
    [ObservableProperty] string? _disabledText;
    [ObservableProperty] string? _aDAModeTitle;
    [ObservableProperty] string adminPassword;
    [ObservableProperty] string apiKey;
    [ObservableProperty] string apiKeyTitle;
    [ObservableProperty] string cancelText;
    [ObservableProperty] string creditPricing;
    [ObservableProperty] string creditPricingTitle;
    [ObservableProperty] string enabledText;
    [ObservableProperty] string equipmentName;
    [ObservableProperty] string equipmentNameTitle;
    [ObservableProperty] string generalPassword;
    [ObservableProperty] string infoMessage;
    [ObservableProperty] string machineModeTitle;
    [ObservableProperty] string maxCreditTitle;
    [ObservableProperty] string maxUCBCredit;
    [ObservableProperty] string physicalKeypadTitle;
    [ObservableProperty] string saveText;
    [ObservableProperty] string selectionPricingTitle;
    [ObservableProperty] string shoppingCartTitle;
    [ObservableProperty] string splashScreenTitle;
    [ObservableProperty] string systemVolumeTitle;
    [ObservableProperty] string testAudioText;
    [ObservableProperty] string titleText;
    [ObservableProperty] string verboseLoggingTitle;
    [ObservableProperty] string wifiAccessText;
    [ObservableProperty] string wifiButtonText;
    /// <summary>
    /// Both timers are one-shot (AutoReset is false), so each Elapsed fires once per Start.
    /// </summary>
    System.Timers.Timer? changeVolumeTimer;
    System.Timers.Timer? showInfoTimer;
    iDeviceService deviceService;
    BririlixConfiguration ventureConfig;
    iLanguageService languageService;
    iUCBMonitorService UCBMonitorService;
    /// <summary>
    /// Resolved from the IoC container inside SaveChanges on each save, not in the constructor.
    /// </summary>
    ProcessingDialogViewModel processingVM;

    public ICommand CancelCommand { get; private set; }
    public ICommand HideOSKCommand { get; private set; }
    public ICommand SaveCommand { get; private set; }
    public ICommand ShowInfoCommand { get; private set; }
    public ICommand ShowOSKCommand { get; private set; }
    public ICommand ShowWifiCommand { get; private set; }
    public ICommand TestAudioCommand { get; private set; }
    public ICommand ToggleMachineModeCommand { get; private set; }
    public ICommand TogglePhysicalKeypadCommand { get; private set; }
    public ICommand ToggleSelectionPricingCommand { get; private set; }
    public ICommand ToggleShoppingCartCommand { get; private set; }
    public ICommand ToggleSplashScreenCommand { get; private set; }
    public ICommand ToggleUCBLoggingCommand { get; private set; }
    public ICommand ToggleADAModeCommand { get; private set; }

    public SettingsDialogViewModel(iDeviceService devSvc, BririlixConfiguration currentConfig, iLanguageService lngSvc, iUCBMonitorService ucb)
    {
        deviceService = devSvc;
        ventureConfig = currentConfig;
        languageService = lngSvc;
        this.UCBMonitorService = ucb;

        ToggleSelectionPricingCommand = new RelayCommand<string>(ToggleSelectionPricing);
        ToggleMachineModeCommand = new RelayCommand<string>(ToggleMachineMode);
        TogglePhysicalKeypadCommand = new RelayCommand<string>(TogglePhysicalKeypad);
        ToggleShoppingCartCommand = new RelayCommand<string>(ToggleShoppingCart);
        ToggleSplashScreenCommand = new RelayCommand<string>(ToggleSplashScreen);
        ToggleUCBLoggingCommand = new RelayCommand<string>(ToggleUCBLogging);
        ToggleADAModeCommand = new RelayCommand<string>(ToggleADAMode);
        TestAudioCommand = new RelayCommand(TestAudio);
        ShowOSKCommand = new RelayCommand(ToggleOSK);
        HideOSKCommand = new RelayCommand(HideOSK);
        ShowWifiCommand = new RelayCommand(ShowWifi);
        SaveCommand = new RelayCommand(SaveChanges);
        CancelCommand = new RelayCommand(Cancel);
        ShowInfoCommand = new RelayCommand<string>(ShowInfo);

        // A one second delay after the last volume change before the system volume is applied; see
        // AdjustVolume.
        changeVolumeTimer = new System.Timers.Timer();
        changeVolumeTimer.Interval = 1000;
        changeVolumeTimer.AutoReset = false;
        changeVolumeTimer.Elapsed += ChangeVolumeTimer_Elapsed;

        showInfoTimer = new System.Timers.Timer();
        showInfoTimer.Interval = 5000;
        showInfoTimer.AutoReset = false;
        showInfoTimer.Elapsed += ShowInfoTimer_Elapsed;
    }

    public void LoadContent()
    {
        SystemVolumeTitle = languageService.GetValue(LanguageEntry.SYSTEMVOLUME).ToUpper();
        TestAudioText = languageService.GetValue(LanguageEntry.TESTAUDIO).ToUpper();
        TitleText = languageService.GetValue(LanguageEntry.VENTURESETTINGS).ToUpper();
        SelectionPricingTitle = languageService.GetValue(LanguageEntry.UCBPRICING).ToUpper();
        EnabledText = "Enabled";
        DisabledText = "Disabled";
        MachineModeTitle = "MERCHANT / BEV-MAX MODE";
        ShoppingCartTitle = "SHOPPING CART";
        PhysicalKeypadTitle = "ADA KEYPAD ENABLE";
        ADAModeTitle = "ADA MODE VISIBLE";
        CreditPricingTitle = "CREDIT PRICE FEE";
        MaxCreditTitle = "MAXIMUM UCB CREDIT";
        SplashScreenTitle = "SPLASH SCREEN";
        WifiAccessText = "Wi-Fi SETUP";
        WifiButtonText = "OPEN Wi-Fi ACCESS";
        EquipmentNameTitle = "EQUIPMENT NAME";
        ApiKeyTitle = "API KEY";
        VerboseLoggingTitle = "VERBOSE UCB LOGGING";
        SaveText = "SAVE";
        CancelText = "CANCEL";
        InfoMessage = "";
        InfoPanelVisible = false;

        // The setting flags are stored as 1 for true and 0 for anything else so the toggle buttons
        // can bind to ints.
        EquipmentName = ventureConfig.Name;
        ApiKey = ventureConfig.MiddlewareAPIKey;
        GeneralPassword = ventureConfig.Password;
        AdminPassword = ventureConfig.AdminPassword;
        CreditPricing = ventureConfig.TieredPricingFee.ToString();
        MaxUCBCredit = ventureConfig.MaxCredit.ToString();
        UcbPricingEnable = ventureConfig.UCBPricingEnable == true ? 1 : 0;
        SetMachineMode = (int)ventureConfig.MachineMode;
        PhysicalKeypadEnabled = ventureConfig.PhysicalKeypadEnable == true ? 1 : 0;
        ShoppingCartEnabled = ventureConfig.ShoppingCartEnable == true ? 1 : 0;
        ShowSplashScreen = ventureConfig.ShowSplashScreen == true ? 1 : 0;
        VerboseLoggingEnabled = ventureConfig.VerboseLoggingEnable == true ? 1 : 0;
        // Assigning SystemVolume raises OnSystemVolumeChanged whenever the value differs from the
        // current one, so loading also schedules one pactl call with the stored volume.
        SystemVolume = ventureConfig.SystemVolume;
        ADAModeEnabled = ventureConfig.ADAModeEnable == true ? 1 : 0;
        // The keyboard icon is only offered on Linux, where the onboard process can be launched.
        KeyboardIconVisible = Program.IsRunningInLinux();
        KeyboardVisible = false;
    }

    public void UnloadContent()
    {
        // Killing the keyboard and the Wi-Fi editor here keeps those external windows from staying
        // open after the dialog goes away.
        HideOSK();
        HideWifi();
    }

    /// <summary>
    /// Runs on a thread-pool thread once the debounce period ends and reads the latest
    /// SystemVolume. The cast truncates, so 37.8 becomes 37%. On other platforms nothing happens.
    /// </summary>
    private void ChangeVolumeTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        if (Program.IsRunningInLinux())
            ShellHelper.Bash($"pactl set-sink-volume 0 {(int)SystemVolume}%");
    }

    private void AdjustVolume()
    {
        // Stopping and restarting resets the one second countdown. Moving the slider 40, 45, 50
        // within a second therefore yields a single pactl call with 50%.
        changeVolumeTimer!.Stop();
        changeVolumeTimer!.Start();
    }

    private async void TestAudio()
    {
        if (Program.IsRunningInLinux())
        {
            // The ffplay call runs on a background task so playback does not block the UI thread,
            // and it is skipped entirely off Linux.
            await Task.Factory.StartNew(() => ShellHelper.Bash("ffplay ~/Venture/net8.0/Sounds/CreativeWelcome.wav -autoexit -nodisp"));
        }
    }

    private void ToggleSelectionPricing(string? value)
    {
        // Passing "ENABLE" stores 0, while any other string, including null, stores 1.
        UcbPricingEnable = value == "ENABLE" ? 0 : 1;
        // When selection pricing ends up at 0, the physical keypad flag is forced to 0 as well.
        // When pricing ends up at 1, the keypad flag keeps its current value.
        if (UcbPricingEnable == 0)
        {
            PhysicalKeypadEnabled = 0;
        }
    }

    private void ToggleShoppingCart(string? value)
    {
        ShoppingCartEnabled = value == "ENABLE" ? 0 : 1;
    }

    private void TogglePhysicalKeypad(string? value)
    {
        PhysicalKeypadEnabled = value == "ENABLE" ? 0 : 1;
    }

    private void ToggleADAMode(string? value)
    {
        ADAModeEnabled = value == "ENABLE" ? 0 : 1;
    }

    private void ToggleMachineMode(string? value)
    {
        // "DEFAULT" stores 1. "MERCHANT", any other string and null all store 0. SaveChanges casts
        // this int to UCBMachineMode.
        switch(value)
        {
            case "DEFAULT":
                SetMachineMode = 1;
                break;
            case "MERCHANT":
                SetMachineMode = 0;
                break;
            default:
                SetMachineMode = 0;
                break;
        }
    }

    private void ToggleSplashScreen(string? value)
    {
        ShowSplashScreen = value == "ENABLE" ? 0 : 1;
    }

    private void ToggleUCBLogging(string? value)
    {
        VerboseLoggingEnabled = value == "ENABLE" ? 0 : 1;
    }

    /// <summary>
    /// The show-keyboard command goes through here and ShowOSK toggles, so the same button both
    /// opens and closes the keyboard.
    /// </summary>
    private void ToggleOSK()
    {
        ShowOSK();
    }   

    private async void ShowOSK()
    {
        // An empty pgrep result means no onboard process exists, so one is launched on Linux.
        // Otherwise the running keyboard is killed, which makes this method a toggle.
        if (string.IsNullOrEmpty(ShellHelper.Bash("pgrep onboard")))
        {
            if(Program.IsRunningInLinux())
            {
                // The flags are switched before the process starts so the icon hides right away.
                // The launch is backgrounded with & so Bash returns without waiting on the
                // keyboard.
                KeyboardVisible = true;
                KeyboardIconVisible = false;

                await Task.Factory.StartNew(() => ShellHelper.Bash("onboard &"));
            }
        }
        else
        {
            HideOSK();
        }
    }   

    private async void HideOSK()
    {
        if (Program.IsRunningInLinux())
        {
            // pkill -9 -f matches the full command line, so any process whose command contains
            // onboard is killed.
            await Task.Factory.StartNew(() => ShellHelper.Bash("pkill -9 -f onboard"));
        }

        // The flags are reset on every platform, even though the kill only runs on Linux.
        KeyboardVisible = false;
        KeyboardIconVisible = true;
    }

    private async void HideWifi()
    {
        if (Program.IsRunningInLinux())
        {
            await Task.Factory.StartNew(() => ShellHelper.Bash("pkill -9 -f nm-connection-editor"));
        }
    }

    private async void ShowWifi()
    {
        if (Program.IsRunningInLinux())
        {
            // The main window stops being topmost so the connection editor window can appear above
            // it.
            MainWindowViewModel mainWindow = App.Current.IoC.GetService<MainWindowViewModel>();
            mainWindow.SetTopMost(false);

            if (KeyboardVisible)
            {
                HideOSK();
            }

            // HideOSK is async void and is not awaited, so this pause gives its kill time to
            // complete before ToggleOSK checks pgrep. In that case ToggleOSK then starts a fresh
            // keyboard for typing into the editor.
            await Task.Delay(250);
            ToggleOSK();

            await Task.Delay(250);

            // Launched with & on a background task so the dialog stays responsive. HideWifi kills
            // this process when the dialog unloads.
            await Task.Factory.StartNew(() => ShellHelper.Bash("nm-connection-editor &"));
        }
    }

    private async void SaveChanges()
    {
        int value = 0;
        bool validPasswords = false;

        // Saving goes ahead only when both passwords parse as an int or are left as they were
        // loaded (a fresh database's placeholders).
        validPasswords = (int.TryParse(GeneralPassword, out value) || GeneralPassword == ventureConfig.Password)
            && (int.TryParse(AdminPassword, out value) || AdminPassword == ventureConfig.AdminPassword);

        // Example: "1234" parses and passes. "12a4" fails to parse, and unless it matches the
        // stored password the save is refused with the numbers-only message.
        if(validPasswords == true)
        {
            ManagePlanogramViewModel mgrPlanVM = App.Current.IoC.GetService<ManagePlanogramViewModel>();
            // Called before any field of the configuration is overwritten, so it runs while the
            // previous settings are still in place.
            mgrPlanVM.ResetUCBPricing(true, true);

            ventureConfig.Name = EquipmentName;
            ventureConfig.MiddlewareAPIKey = ApiKey;
            ventureConfig.Password = GeneralPassword;
            ventureConfig.AdminPassword = AdminPassword;
            // Any text that int.TryParse rejects is saved as 0. For example, "abc" and "2.5" both
            // become 0, and the same rule applies to the maximum credit.
            ventureConfig.TieredPricingFee = int.TryParse(CreditPricing, out value) ? value : 0;
            ventureConfig.MaxCredit = int.TryParse(MaxUCBCredit, out value) ? value : 0;
            ventureConfig.UCBPricingEnable = UcbPricingEnable == 1 ? true : false;
            ventureConfig.MachineMode = (UCBMachineMode)SetMachineMode;
            ventureConfig.PhysicalKeypadEnable = PhysicalKeypadEnabled == 1 ? true : false;
            ventureConfig.ShoppingCartEnable = ShoppingCartEnabled == 1 ? true : false;
            ventureConfig.ShowSplashScreen = ShowSplashScreen == 1 ? true : false;
            ventureConfig.VerboseLoggingEnable = VerboseLoggingEnabled == 1 ? true : false;
            ventureConfig.ADAModeEnable = ADAModeEnabled == 1 ? true : false;
            ventureConfig.SystemVolume = (int)SystemVolume;
            // The cart and credit limits are sent to the UCB only when the device reports itself
            // available. The values are still saved to the config either way.
            if (deviceService.GetDevice<iUCB>().Available)
            {
                UCBMonitorService.SetMultiVend(ventureConfig.ShoppingCartEnable);
                UCBMonitorService.SetMaxCredit(ventureConfig.MaxCredit);
            }

            // Persisting happens after the device update and before the middleware restart, so the
            // restart starts from the saved configuration.
            ventureConfig.Save();

            processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            processingVM.SetDialog("Apply Changes", false, false);
            this.ShowDialog(processingVM, 5000);

            //we run the restart on another thread
            //if we use the UI thread we will have to wait until all the 
            //middleWare restart is complete before the dialog close will call back
            await Task.Factory.StartNew(() => ((App)Application.Current!).RestartMiddleWare());

            // Reloading the operator menu lets it pick up the new values, such as the equipment
            // name and the flags.
            OperatorMenuViewModel operatorMenuVM = App.Current.IoC.GetService<OperatorMenuViewModel>();
            operatorMenuVM.LoadContent();
        }
        else
        {
            this.ShowDialog("Passwords MUST be numbers only!", 5000, null, null);
        }
    }

    private void Cancel()
    {
        // Closing is marshalled onto the Avalonia UI thread, so Cancel works no matter which
        // thread invokes the command.
        Dispatcher.UIThread.InvokeAsync(() => this.CloseDialog(), DispatcherPriority.Normal);
    }

    /// <summary>
    /// Hides the info panel when the five second one-shot interval ends. It runs on a timer thread
    /// and changes only the bound flag.
    /// </summary>
    private void ShowInfoTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        InfoPanelVisible = false;
        showInfoTimer!.Stop();
    }

    private void ShowInfo(string? name)
        {
    }

    /// <summary>
    /// This partial method is the toolkit's generated hook for SystemVolume changes. It routes
    /// every change, from the slider or from LoadContent, into the debounce timer.
    /// </summary>
    partial void OnSystemVolumeChanged(double value)
    {
        AdjustVolume();
    }
}
