/*
 * Drives the operator screen for the vending control board: it polls the board for identity, door,
 * motor, clock and option settings, and it pushes changes back when the operator toggles or edits
 * them. LoadContent shows placeholder text and starts a 3-second one-shot timer. Each timer tick
 * runs GetUCBInfo, which stops both timers, refreshes every bound property on the UI dispatcher,
 * and then restarts the 15-second one-shot update timer, so refreshes never overlap. UnloadContent
 * clears the loaded flag so that a refresh still in flight does not restart polling. Toggles
 * change the bound property first and then send the setting on a background task, and the next
 * poll overwrites the value with what the board reports.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceService.Devices;
using LibVLCSharp.Shared;
using Microsoft.Extensions.DependencyInjection;
using System;
using UCBService = UCBMonitorService;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Bririlix.Configuration;
using System.Timers;
using Bririlix.Extensions;
using System.ComponentModel.DataAnnotations;
using static Bririlix.ViewModels.UpFrontSelectionsViewModel;
using static Bririlix.Configuration.BririlixConfiguration;
using Avalonia.Rendering;
using LibVLCSharp.Avalonia;
using NLog;

/// <summary>
/// MANAGEMENT OF UCB MACHINE HUB
/// </summary>
/// 
namespace Bririlix.ViewModels
{
    public partial class UCBHubViewModel : ObservableObject, iViewModel
    {
        #region METHOD INIT
        /// <summary>
        /// Read-only display strings filled by GetUCBInfo. Each holds PENDING, UNAVAILABLE, ERROR,
        /// NOT_SET or a value parsed from the board's reply.
        /// </summary>
        [ObservableProperty] private string doorState;
        [ObservableProperty] private string firmwareRevision;
        [ObservableProperty] private string machineType;
        [ObservableProperty] private string motorCount;
        /// <summary>
        /// Shows the board clock as the short date and short time of the current culture. SetClock
        /// refuses to open the editor while this text contains ERROR.
        /// </summary>
        [ObservableProperty] private string uCBTime;
        /// <summary>
        /// The UCBClock* fields are the set-clock editor's display. They are rebuilt from dtNew by
        /// RefreshUCBSetClockDisplay after every edit.
        /// </summary>
        [ObservableProperty] private string uCBClockMonth;
        [ObservableProperty] private string uCBClockDay;
        [ObservableProperty] private string uCBClockYear;
        [ObservableProperty] private string uCBClockHour;
        [ObservableProperty] private string uCBClockMinute;
        [ObservableProperty] private string uCBClockAmPm;
        [ObservableProperty] private string uCBBootVersion;
        [ObservableProperty] private string uCBAssetID;

        /// <summary>
        /// Option flags bound to toggle buttons. Each poll overwrites them from the board, except
        /// MerchantModeEnabled, which comes from the local configuration.
        /// </summary>
        [ObservableProperty] private bool billEscrowEnabled;
        [ObservableProperty] private bool forceVendEnabled;
        [ObservableProperty] private bool autoHomingEnabled;
        [ObservableProperty] private bool multiVendEnabled;
        [ObservableProperty] private bool merchantModeEnabled;
        [ObservableProperty] private bool setClockVisible;

        /// <summary>
        /// Set during the 250 ms pause before a view change so that the buttons cannot be pressed
        /// twice.
        /// </summary>
        [ObservableProperty] private bool disableButtons;

        /// <summary>
        /// Both timers are one-shot (AutoReset false), and GetUCBInfo restarts only the update
        /// timer. The init timer therefore fires once per LoadContent.
        /// </summary>
        private System.Timers.Timer UCBUpdateTimer;
        private System.Timers.Timer initRequestTimer;
        /// <summary>
        /// Written on the UI side by Load/UnloadContent and read after the await in GetUCBInfo,
        /// which can resume on a pool thread. It is volatile so that thread sees the latest value.
        /// </summary>
        private volatile bool loaded;

        private static NLog.Logger logger = LogManager.GetLogger("UCB");

        /// <summary>
        /// Revision reply from the latest poll. When the board is unavailable it holds a made-up
        /// result whose fields carry COMMUNICATION_DOWN.
        /// </summary>
        private RevisionResult? rev;

        private const string COMMUNICATION_DOWN = "COMMUNICATION LOST";
        private const string PENDING = "Pending . . .";
        private const string UNAVAILABLE = "Unavailable";
        private const string ERROR = "ERROR";
        private const string NOT_SET = "Not Set";

        /// <summary>
        /// Scratch buffers shared by the parsing steps in GetUCBInfo and by GetUCBSetting. Each
        /// value is overwritten by the next request.
        /// </summary>
        private string result = string.Empty;
        private string response = string.Empty;

        private string[] sels;

        /// <summary>
        /// dt is the board time from the last successful parse. dtNew is the copy the operator
        /// edits in the set-clock panel, and only SaveClock sends it to the board.
        /// </summary>
        private DateTime dt;
        private DateTime dtNew;

        private GeneralDialogViewModel gdvm;
        private BririlixConfiguration ventureConfig;

        private UCBService.iUCBMonitorService UCBMonitorService;

        #endregion

        #region COMMAND METHODS
        public System.Windows.Input.ICommand SetClockCommand { get; private set; }
        public System.Windows.Input.ICommand SetClockParameterCommand { get; private set; }
        public System.Windows.Input.ICommand SyncClockCommand { get; private set; }
        public System.Windows.Input.ICommand SaveClockCommand { get; private set; }
        public System.Windows.Input.ICommand CancelClockCommand { get; private set; }

        public System.Windows.Input.ICommand BillEscrowToggleCommand { get; private set; }
        public System.Windows.Input.ICommand ForceVendTogggleCommand { get; private set; }
        public System.Windows.Input.ICommand AutoHomingToggleCommand { get; private set; }
        public System.Windows.Input.ICommand MultiVendToggleCommand { get; private set; }
        public System.Windows.Input.ICommand MerchantModeToggleCommand { get; private set; }
        public System.Windows.Input.ICommand DexExportCommand { get; private set; }
        public System.Windows.Input.ICommand DropSensorsCommand { get; private set; }
        public System.Windows.Input.ICommand LEDLightingCommand { get; private set; }
        public System.Windows.Input.ICommand LockoutManagerCommand { get; private set; }
        public System.Windows.Input.ICommand MotorCouplingCommand { get; private set; }
        public System.Windows.Input.ICommand TemperatureSetupCommand { get; private set; }
        public System.Windows.Input.ICommand UpFrontSelectionsCommand { get; private set; }
        public System.Windows.Input.ICommand KeypadEmulatorCommand { get; private set; }

        public System.Windows.Input.ICommand SaveChangesCommand { get; private set; }
        public System.Windows.Input.ICommand ExitCommand { get; private set; }

        /// <summary>
        /// Wires each command to its handler and builds the timers without starting them. Nothing
        /// talks to the board until LoadContent runs.
        /// </summary>
        public UCBHubViewModel(UCBService.iUCBMonitorService ucb, BririlixConfiguration config)
        {

            UCBMonitorService = ucb;
            ventureConfig = config;

            SetClockCommand = new RelayCommand(SetClock);
            SetClockParameterCommand = new RelayCommand<string>(SetClockParameter);
            SyncClockCommand = new RelayCommand(SyncClock);
            SaveClockCommand = new RelayCommand(SaveClock);
            CancelClockCommand = new RelayCommand(CancelClock);


            BillEscrowToggleCommand = new RelayCommand(ToggleBillEscrow);
            ForceVendTogggleCommand = new RelayCommand(ToggleForceVend);
            AutoHomingToggleCommand = new RelayCommand(ToggleAutoHoming);
            MultiVendToggleCommand = new RelayCommand(ToggleMultiVend);
            MerchantModeToggleCommand = new RelayCommand(ToggleMerchantMode);
            DexExportCommand = new RelayCommand(DexExport);
            DropSensorsCommand = new RelayCommand(DropSensors);
            LEDLightingCommand = new RelayCommand(LEDLighting);
            LockoutManagerCommand = new RelayCommand(LockoutManager);
            MotorCouplingCommand = new RelayCommand(MotorCoupling);
            TemperatureSetupCommand = new RelayCommand(TemperatureSetup);
            UpFrontSelectionsCommand = new RelayCommand(UpFrontSelections);
            KeypadEmulatorCommand = new RelayCommand(KeypadEmulator);

            SaveChangesCommand = new RelayCommand(SaveAndExit);
            ExitCommand = new RelayCommand(Cancel);

            // Delay between the end of one refresh and the start of the next.
            UCBUpdateTimer = new System.Timers.Timer(15000);
            UCBUpdateTimer.AutoReset = false;
            UCBUpdateTimer.Elapsed += UCBUpdateTimer_Elapsed;

            // Delay before the first refresh after the view loads.
            initRequestTimer = new System.Timers.Timer(3000);
            initRequestTimer.AutoReset = false;
            initRequestTimer.Elapsed += InitRequestTimer_Elapsed;

        }
        /// <summary>
        /// Resets every display value to PENDING and every board flag to false, so stale values
        /// from an earlier visit are not shown, and then schedules the first poll.
        /// </summary>
        public void LoadContent()
        {
            MachineType = PENDING;
            UCBBootVersion = PENDING;
            FirmwareRevision = PENDING;
            UCBAssetID = PENDING;
            DoorState = PENDING;
            MotorCount = PENDING;
            UCBTime = PENDING;

            BillEscrowEnabled = false;
            ForceVendEnabled = false;
            AutoHomingEnabled = false;
            MultiVendEnabled = false;
            DisableButtons = false;

            // Merchant mode is a local configuration setting, so it can be shown right away
            // without asking the board.
            MerchantModeEnabled = ventureConfig.MachineMode == UCBMachineMode.MERCHANT;
            SetClockVisible = false;


            //  Give the software a chance to retrieve initial parameters from the UCB
            loaded = true;
            initRequestTimer.Start();
        }

        /// <summary>
        /// Fetches and parses all board values. It is async void because it is fired from timer
        /// events, so its own catch block is the only place its exceptions are handled.
        /// </summary>
        private async void GetUCBInfo()
        {
            try
            {
                //  Stop the timers until we update
                initRequestTimer.Stop();
                UCBUpdateTimer.Stop();

                // The board calls run inside this delegate, on the UI thread at background
                // priority, so the property changes raise their notifications on the UI thread.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    
                    //  Get the revision data first
                    rev = UCBMonitorService.Available ? UCBMonitorService.GetUCBRevision() : new RevisionResult() { MachineId = COMMUNICATION_DOWN, FirmwareRelease = COMMUNICATION_DOWN };

                    // Reached only when the board reports available but returns no revision,
                    // because the unavailable case builds a non-null result above.
                    if (rev == null)
                    {
                        //  We didn't get a response from the UCB
                        MachineType = UNAVAILABLE;
                        UCBBootVersion = UNAVAILABLE;
                        FirmwareRevision = UNAVAILABLE;
                        UCBAssetID = UNAVAILABLE;
                        DoorState = UNAVAILABLE;
                        MotorCount = UNAVAILABLE;
                        UCBTime = UNAVAILABLE;

                        BillEscrowEnabled = false;
                        ForceVendEnabled = false;
                        AutoHomingEnabled = false;
                        MultiVendEnabled = false;
                        MerchantModeEnabled = ventureConfig.MachineMode == UCBMachineMode.MERCHANT;
                        // Returning here skips the board queries and ends this delegate. Polling
                        // still restarts below.
                        return;
                    }

                    if (UCBMonitorService.Available)
                    {
                        //  Machine type
                        MachineType = rev.MachineId;

                        //  Boot version
                        result = UCBMonitorService.GetSettingElement("boot").Replace("\r\n", string.Empty);

                        if (string.IsNullOrEmpty(result) == false)
                        {
                            // Keeps the text after the last '#'. If there is no '#', LastIndexOf
                            // gives -1 and the whole string is kept. An empty reply leaves the
                            // previous value on screen.
                            UCBBootVersion = result.Substring(result.LastIndexOf('#') + 1);
                        }
                        //  Firmware version
                        FirmwareRevision = rev.FirmwareRelease.Trim();

                        //  UCB Asset ID
                        UCBAssetID = NOT_SET;
                        result = UCBMonitorService.GetSettingElement("asset").Replace("\r\n", string.Empty);

                        if (string.IsNullOrEmpty(result) == false)
                        {
                            // Takes the text after the last ';' only when some exists. For
                            // example, "x;" has length 2 and its last ';' is at index 1, and 2 > 2
                            // is false, so NOT_SET stays.
                            if (result.Length > (result.LastIndexOf(';') + 1))
                            {
                                UCBAssetID = result.Substring(result.LastIndexOf(';') + 1);
                            }
                        }


                        //  Door State
                        DoorState = UCBMonitorService.DoorOpen ? "OPEN" : "CLOSED";

                        //  Motor Count
                        result = UCBMonitorService.GetSelections();

                        if (!string.IsNullOrEmpty(result))
                        {
                            sels = result.Split(';');

                            if (sels.Length != 0)
                            {
                                // A selections reply of "a;b;c;" splits into 4 parts, so the count
                                // is 3; the count is one less than the number of parts. An empty
                                // reply leaves the previous count on screen.
                                MotorCount = (sels.Length - 1).ToString();
                            }
                            else
                            {
                                MotorCount = ERROR;
                            }
                        }

                        //  Clock
                        result = GetUCBSetting("ddmmyyyy");
                        // Keeps the text after the last ';'. If there is no ';', the whole reply
                        // is kept and then parsed.
                        result = result.Substring(result.LastIndexOf(";") + 1);

                        try
                        {
                            if (!string.IsNullOrEmpty(result))
                            {
                                // Accepts day and month without leading zeros and a 24-hour clock.
                                // A parse failure is only logged, so UCBTime and dt keep their
                                // previous values.
                                dt = DateTime.ParseExact(result, "d/M/yyyy H:m", CultureInfo.InvariantCulture);
                                UCBTime = dt.ToShortDateString() + " " + dt.ToShortTimeString();
                            }
                            else
                            {
                                UCBTime = ERROR;
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, "Unable to parse date time from UCB");
                        }
                        //  Bill Escrow
                        result = GetUCBSetting("set.escrow");
                        // Each flag is read from the last character of the reply: "1" means on,
                        // and anything else, including an empty reply, means off.
                        BillEscrowEnabled = result.EndsWith("1") ? true : false;

                        //  Force Vend
                        result = GetUCBSetting("set.forceVend");
                        ForceVendEnabled = result.EndsWith("1") ? true : false;

                        //  Auto Homing
                        result = GetUCBSetting("set.DropHome");
                        AutoHomingEnabled = result.EndsWith("1") ? true : false;

                        //  Single Vend
                        result = GetUCBSetting("set.setSingleVend");
                        // The board stores single-vend, so the flag is inverted: a reply ending in
                        // "0" means multi-vend is enabled.
                        MultiVendEnabled = result.EndsWith("0") ? true : false;

                        //  Merchant Mode
                        MerchantModeEnabled = ventureConfig.MachineMode == UCBMachineMode.MERCHANT;
                    }
                    else
                    {
                        //  No board: show the communication-lost result
                        MachineType = rev.MachineId;
                        FirmwareRevision = rev.FirmwareRelease;
                        UCBBootVersion = UNAVAILABLE;
                        UCBAssetID = UNAVAILABLE;
                        DoorState = UNAVAILABLE;
                        MotorCount = UNAVAILABLE;
                        UCBTime = UNAVAILABLE;
                    }

                }, Avalonia.Threading.DispatcherPriority.Background);

                //  Start the timers again, unless the view was unloaded meanwhile
                if (loaded)
                {
                    // Restarts only if UnloadContent did not run during the await. Otherwise
                    // polling would continue after the view is gone.
                    UCBUpdateTimer.Start();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Unable to update UCB info");
            }
        }
        /// <summary>
        /// Sends one setting request and strips CRLF pairs from the reply. The raw reply is also
        /// kept in the response field.
        /// </summary>
        private string GetUCBSetting(string request)
        {
            response = UCBMonitorService.GetSettingElement(request);
            return response.Replace("\r\n", string.Empty);
        }

        /// <summary>
        /// Both timer events go to the same refresh. Timers elapse on a pool thread, and GetUCBInfo
        /// moves the work to the UI dispatcher itself.
        /// </summary>
        private void InitRequestTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            GetUCBInfo();
        }

        private void UCBUpdateTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            GetUCBInfo();
        }

        /// <summary>
        /// Stops polling. Clearing loaded covers a refresh that is already running, and stopping
        /// both timers covers one that has not yet fired.
        /// </summary>
        public void UnloadContent()
        {
            loaded = false;
            initRequestTimer.Stop();
            UCBUpdateTimer.Stop();
        }


        private void SetClock()
        {
            // The editor opens only while the display has no ERROR text. The editor starts from
            // dt, the last time parsed from the board.
            if (UCBTime.ToUpper().Contains(ERROR))
            {
                ShowMessage("Unable to set clock at this time", MessageIcon.Error, 3000);
                return;
            }

            SetClockVisible = true;
            dtNew = dt;
            RefreshUCBSetClockDisplay();
        }

        private void RefreshUCBSetClockDisplay()
        {
            UCBClockMonth = dtNew.Month.ToString();
            UCBClockDay = dtNew.Day.ToString();
            UCBClockYear = dtNew.Year.ToString();

            // Converts to 12-hour form only for hours above 12. For example, hour 15 shows "3",
            // while hour 0 shows "0" and hour 12 shows "12".
            UCBClockHour = dtNew.Hour > 12 ? (dtNew.Hour - 12).ToString(): dtNew.Hour.ToString();
            UCBClockMinute = dtNew.Minute.ToString();
            // The AM/PM marker is taken from the end of the current culture's short time string,
            // so it depends on that culture's format.
            UCBClockAmPm = dtNew.ToString("t").GetTrailingCharacters(2);
        }
        /// <summary>
        /// Each button nudges dtNew with DateTime arithmetic, so values carry over. DAY_UP on a
        /// month's last day moves to the next month, and AddMonths clamps the day to the new
        /// month's length. An unknown parameter leaves dtNew unchanged but still refreshes the
        /// display.
        /// </summary>
        private void SetClockParameter(string parameter)
        {
            switch (parameter)
            {
                //  Date
                case "MONTH_UP": dtNew = dtNew.AddMonths(1); break;
                case "MONTH_DOWN": dtNew = dtNew.AddMonths(-1); break;
                case "DAY_UP": dtNew = dtNew.AddDays(1); break;
                case "DAY_DOWN": dtNew = dtNew.AddDays(-1); break;
                case "YEAR_UP": dtNew = dtNew.AddYears(1); break;
                case "YEAR_DOWN": dtNew = dtNew.AddYears(-1); break;

                //  Time
                case "HOUR_UP": dtNew = dtNew.AddHours(1); break;
                case "HOUR_DOWN": dtNew = dtNew.AddHours(-1); break;
                case "MINUTE_UP": dtNew = dtNew.AddMinutes(1); break;
                case "MINUTE_DOWN": dtNew = dtNew.AddMinutes(-1); break;
                // AM/PM flips by moving 12 hours, which can also change the date when the shift
                // crosses midnight.
                case "AMPM_UP": dtNew = dtNew.AddHours(12); break;
                case "AMPM_DOWN": dtNew = dtNew.AddHours(-12); break;
            }

            RefreshUCBSetClockDisplay();
        }
        /// <summary>
        /// Loads the PC's local time into the editor without sending it. SaveClock still has to be
        /// pressed.
        /// </summary>
        private void SyncClock()
        {
            dtNew = DateTime.Now;
            RefreshUCBSetClockDisplay();
        }
        private void SaveClock()
        {
            // Builds day/month/two-digit-year and a 24-hour time. The hour is zero-padded by "HH"
            // (9 becomes "09"), while day, month and minute are not padded (minute 7 becomes "7").
            string saveDate = $"{dtNew.Day}/{dtNew.Month}/{dtNew.Year.ToString().GetTrailingCharacters(2)} {dtNew.ToString("HH")}:{dtNew.Minute}";
            // Called synchronously on the command's thread. Unlike the toggles, it has no
            // exception handling here.
            UCBMonitorService.ChangeSetting("set.ddmmyyyy", saveDate);
            // Shows PENDING until the next poll reads the clock back from the board.
            UCBTime = PENDING;
            SetClockVisible = false;
        }
        private void CancelClock()
        {
            SetClockVisible = false;
        }

        /// <summary>
        /// The toggles flip the bound flag first, so the UI responds at once, and then send the new
        /// value. If sending fails, the error is only logged and the flag is not reverted until the
        /// next poll.
        /// </summary>
        private void ToggleBillEscrow()
        {
            BillEscrowEnabled = !BillEscrowEnabled;
            SendToggleRequest("set.escrow", BillEscrowEnabled ? "1" : "0");
        }
        private void ToggleForceVend()
        {
            ForceVendEnabled = !ForceVendEnabled;
            SendToggleRequest("set.forceVend", ForceVendEnabled ? "1" : "0");
        }
        private void ToggleAutoHoming()
        {
            AutoHomingEnabled = !AutoHomingEnabled;
            SendToggleRequest("set.DropHome", AutoHomingEnabled ? "1" : "0");
        }
        private void ToggleMultiVend()
        {
            MultiVendEnabled = !MultiVendEnabled;
            SetMultiVend();
        }
        /// <summary>
        /// Runs off the UI thread. It saves the shopping-cart option to the configuration and sends
        /// the inverse value to the board's single-vend setting.
        /// </summary>
        private async void SetMultiVend()
        {
            await Task.Factory.StartNew(() =>
            {
                ventureConfig.ShoppingCartEnable = MultiVendEnabled;
                SendToggleRequest("set.setSingleVend", MultiVendEnabled ? "0" : "1");
                ventureConfig.Save();
            });
        }

        private void ToggleMerchantMode()
        {
            MerchantModeEnabled = !MerchantModeEnabled;
            SetMerchantMode();

        }

        /// <summary>
        /// Merchant mode changes only the local configuration and is never sent to the board.
        /// Turning it off selects REVISION_DOOR mode.
        /// </summary>
        private async void SetMerchantMode()
        {
            await Task.Factory.StartNew(() =>
            {
                ventureConfig.MachineMode = MerchantModeEnabled ? UCBMachineMode.MERCHANT : UCBMachineMode.REVISION_DOOR;
                ventureConfig.Save();
            });
        }

        /// <summary>
        /// Runs the board call on a background task. Awaiting it inside try lets a failure from
        /// ChangeSetting reach this catch block and be logged instead of escaping an async void
        /// method.
        /// </summary>
        private async void SendToggleRequest(string setting, string value)
        {
            try
            {
                await Task.Factory.StartNew(() => UCBMonitorService.ChangeSetting(setting, value));
            }
            catch(Exception e)
            {
                logger.Error(e, $"Unable to change the {setting} setting in the UCB");
            }
        }

        /// <summary>
        /// Disables the buttons, waits 250 ms, switches to the view model resolved from the
        /// container, and re-enables the buttons. DropSensors follows the same pattern.
        /// </summary>
        private async void DexExport()
        {
            DisableButtons = true;
            await Task.Delay(250);
            this.ChangeView(App.Current.IoC.GetService<DexExportViewModel>());
            DisableButtons = false;
        }

        private async void DropSensors()
        {
            DisableButtons = true;
            await Task.Delay(250);
            this.ChangeView(App.Current.IoC.GetService<DropSensorViewModel>());
            DisableButtons = false;
        }

        private void LEDLighting()
        {

        }

        private void LockoutManager()
        {
            // Switches view immediately, without the button lock and delay used for DEX export and
            // drop sensors.
            this.ChangeView(App.Current.IoC.GetService<LockoutManagerViewModel>());

        }

        private void MotorCoupling()
        {

        }

        private void TemperatureSetup()
        {
            this.ChangeView(App.Current.IoC.GetService<TemperatureManagerViewModel>());

        }

        private void UpFrontSelections()
        {

        }

        private void KeypadEmulator()
        {
            this.ChangeView(App.Current.IoC.GetService<UCBConsoleViewModel>());
        }

        private void SaveAndExit()
        {

        }

        /// <summary>
        /// Returns to the operator menu without saving anything. Polling stops only when
        /// UnloadContent is called.
        /// </summary>
        private void Cancel()
        {
            this.ChangeView(App.Current.IoC.GetService<OperatorMenuViewModel>());
        }

        /// <summary>
        /// Resolves a dialog view model from the container, fills in the text and icon, and shows
        /// it for timeout milliseconds.
        /// </summary>
        private void ShowMessage(string msg, MessageIcon icon, int timeout = 3000)
        {
            gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
            gdvm.SetDialog(msg, icon);
            this.ShowDialog(gdvm, timeout);
        }

        #endregion


    }
}
