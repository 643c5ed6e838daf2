/*
 * Drives the operator menu screen. It shows system and UCB status, keeps the approved UCB firmware
 * list and the software-update banner current, puts every menu action behind an administrator
 * keypad, and can import offline content from a USB drive into the database. LoadContent resets
 * the screen state, then starts offlineTimer and activityBlockTimer and begins LoadSystemInfo,
 * which ends by starting the GetUCBInfo polling cycle. Each offlineTimer tick runs CheckInternet,
 * which steps from a connectivity probe to GetWebVersions, then to CheckSoftwareVersion, then
 * stops the timer, using flags kept in fields between ticks. Menu buttons record a
 * RequestedService and open the keypad; KeypadSubmit checks the code and dispatches to the
 * matching feature. UnloadContent stops all six timers.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DeviceService;
using DeviceService.Devices;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using UCBMonitorService;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Models;
using Bririlix.Services;

namespace Bririlix.ViewModels
{
    public partial class OperatorMenuViewModel : ObservableObject, iViewModel
    {
        /// <summary>
        /// Used as both machine ID and firmware text when the monitor is unavailable; the firmware
        /// check compares against it so this text is never reported as uncertified firmware.
        /// </summary>
        const string COMMUNICATION_DOWN = "COMMUNICATION LOST";
        const string WORKING = "WORKING . . .";
        /// <summary>
        /// Serves both as the UCB polling period and as the timeout for the short informational
        /// dialogs shown from this menu.
        /// </summary>
        const int UPDATE_INTERVAL = 5000;
        /// <summary>
        /// Length of the input block after entering the menu; it is also doubled for the import
        /// step pause and is a term in the firmware override code formula in PasswordKeypadSubmit.
        /// </summary>
        const int ACTIVITY_DELAY = 1000;
        /// <summary>
        /// Used for the admin access window, the import processing dialog timeout and the UCB
        /// events dialog timeout.
        /// </summary>
        const int FIVE_MINUTES = 300000;       // Five minutes

        /// <summary>
        /// Entering this code in the admin keypad only arms the override state; KeypadSubmit then
        /// hides the keypad without running any requested service.
        /// </summary>
        private const string UNLOCK_CODE = "UNLOCK_CODE_PLACEHOLDER";
        /// <summary>
        /// Accepted by KeypadSubmit only after the override state has been armed;
        /// AdminPasswordOverride submits it directly.
        /// </summary>
        private const string OVERRIDE_CODE = "OVERRIDE_CODE_PLACEHOLDER";

        private readonly iDeviceService deviceService;
        private readonly iUCBMonitorService UCBMonitorService;
        private readonly MiddlewareService.iMiddlewareService middlewareService;
        private readonly iLanguageService languageService;
        private readonly BririlixConfiguration ventureConfig;

        private System.Timers.Timer offlineTimer;                   // Checks for internet
        private System.Timers.Timer UCBUpdateTimer;                 // Refresh the UCB Info
        private System.Timers.Timer waitTimer;                      // Wait for Admin input
        private System.Timers.Timer activityBlockTimer;             // Block activity upon entry
        private System.Timers.Timer resetAdminAccessTimer;          // Re-prompt for login after all feature access
        /// <summary>
        /// Ticks every 10 ms and lowers UpdatePBValue by one from 1000, so the update banner closes
        /// on its own after roughly ten seconds unless ignored or dismissed first.
        /// </summary>
        private System.Timers.Timer updateProgressTimer;            // Displays a progress bar that depicts update dialog close 

        /// <summary>
        /// GetUCBInfo sends the offline alert only when the monitor's last good read is at or after
        /// this value, then moves this value up to that read time.
        /// </summary>
        private DateTime offlineMessageTimestamp = DateTime.Now;    // Tracks last message time
        /// <summary>
        /// Set to DateTime.MinValue converted to UTC; the middleware's last product and sale
        /// timestamps are compared against it to show the "no updates" or "no sales" text.
        /// </summary>
        private DateTime DTDefault;

        private SystemInfoItemViewModel infoItem;
        private MainWindowViewModel mainVM;
        private ProcessingDialogViewModel processingVM;
        private GeneralDialogViewModel generalVM;

        /// <summary>
        /// Deadline for the IP address polling loop in LoadSystemInfo; it starts at the current
        /// time and is moved 30 seconds ahead once the placeholders are published.
        /// </summary>
        private DateTime end;

        private List<SystemInfoItemViewModel> infoItems;
        private List<SystemInfoItemViewModel> ucbItems;
        private RevisionResult rev;
        private Version appVersion;
        private string taskResult;
        private string spc;
        private string IPID1;
        private string IPID2;
        private string ucbRevision;
        private string result;
        private string message;
        private string name;
        private string osVersion;
        private string keypadText;
        private string availableVersion;        // Available software release version
        private string[] revisions;             // Approved firmware versions
        private string[] consoleResult;
        private List<string> UCBfirmwareRevisions;                // Dynamic list populated from DB

        /// <summary>
        /// Records which feature the pending keypad entry will unlock; KeypadSubmit switches on it
        /// and resets it to UNKNOWN after a successful entry.
        /// </summary>
        private RequestedService RequestedService = RequestedService.UNKNOWN;

        /// <summary>
        /// Set by a CANCEL import message or by any failing import stage and checked between
        /// stages; TaskFailed tells a failure apart from a user cancel when the final dialog is
        /// chosen.
        /// </summary>
        private bool CancelCurrentTask = false;
        private bool TaskFailed = false;
        private bool healthFail = false;
        private bool tempProbeInstalled = false;
        private bool ip1 = false;
        private bool ip2 = false;
        private bool next = false;
        /// <summary>
        /// Cleared again by ResetAdminAccess when the five-minute resetAdminAccessTimer expires.
        /// </summary>
        private bool adminPasswordEntered = false;                //One time entry for admin to enter password
        private bool adminOverrideEntered = false;
        /// <summary>
        /// While false, each online tick of CheckInternet calls GetWebVersions; LoadContent sets it
        /// back to false each time the menu loads.
        /// </summary>
        private bool ucbFirmwareUpdated = false;
        private bool updateAvailable = false;
        /// <summary>
        /// While false and the firmware step is done, CheckInternet calls CheckSoftwareVersion;
        /// that method sets it to true at its end, and so does LoadContent.
        /// </summary>
        private bool updateCheckComplete = false;

        private int tempValue;
        private int index;

        /// <summary>
        /// Static field shared by all instances; the constructor assigns one client, and
        /// CheckSoftwareVersion replaces it with a new client that has a different base address.
        /// </summary>
        private static HttpClient client;

        private HttpResponseMessage updateResponseMessage;
        private UpdateRequest updateRequest;
        private UpdateResponse updateResponse;

        /// <summary>
        /// Appended as the query string to the relative VersionStatus path in CheckSoftwareVersion.
        /// </summary>
        private const string API_VERSION = "?api-version=3.1";

        private string jsonRequest;
        private string strResponse;

        private StringContent content;

        /// <summary>
        /// One named logger shared by every instance of the class.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");

        [ObservableProperty]
        private string currentDate;

        [ObservableProperty]
        private string operatorMenuText;

        [ObservableProperty]
        private string deviceName;

        [ObservableProperty]
        private string ucbInfoText;

        [ObservableProperty]
        private string informationText;

        [ObservableProperty]
        private List<SystemInfoItemViewModel> ucbInfoItems;

        [ObservableProperty]
        private List<SystemInfoItemViewModel> systemInfoItems;

        [ObservableProperty]
        private string getProductsText;

        [ObservableProperty]
        private string managePOGText;

        [ObservableProperty]
        private string ucbConsoleText;

        [ObservableProperty]
        private string restartText;

        [ObservableProperty]
        private string showEventsText;

        [ObservableProperty]
        private string setupText;

        [ObservableProperty]
        private string consoleText;

        [ObservableProperty]
        private string dbBrowserText;

        [ObservableProperty]
        private string exitText;

        [ObservableProperty]
        private bool errorVisible;

        [ObservableProperty]
        private string errorMessage;

        /// <summary>
        /// Set to 1 when an API connection state exists and the error row is in use, and to 2 when
        /// there is none; the event handler never changes it after construction.
        /// </summary>
        [ObservableProperty]
        private int errorRowSpan;

        [ObservableProperty]
        private bool offlineVisible;

        /// <summary>
        /// Set in GetUCBInfo when the reported firmware is not in the approved list; it is cleared
        /// only in LoadContent, so the warning persists across polls.
        /// </summary>
        [ObservableProperty]
        private bool wrongFirmwareVisible;

        [ObservableProperty]
        private string wrongFirmware;

        [ObservableProperty]
        private bool ucbCommFail;

        [ObservableProperty]
        private bool restartUCBVisible;

        [ObservableProperty]
        private string restartUCBText;

        [ObservableProperty]
        private bool retryInProgress;

        [ObservableProperty]
        private bool adminKeypadVisible;

        /// <summary>
        /// True when the menu is entered and cleared by activityBlockTimer one second later, which
        /// blocks taps made right after the screen opens.
        /// </summary>
        [ObservableProperty]
        private bool activityBlockVisible;

        [ObservableProperty]
        private Bitmap logoImage;

        [ObservableProperty]
        private bool passwordKeypadVisible;

        [ObservableProperty]
        private string passwordText;

        [ObservableProperty]
        private string ventureUpdateName;

        [ObservableProperty]
        private string ventureUpdateDescription;

        [ObservableProperty]
        private string ventureUpdateTitle;

        [ObservableProperty]
        private string ignoreButtonText;

        [ObservableProperty]
        private string dismissButtonText;

        [ObservableProperty]
        private bool showUpdateDialog;

        /// <summary>
        /// Bound to the update banner's countdown bar; it starts at 1000 and drops by one each
        /// progress timer tick.
        /// </summary>
        [ObservableProperty]
        private double updatePBValue;

        /// <summary>
        /// Each command is assigned once in the constructor and bound to a private handler.
        /// </summary>
        public ICommand GetMediaAndProductsCommand { get; private set; }
        public ICommand ManagePOGCommand { get; private set; }
        public ICommand UCBSetupCommand { get; private set; }
        public ICommand ExitToSystemCommand { get; private set; }
        public ICommand ShowEventsCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand ShowSettingsCommand { get; private set; }
        public ICommand RestartUCBCommand { get; private set; }
        public ICommand KeypadTextCommand { get; private set; }
        public ICommand KeypadEnterCommand { get; private set; }
        public ICommand PWDKeypadTextCommand { get; private set; }
        public ICommand PWDKeypadEnterCommand { get; private set; }
        public ICommand AcceptFirmwareCommand { get; private set; }
        public ICommand IgnorReleaseCommand { get; private set; }
        public ICommand DismissUpdateCommand { get; private set; }

        /// <summary>
        /// Stores the services, builds the commands and timers, round-trips the firmware list
        /// setting, mirrors the current API connection state into the error banner, and subscribes
        /// to API connection changes and import/export messages.
        /// </summary>
        public OperatorMenuViewModel(iDeviceService devSvc, iUCBMonitorService ucbSvc, MiddlewareService.iMiddlewareService mwSvc, iLanguageService lngSvc, BririlixConfiguration config)
        {
            deviceService = devSvc;
            UCBMonitorService = ucbSvc;
            middlewareService = mwSvc;
            languageService = lngSvc;
            ventureConfig = config;

            GetMediaAndProductsCommand = new RelayCommand(GetMediaAndProducts);
            ManagePOGCommand = new RelayCommand(ManagePOGRequest);
            UCBSetupCommand = new RelayCommand(ShowUCBSetupRequest);
            ExitToSystemCommand = new RelayCommand(ExitToSystemRequest);
            ShowEventsCommand = new RelayCommand(ShowUCBEvents);
            ExitCommand = new RelayCommand(ExitMenu);
            ShowSettingsCommand = new RelayCommand(ShowSettingsRequest);
            RestartUCBCommand = new RelayCommand(RestartUCBService);
            KeypadTextCommand = new RelayCommand<string>(KeypadEntry);
            KeypadEnterCommand = new RelayCommand(KeypadSubmit);
            PWDKeypadTextCommand = new RelayCommand<string>(PasswordKeypadEntry);
            PWDKeypadEnterCommand = new RelayCommand(DoPasswordSubmit);
            AcceptFirmwareCommand = new RelayCommand(AcceptUntestedFirmware);
            IgnorReleaseCommand = new RelayCommand(IgnoreRelease);
            DismissUpdateCommand = new RelayCommand(DismissRelease);

            // Initialize collections 

            infoItems = new List<SystemInfoItemViewModel>();
            ucbItems = new List<SystemInfoItemViewModel>();

            offlineTimer = new System.Timers.Timer();
            // AutoReset is left at its default, so this probe repeats every five seconds until
            // CheckInternet or UnloadContent stops it.
            offlineTimer.Interval = 5000;	// 5 seconds
            offlineTimer.Elapsed += OnlineTimer_Elapsed;

            UCBUpdateTimer = new System.Timers.Timer();
            UCBUpdateTimer.Interval = UPDATE_INTERVAL;	// 5 seconds
            UCBUpdateTimer.Elapsed += UCBUpdateTimer_Elapsed;

            waitTimer = new System.Timers.Timer();
            waitTimer.Interval = 6000;	// 6 seconds
            // One-shot timer: KeypadEntry and PasswordKeypadEntry stop and restart it, so a keypad
            // hides six seconds after the last key press.
            waitTimer.AutoReset = false;
            waitTimer.Elapsed += WaitTimer_Elapsed;

            activityBlockTimer = new System.Timers.Timer();
            activityBlockTimer.Interval = ACTIVITY_DELAY; // 1 second
            activityBlockTimer.AutoReset = false;
            activityBlockTimer.Elapsed += ActivityBlockTimer_Elapsed;

            // One-shot five-minute window started after each accepted admin entry; when it fires,
            // the password has to be entered again.
            resetAdminAccessTimer = new System.Timers.Timer(FIVE_MINUTES);
            resetAdminAccessTimer.AutoReset = false;
            resetAdminAccessTimer.Elapsed += ResetAdminAccessTimer_Elapsed;

            updateProgressTimer = new System.Timers.Timer();
            updateProgressTimer.Interval = 10;	// .01 second
            // Repeating 10 ms tick that drives the banner countdown until UpdatePBValue reaches
            // zero.
            updateProgressTimer.AutoReset = true;
            updateProgressTimer.Elapsed += UpdateProgressTimer_Elapsed;

            // Starting offline makes the first CheckInternet tick run the connectivity probe
            // before any web version work.
            OfflineVisible = true;
            UcbCommFail = false;
            revisions = null;           //  This array is filled with approved UCB versions
            this.RequestedService = RequestedService.UNKNOWN;
            AdminKeypadVisible = false;
            adminPasswordEntered = false;
            PasswordKeypadVisible = false;
            ActivityBlockVisible = true;
            // Splits the stored comma-separated firmware list and writes it back joined with
            // commas, so "a,b" becomes ["a","b"] and then "a,b" again; the configuration is
            // reloaded from the database after that write.
            UCBfirmwareRevisions = ventureConfig.GetSetting("FirmwareVersions").Value.Split(',').ToList();
            ventureConfig.UpdateOrAddSetting("FirmwareVersions", string.Join(',', UCBfirmwareRevisions));
            ventureConfig.LoadFromDB();

            middlewareService.APIConnectionUpdated += MiddlewareService_APIConnectionUpdated;

            // A null state means no connection result has been reported yet, so the error banner
            // stays hidden and the info area takes both rows.
            if (middlewareService.APIConnectionState != null)
            {
                // The banner shows only when the last API response had a non-success status code.
                ErrorVisible = middlewareService.APIConnectionState.IsSuccessStatusCode ? false : true;
                // The message is built from the reason phrase even on success; it is only seen
                // when ErrorVisible is true.
                ErrorMessage = $"UNABLE TO CONNECT TO EQUIPMENT API REASON: {middlewareService.APIConnectionState.ReasonPhrase.ToUpper()}";
                ErrorRowSpan = 1;
            }
            else
            {
                ErrorVisible = false;
                ErrorRowSpan = 2;
            }

            // The base address only applies to relative URIs; the connectivity probe in
            // CheckInternet uses an absolute URI.
            client = new HttpClient { BaseAddress = new Uri("https://www.vendor.example") };

            // The default messenger holds this recipient weakly; each ImportExportMessage is
            // routed to HandleOperationRequest.
            WeakReferenceMessenger.Default.Register<ImportExportMessage>(this, (r, m) =>
            {
                HandleOperationRequest(m);
            });
        }

        /// <summary>
        /// Called each time the menu becomes the current view: it resets labels and flags, fills
        /// the info lists, and starts the timers that drive connectivity checks and the input
        /// block.
        /// </summary>
        public void LoadContent()
        {
            // Stopped first so a pending tick cannot run CheckInternet while the flags below are
            // being reset.
            offlineTimer.Stop();
            // Cleared because LoadSystemInfo appends to these lists instead of replacing them.
            infoItems?.Clear();
            ucbItems?.Clear();
            CurrentDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " UTC";
            OperatorMenuText = "Operator Menu";
            DeviceName = GetName();
            InformationText = "System Information";
            UcbInfoText = "UCB INFORMATION";
            GetProductsText = "MANAGE" + Environment.NewLine + "CONTENT";
            ManagePOGText = "MANAGE" + Environment.NewLine + "PLANOGRAM";
            UcbConsoleText = "UCB" + Environment.NewLine + "SETUP";
            RestartText = "SERVICE" + Environment.NewLine  + "MENU";
            ShowEventsText = "UCB" + Environment.NewLine + "EVENTS";
            SetupText = "VENTURE" + Environment.NewLine + "SETUP";
            ConsoleText = "Console Terminal";
            DbBrowserText = "Database Browser";
            ExitText = "EXIT MENU";
            RestartUCBText = "Restart UCB";
            IgnoreButtonText = "Ignore This Release";
            DismissButtonText = "Dismiss For Now";
            VentureUpdateTitle = "Venture Update Available";
            VentureUpdateDescription = string.Empty;
            VentureUpdateName = string.Empty;
            WrongFirmware = string.Empty;
            WrongFirmwareVisible = false;
            RestartUCBVisible = false;
            RetryInProgress = false;
            adminOverrideEntered = false;
            ucbFirmwareUpdated = false;
            AdminKeypadVisible = false;
            PasswordKeypadVisible = false;
            ActivityBlockVisible = true;
            updateAvailable = false;
            updateCheckComplete = true;
            // Full value so the banner countdown starts from the top if the banner is shown again.
            UpdatePBValue = 1000;
            // Loads the logo from an Images folder next to the executing assembly.
            LogoImage = new Bitmap($@"{Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)}/Images/venture.png");
            // Used as the line break inside dialog and banner text throughout the class.
            spc = Environment.NewLine;

            CancelCurrentTask = false;

            // LoadSystemInfo is async void; it returns at its first one-second delay and continues
            // later on its own.
            LoadSystemInfo();

            // LoadSystemInfo reads mainVM when it finishes; this assignment runs right after that
            // method yields at its first delay, so mainVM is set by then.
            mainVM = App.Current.IoC.GetService<MainWindowViewModel>();
            mainVM.SetTopMost(false);

            // Runs after the labels above so its "SYNC" or "MANAGE" text replaces the default set
            // earlier in this method.
            SetSyncContentMode();

            // The timers start last, after all flags are reset, so the first tick sees the fresh
            // state.
            offlineTimer.Start();
            activityBlockTimer.Start();            
        }

        /// <summary>
        /// Works as a step sequence across timer ticks: while offline it probes connectivity; once
        /// online it fetches web firmware versions, then checks for a software update, then stops
        /// offlineTimer.
        /// </summary>
        public async void CheckInternet()
        {
            if (OfflineVisible)
            {                       
                try
                {
                    // Sends a HEAD request to the status host and clears the offline flag on a 200
                    // response.
                    await Task.Factory.StartNew(async () =>
                    {
                        using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Head, "https://www.status.example");

                        using (var response = await client.SendAsync(req))
                        {
                            // EnsureSuccessStatusCode throws for any non-2xx status, so only 2xx
                            // responses reach the check below, and only 200 clears the flag.
                            response.EnsureSuccessStatusCode();
                            if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                OfflineVisible = false;
                            }
                        }
                    });
                }
                catch
                {
                    // Any exception caught here leaves the menu marked offline, so the next tick
                    // probes again.
                    OfflineVisible = true;
                }
            }
            else
            {
                // Each online tick advances one step: firmware list first, then the version check,
                // then stopping the timer once both have run.
                if (!ucbFirmwareUpdated)
                {
                    GetWebVersions();
                }
                else if (!updateCheckComplete)
                {
                    CheckSoftwareVersion();
                }
                else
                {
                    offlineTimer.Stop();
                }  
            }
        }

        /// <summary>
        /// Downloads the published UCB version list and adds each Version and SimulatorVersion not
        /// yet stored to the FirmwareVersions setting. When anything was added it saves and shows
        /// an info dialog whose OK reloads the menu. When the list is unchanged it only sets
        /// ucbFirmwareUpdated.
        /// </summary>
        private async void GetWebVersions()
        {
            try
            {
                // Reloads the configuration before reading the setting so the comparison uses the
                // stored list.
                ventureConfig.LoadFromDB();

                // A new local client is used here; it hides the static field of the same name.
                HttpClient client = new();
                string uriString = "https://downloads.vendor.example/VentureUI/Support/UCBVersions.json";
                string serializedJsonString = await client.GetStringAsync(uriString);
                List<UCBVersions> ucbVersionsWeb = new();

                ucbVersionsWeb = Newtonsoft.Json.JsonConvert.DeserializeObject<List<UCBVersions>>(serializedJsonString);

                UCBfirmwareRevisions = ventureConfig.GetSetting("FirmwareVersions").Value.Split(',').ToList();

                List<string> updateVersions = new();                

                // Example: stored "X" and a web entry with Version "A" and SimulatorVersion
                // "A-sim" gives updateVersions ["A","A-sim"], which is saved as "X,A,A-sim".
                foreach (UCBVersions versions in ucbVersionsWeb)
                {
                    if (!UCBfirmwareRevisions.Contains(versions.Version))
                    {
                        updateVersions.Add(versions.Version);
                    }

                    if (!UCBfirmwareRevisions.Contains(versions.SimulatorVersion))
                    {
                        updateVersions.Add(versions.SimulatorVersion);
                    }

                }

                if (updateVersions.Any())
                {
                    foreach (string version in updateVersions)
                    {
                        UCBfirmwareRevisions.Add(version);
                    }

                    // Joined with "," to match the Split(',') used wherever the list is read back.
                    ventureConfig.FirmwareVersions = string.Join(",", UCBfirmwareRevisions);
                    ventureConfig.Save();

                    //  Let the user know something has changed                    

                    List<DialogButton> buttons = new()
                    {
                        new DialogButton(DialogButtonType.OK, async () =>
                        {
                            // Runs when OK is pressed: it shows a processing dialog, then
                            // LoadContent rebuilds the screen. LoadContent clears
                            // ucbFirmwareUpdated, so the next online tick fetches again, finds
                            // nothing new, and only sets the flag.
                            this.CloseDialog();
                            await Task.Delay(ACTIVITY_DELAY);
                            processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();                                                        
                            processingVM.SetDialog("Applying changes" + Environment.NewLine + Environment.NewLine + "Please wait . . .", false, false);
                            this.ShowDialog(processingVM, UPDATE_INTERVAL);

                            ucbFirmwareUpdated = true;      // This bit preserves the UCB Firmware from another overwrite
                            LoadContent();
                        })
                    };

                    GeneralDialogViewModel dlg = App.Current.IoC.GetService<GeneralDialogViewModel>();
                    dlg.SetDialog("UCB Versions have been updated", MessageIcon.Info, buttons);
                    // Shown with a five-second timeout.
                    this.ShowDialog(dlg, UPDATE_INTERVAL);
                }
               
                // Set after the dialog is shown, so the next CheckInternet tick moves on to the
                // software version check.
                ucbFirmwareUpdated = true;      // This bit preserves the UCB Firmware from another overwrite                
            }
            catch (Exception ex)
            {
                // On any failure ucbFirmwareUpdated stays false, so the next five-second tick
                // retries the download.
                logger.Error(ex, $"Unable to get web JSON file for UCB versions");
            }
        }

        /// <summary>
        /// Posts an update request to the equipment API's VersionStatus endpoint, compares the
        /// returned version with this assembly's version, and shows the countdown banner when a
        /// newer, not-ignored release exists. It runs on the timer thread and blocks on the HTTP
        /// calls with Result.
        /// </summary>
        private void CheckSoftwareVersion()
        {
            try
            {
                updateRequest = new UpdateRequest() { softwareType = (SoftwareType.VentureSaleLinux), tag = "123456789", version = "1.0.0.0" };

                // Replaces the static client; the relative path below resolves against this base
                // to ".../api/VersionStatus?api-version=3.1".
                client = new HttpClient();
                client.BaseAddress = new Uri("https://equipment-api.vendor.example/api/");

                jsonRequest = Newtonsoft.Json.JsonConvert.SerializeObject(updateRequest);
                content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
                updateResponseMessage = client.PostAsync($"VersionStatus{API_VERSION}", content).Result;

                if (updateResponseMessage.IsSuccessStatusCode)
                {
                    strResponse = updateResponseMessage.Content.ReadAsStringAsync().Result;
                    updateResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateResponse>(strResponse);

                    appVersion = Assembly.GetExecutingAssembly().GetName().Version;

                    var versionSegments = updateResponse.version.Split(".");
                    if (versionSegments.Length > 3)
                    {
                        if (Version.TryParse(updateResponse.version, out Version value))
                            if (value > appVersion)
                                updateAvailable = true;

                        // A release whose text matches IgnoredVersion, which IgnoreRelease writes,
                        // is never announced.
                        if (updateAvailable && !updateResponse.version.Equals(ventureConfig.IgnoredVersion))
                        {
                            availableVersion = updateResponse.version;
                            VentureUpdateName = $"Version {availableVersion}";
                            VentureUpdateDescription = $"is available for download{spc}{spc}Use the service menu{spc}to download the update";
                            // Shows the banner and starts the 10 ms countdown from 1000.
                            ShowUpdateDialog = true;
                            UpdatePBValue = 1000;
                            updateProgressTimer.Start();                            
                        }
                    }
                    // Cleared after each check so a later call starts from false.
                    updateAvailable = false;
                }
                else
                {
                    logger.Warn($"Error processing new software request: {updateResponseMessage.RequestMessage}");
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Unable to check for software updates");
            }

            // Set even after an exception, so the next CheckInternet tick stops offlineTimer and
            // the check is not retried while this menu stays loaded.
            updateCheckComplete = true;
        }

        /// <summary>
        /// Fires every five seconds on a thread-pool thread.
        /// </summary>
        private void OnlineTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CheckInternet();
        }

        /// <summary>
        /// Fires every five seconds; GetUCBInfo stops this timer while it works and restarts it
        /// afterward.
        /// </summary>
        private void UCBUpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            GetUCBInfo();
        }

        /// <summary>
        /// Hides both keypads when six seconds pass without a key press.
        /// </summary>
        private void WaitTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            AdminKeypadVisible = false;
            PasswordKeypadVisible = false;
            waitTimer.Stop();
        }

        /// <summary>
        /// Removes the entry overlay one second after LoadContent.
        /// </summary>
        private void ActivityBlockTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ActivityBlockVisible = false;
            activityBlockTimer.Stop();
        }

        /// <summary>
        /// Ends the five-minute admin window, so the next request asks for the password again.
        /// </summary>
        private void ResetAdminAccessTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            resetAdminAccessTimer.Stop();
            ResetAdminAccess();
        }

        /// <summary>
        /// Mirrors the same error banner logic as the constructor on every API connection change,
        /// but leaves ErrorRowSpan as it was, then refreshes the content button label.
        /// </summary>
        private void MiddlewareService_APIConnectionUpdated(object sender, EventArgs e)
        {
            if (middlewareService.APIConnectionState != null)
            {
                ErrorVisible = middlewareService.APIConnectionState.IsSuccessStatusCode ? false : true;
                ErrorMessage = $"UNABLE TO CONNECT TO EQUIPMENT API " + 
                               $"REASON: {middlewareService.APIConnectionState.ReasonPhrase.ToUpper()}";
            }
            else
            {
                ErrorVisible = false;
            }

            SetSyncContentMode();
        }

        /// <summary>
        /// Waits one second, then on the UI thread labels the content button "MANAGE CONTENT" only
        /// when UCB pricing is enabled and the middleware is offline; in every other case it reads
        /// "SYNC CONTENT".
        /// </summary>
        public async void SetSyncContentMode()
        {
            await Task.Delay(1000);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (ventureConfig.UCBPricingEnable && !middlewareService.Online)
                {
                    GetProductsText = "MANAGE" + Environment.NewLine + "CONTENT";
                }
                else
                {
                    GetProductsText = "SYNC" + Environment.NewLine + "CONTENT";
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Stops every timer; the event subscription and messenger registration made in the
        /// constructor stay in place.
        /// </summary>
        public void UnloadContent()
        {
            offlineTimer.Stop();
            UCBUpdateTimer.Stop();
            waitTimer.Stop();
            activityBlockTimer.Stop();
            resetAdminAccessTimer.Stop();
            updateProgressTimer.Stop();
        }

        #region USB Import/Export
        
        /// <summary>
        /// Pauses the connectivity and update steps while the settings dialog is open, with a
        /// ten-minute dialog timeout.
        /// </summary>
        private void ShowSettings()
        {
            offlineTimer.Stop();
            this.ShowDialog(App.Current.IoC.GetService<SettingsDialogViewModel>(), 600000);
        }
        /// <summary>
        /// Reached from the settings button; the dialog opens only after the admin keypad accepts.
        /// </summary>
        private void ShowSettingsRequest()
        {
            ShowAdminKeypad(RequestedService.SETTINGS);
        }

        /// <summary>
        /// Waits half a second, then sends an IMPORT request through the admin keypad or sets the
        /// cancel flag that ImportStuff checks between stages; other operations are ignored.
        /// </summary>
        private async void HandleOperationRequest(ImportExportMessage msg)
        {
            await Task.Delay(500);
            switch (msg.Operation)
            {
                case ImportExportOperation.IMPORT:
                    {
                        ImportStuffRequest();
                        break;
                    }
                case ImportExportOperation.CANCEL:
                    CancelCurrentTask = true;
                    break;
            }
        }

        /// <summary>
        /// Publishes "Loading" placeholders, then after one second builds the system and UCB info
        /// rows. It waits up to 30 seconds for the two IP address lookups, polling every 250 ms,
        /// publishes both lists, and starts UCB polling if the menu is still the current view.
        /// </summary>
        private async void LoadSystemInfo()
        {
            DTDefault = DateTime.MinValue.ToUniversalTime();
            
            end = DateTime.Now;

            ip1 = false;
            ip2 = false;

            index = 0;
            infoItem = null;
            // Fresh IDs mark the two IP rows so the loop below can find and replace them once the
            // lookups finish.
            IPID1 = Guid.NewGuid().ToString();
            IPID2 = Guid.NewGuid().ToString();

            // A new list is assigned instead of mutating the current one, because the generated
            // property only raises a change notification when the reference changes.
            UcbInfoItems = new List<SystemInfoItemViewModel>()
            {
                 new SystemInfoItemViewModel
                 {
                     InfoText = "Loading Please Wait . . .",
                 }
            };
            
            SystemInfoItems = new List<SystemInfoItemViewModel>()
            {
                 new SystemInfoItemViewModel
                 {
                     InfoText = "Loading Please Wait . . .",
                 }
            };

            await Task.Delay(1000);            

            // The version row is always first, so the IP rows sit at an index above zero.
            infoItems.Add(new SystemInfoItemViewModel() { InfoText = "Venture Version", InfoValue = GetBuildVersion(), ID = Guid.NewGuid().ToString() });
            if (Program.IsRunningInLinux())
            {
                infoItems.Add(new SystemInfoItemViewModel() { InfoText = "OS Version", InfoValue = GetLinuxVersion(), ID = Guid.NewGuid().ToString() });
            }
            else
            {
                infoItems.Add(new SystemInfoItemViewModel() { InfoText = "OS Version", InfoValue = "NON LINUX OS", ID = Guid.NewGuid().ToString() });
            }

            // Placeholder UCB rows; GetUCBInfo clears this list and rebuilds it on every poll.
            ucbItems.Add(new SystemInfoItemViewModel() { InfoText = "UCB Machine ID", InfoValue = "Loading . . .", ID = Guid.NewGuid().ToString() });
            ucbItems.Add(new SystemInfoItemViewModel() { InfoText = "UCB Firmware Revision", InfoValue = "Loading . . .", ID = Guid.NewGuid().ToString(), WarningVisible = false, WarningMessage = WrongFirmware });
            infoItems.Add(new SystemInfoItemViewModel() { InfoText = "MAC Address", InfoValue = deviceService.GetMacAddress(), ID = Guid.NewGuid().ToString() });

            // Both lookups start here and run concurrently while the remaining rows are built.
            var localIpTask = deviceService.GetIPAddress(false);
            var wanIpTask = deviceService.GetIPAddress(true);

            infoItems.Add(new SystemInfoItemViewModel() { InfoText = "Local IP Address", InfoValue = WORKING, ID = IPID1 });
            infoItems.Add(new SystemInfoItemViewModel() { InfoText = "WAN IP Address", InfoValue = WORKING, ID = IPID2 });
            infoItems.Add(new SystemInfoItemViewModel() { InfoText = "Teamviewer ID", InfoValue = deviceService.GetTeamViewerId(), ID = Guid.NewGuid().ToString() });
            infoItems.Add(new SystemInfoItemViewModel() { InfoText = "DOTNET CORE VERSION", InfoValue = deviceService.GetRuntimeVersion(), ID = Guid.NewGuid().ToString() });
            infoItems.Add(new SystemInfoItemViewModel() { InfoText = "AVAILABLE MEMORY", InfoValue = deviceService.GetFreeMemory(false), ID = Guid.NewGuid().ToString() });
            infoItems.Add(new SystemInfoItemViewModel() { InfoText = "Last Product Update", InfoValue = (middlewareService.LastProductUpdate == DTDefault) ? "No product updates" : middlewareService.LastProductUpdate.ToLocalTime().ToString(), ID = Guid.NewGuid().ToString() });
            infoItems.Add(new SystemInfoItemViewModel() { InfoText = "Last Sale Posted", InfoValue = (middlewareService.LastSalePosted == DTDefault) ? "No sales posted" : middlewareService.LastSalePosted.ToLocalTime().ToString(), ID = Guid.NewGuid().ToString() });

            // Publishes the rows with WORKING shown for both IP addresses until the lookups
            // complete.
            SystemInfoItems = infoItems.ToList();

            end = DateTime.Now + new TimeSpan(0, 0, 30);

            while (DateTime.Now <= end)
            {
                // Each finished lookup is applied once, guarded by its flag, by swapping in a new
                // row with the same ID rather than editing the existing one.
                if (localIpTask.IsCompleted && !ip1)
                {
                    index = infoItems.FindIndex(x => x.ID == IPID1);

                    // FindIndex returns -1 when the ID is missing; index 0 holds the version row.
                    if (index > 0)
                    {
                        infoItem = new SystemInfoItemViewModel() { InfoText = "Local IP Address", InfoValue = localIpTask.Result, ID = IPID1 };
                        infoItems[index] = infoItem;
                    }
                    // Marked done even when the row was not found, so the loop does not search for
                    // it again.
                    ip1 = true;
                }

                if (wanIpTask.IsCompleted && !ip2)
                {
                    index = infoItems.FindIndex(x => x.ID == IPID2);

                    if (index > 0)
                    {
                        infoItem = new SystemInfoItemViewModel() { InfoText = "WAN IP Address", InfoValue = wanIpTask.Result, ID = IPID2 };
                        infoItems[index] = infoItem;
                    }

                    ip2 = true;
                }

                // Leaves early when both results are in; otherwise the loop runs until the
                // 30-second deadline and any unfinished row keeps showing WORKING.
                if (ip1 && ip2)
                {
                    break;
                }

                await Task.Delay(250);
            }

            // Publishes copies so both bound lists get new references and raise change
            // notifications.
            UcbInfoItems = ucbItems.ToList();
            SystemInfoItems = infoItems.ToList();

            // A menu left while the lookups ran must not start the UCB polling again.
            if (mainVM.CurrentView == this)
                GetUCBInfo();
        }

        /// <summary>
        /// Stops the poll timer, rebuilds the UCB rows on the UI thread from the monitor's
        /// revision, door state, temperature, health and motion sensor, then restarts the timer and
        /// publishes the rows. It also shows the restart button and sends one offline alert when
        /// the monitor has stopped.
        /// </summary>
        private async void GetUCBInfo()
        {
            try
            {
                UCBUpdateTimer.Stop();
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    healthFail = false;
                    tempProbeInstalled = true;
                    result = string.Empty;
                    message = string.Empty;
                    rev = null;

                    ucbItems.Clear();

                    Task.Delay(1000);

                    rev = UCBMonitorService.Available ? UCBMonitorService.GetUCBRevision(false) : new RevisionResult { MachineId = COMMUNICATION_DOWN, FirmwareRelease = COMMUNICATION_DOWN };

                    if (rev is null)
                    {
                        UcbCommFail = true;
                    }
                    else
                    {
                        if (UCBMonitorService.Available)
                        {                            
                            UcbCommFail = false;

                            // Door text is DISABLED when door sensing is off, PENDING until the
                            // state is ready, and otherwise OPEN or CLOSED.
                            if (UCBMonitorService.DoorStateEnable)
                            {
                                if (UCBMonitorService.DoorStateReady)
                                {
                                    message = UCBMonitorService.DoorOpen ? "OPEN" : "CLOSED";
                                }
                                else
                                {
                                    message = "PENDING . . .";
                                }
                            }
                            else
                            {
                                message = "DISABLED";
                            }
                            ucbItems.Add(new SystemInfoItemViewModel() { InfoText = "DOOR STATE", InfoValue = message, ID = Guid.NewGuid().ToString() });
                            ucbItems.Add(new SystemInfoItemViewModel() { InfoText = "UCB Machine ID", InfoValue = rev.MachineId, ID = Guid.NewGuid().ToString() });
                           
                            // Trimmed so stray whitespace in the reply does not fail the list
                            // match.
                            ucbRevision = rev.FirmwareRelease.Trim();
                            revisions = ventureConfig.FirmwareVersions.Split(',');
                            // Example: approved list "1.2,1.3" and a reported " 1.4 " trimmed to
                            // "1.4" raises the uncertified warning, but only when
                            // CheckFirmwareVersion is enabled.
                            if (ventureConfig.CheckFirmwareVersion && revisions != null && revisions.Any() && !revisions.Contains(ucbRevision) && ucbRevision != COMMUNICATION_DOWN)
                            {
                                WrongFirmwareVisible = true;
                                WrongFirmware = "uncertified firmware";
                            }
                            ucbItems.Add(new SystemInfoItemViewModel() { InfoText = "UCB Firmware Revision", InfoValue = ucbRevision, ID = Guid.NewGuid().ToString(), WarningVisible = WrongFirmwareVisible, WarningMessage = WrongFirmware });
                            // The temperature comes back as text; a row is added only when it
                            // parses as an integer.
                            result = UCBMonitorService.GetTemperature();

                            if (!String.IsNullOrEmpty(result) && int.TryParse(result, out tempValue))
                            {
                                // A reading above 150 is treated as no probe fitted; it hides both
                                // the temperature row and the health row. For example 72 shows
                                // "72°F", while 200 shows neither. Text that does not parse adds
                                // no temperature row, but the health row is still shown.
                                if (tempValue > 150)
                                {
                                    tempProbeInstalled = false;
                                }
                                else
                                {
                                    ucbItems.Add(new SystemInfoItemViewModel() { InfoText = "TEMPERATURE", InfoValue = $"{tempValue}°F", ID = Guid.NewGuid().ToString() });
                                }
                            }

                            // Health is read once for the NOT_SUPPORTED test and again for the
                            // switch below.
                            if (UCBMonitorService.GetHealth() != HealthStatus.NOT_SUPPORTED && tempProbeInstalled)
                            {
                                switch (UCBMonitorService.GetHealth())
                                {
                                    case HealthStatus.OK:
                                        result = "OK"; break;
                                    case HealthStatus.DOOR:
                                        result = "DOOR"; break;
                                    // Only FAIL sets the warning flag and the "HEALTH FAILURE"
                                    // message on the health row.
                                    case HealthStatus.FAIL:
                                        {
                                            result = "FAIL";
                                            message = "HEALTH FAILURE";
                                            healthFail = true;
                                            break;
                                        }
                                    case HealthStatus.DISABLED:
                                        result = "DISABLED"; break;
                                    default:
                                        result = "UNKNOWN"; break;
                                }
                                ucbItems.Add(new SystemInfoItemViewModel() { InfoText = "HEALTH STATUS", InfoValue = result, ID = Guid.NewGuid().ToString(), WarningVisible = healthFail, WarningMessage = message });
                            }


                            // A motion sensor row appears only when the sensor is in any state
                            // other than ENABLED.
                            if (UCBMonitorService.GetMotionSensor() != MotionSensorStatus.ENABLED)
                            {
                                ucbItems.Add(new SystemInfoItemViewModel() { InfoText = "MOTION SENSOR", InfoValue = UCBMonitorService.GetMotionSensor().ToString(), ID = Guid.NewGuid().ToString() });
                            }
                        }
                        else
                        {
                            UcbCommFail = true;
                        }

                    }
                }, DispatcherPriority.Normal);


                // Restarted only after the UI-thread work finishes, so polls never overlap.
                UCBUpdateTimer.Start();
                UcbInfoItems = ucbItems.ToList();

                // Shows the restart button once per outage: the alert and flag reset happen only
                // on the change from hidden to visible.
                if (UCBMonitorService.Stopped)
                {
                    if (!RestartUCBVisible)
                    {
                        RestartUCBVisible = true;
                        RetryInProgress = false;

                        // Alerts only when the last good read is not older than the last alerted
                        // read, so the same outage is not reported twice in a row.
                        if (UCBMonitorService.LastGoodRead >= offlineMessageTimestamp)
                        {
                            this.SendActivityAlert("UCBOffline", $"UCB communication was lost at {UCBMonitorService.LastGoodRead.ToUniversalTime()}");                           
                            offlineMessageTimestamp = UCBMonitorService.LastGoodRead;
                        }

                    }
                }
                else
                {
                    // Hides the restart button as soon as a poll sees the monitor running again.
                    RestartUCBVisible = false;
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to update UCB info");
            }
        }

        /// <summary>
        /// Opens the override password keypad; a correct code adds the firmware currently reported
        /// by the UCB to the approved list.
        /// </summary>
        private void AcceptUntestedFirmware()
        {
            ShowPasswordKeypad();            
        }

        /// <summary>
        /// Acts only when the monitor has stopped: it hides the button and sets RetryInProgress,
        /// which the next poll that still sees a stopped monitor clears.
        /// </summary>
        private void RestartUCBService()
        {
            if (UCBMonitorService.Stopped)
            {
                UCBMonitorService.Restart();
                RestartUCBVisible = false;
                RetryInProgress = true;
            }
        }

        /// <summary>
        /// Reads the "Name" setting from a short-lived database context and returns it uppercased,
        /// or "UNKNOWN" when the row is absent.
        /// </summary>
        private string GetName()
        {
            name = "UNKNOWN";

            using (var context = new EFDBContext())
            {
                Setting setting = context.Settings.Where(s => s.Name == "Name").FirstOrDefault();
                if (setting is not null)
                {
                    name =setting.Value.ToUpper();
                }
            }

            return name;
        }

        private string GetBuildVersion()
        {
            appVersion = Assembly.GetExecutingAssembly().GetName().Version;

            return $"Build: {appVersion.Major}.{appVersion.Minor}.{appVersion.Build}.{appVersion.Revision}";
        }

        /// <summary>
        /// Splits the os-release text on double quotes; data[1] and data[3] are the first two
        /// quoted values, so NAME="X" followed by VERSION="Y" yields "X Y", and fewer than two
        /// quoted values leaves "UNKNOWN".
        /// </summary>
        private string GetLinuxVersion()
        {
            osVersion = "UNKNOWN";

            if (Program.IsRunningInLinux())
            {                
                string result = ShellHelper.Bash("cat /etc/os-release");
                string[] data = result.Split('"');

                if (data.Length > 3)
                {
                    osVersion = data[1] + " " + data[3];
                }
            }

            return osVersion;
        }

        /// <summary>
        /// Any non-empty line on the error stream sets taskResult to "ERROR".
        /// </summary>
        private void ConsoleError(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                taskResult = "ERROR";
            }
        }

        /// <summary>
        /// Splits each output line on ':' and takes the segments after "OS Version"; "OS Version:
        /// 5.4" gives " 5.4", trimmed to "5.4", and any later segment on the same line overwrites
        /// it.
        /// </summary>
        private void ConsoleData(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                consoleResult = e.Data.Split(':');
                next = false;
                foreach (string result in consoleResult)
                {
                    if (next)
                    {
                        taskResult = result.Trim();
                    }

                    if (result.Equals("OS Version"))
                    {
                        next = true;
                    }
                }
            }
        }
           
        /// <summary>
        /// Offers Media, Planogram or Cancel with a 30-second timeout; Media opens the import
        /// content view, and Planogram shows an info notice.
        /// </summary>
        private void ImportSelect()
        {
            List<DialogButton> buttons = new()
                {
                    new DialogButton("Media", () => { GoToImportContentView();}, (int)DialogResult.YES),
                    new DialogButton("Planogram", () =>{ ImportPOGPrep();}, (int)DialogResult.YES),
                    new DialogButton("Cancel", null, (int)DialogResult.YES)
                };

            generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
            generalVM.SetDialog("What Do You Wish To Manage?", MessageIcon.Question, buttons);
            this.ShowDialog(generalVM, 30000);
        }

        /// <summary>
        /// Closes the choice dialog and waits briefly before showing the notice so the two dialogs
        /// do not overlap.
        /// </summary>
        private async void ImportPOGPrep()
        {
            this.CloseDialog();
            await Task.Delay(250);
            generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
            generalVM.SetDialog("This feature is under construction", MessageIcon.Info);
            this.ShowDialog(generalVM, UPDATE_INTERVAL);
        }

        /// <summary>
        /// Wraps a value in single quotes for bash, turning each embedded quote into '\'' so it
        /// stays literal; a'b becomes 'a'\''b', and null becomes ''.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Resolves a file name under the media folder and returns null when the result leaves it.
        /// With folder "/tmp/TempFiles/Media", "../x.png" resolves to "/tmp/TempFiles/x.png" and
        /// returns null, and an absolute name such as "/etc/x" also returns null.
        /// </summary>
        private static string MediaFilePath(string mediaFolder, string fileName)
        {
            // The trailing separator stops a sibling such as ".../Media2/x" from matching the
            // ".../Media" prefix.
            string basePath = Path.GetFullPath(mediaFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName ?? string.Empty));
            return fullPath.StartsWith(basePath, StringComparison.Ordinal) ? fullPath : null;
        }

        /// <summary>
        /// On Linux only: finds the partition labelled VENTURE, mounts it under the temp folder,
        /// copies and extracts VEOffline.zip, reads the products, planogram, product image and
        /// advertisement JSON files and the Media folder, and writes each set to the database
        /// through the middleware helpers with a progress dialog. It then syncs, unmounts and
        /// reports the outcome.
        /// </summary>
        private async void ImportStuff()
        {
            string drivePath;
            string zipPath;
            string tempPath;
            string tempMedia;
            // updateDelay spaces the per-record progress updates; taskDelay is a two-second pause
            // so each stage message can be read.
            int updateDelay = 25;
            int taskDelay = ACTIVITY_DELAY * 2;
            int skipCount = 0;
            string zipFile = "VEOffline.zip";
            bool skip = false;

            try
            {
                using (EFDBContext db = new())
                {
                    if (Program.IsRunningInLinux())
                    {
                        // Uses the first field before ':' in the blkid output as the device;
                        // "/dev/sdb1: LABEL=..." gives "/dev/sdb1".
                        string result = ShellHelper.Bash("sudo blkid | grep VENTURE");

                        if (!string.IsNullOrEmpty(result))
                        {                          
                            processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();

                            Console.WriteLine($"Found device {result}");

                            string[] data = result.Split(':');
                            string drive = data[0];

                            this.ShowDialog(processingVM, FIVE_MINUTES);
                            processingVM.SetDialog($"Found USB drive at: {drive}", false, false);
                            await Task.Delay(taskDelay);

              
                            // GetTempPath ends with a separator, so plain concatenation yields
                            // names such as ".../USBDrive" and ".../TempFiles".
                            drivePath = Path.GetTempPath() + "USBDrive";
                            tempPath = Path.GetTempPath() + "TempFiles";
                            tempMedia = tempPath + "/Media";
                            zipPath = Path.GetTempPath() + "ZipFile";


                            Directory.CreateDirectory(drivePath);
                            Directory.CreateDirectory(tempPath);
                            Directory.CreateDirectory(tempMedia);
                            Directory.CreateDirectory(zipPath);


                            processingVM.SetDialog($"Mounting USB Drive{Environment.NewLine}{Environment.NewLine}to {drivePath}", false, false);
                            // Any text printed by mount is treated as a failure, and the import
                            // stops there.
                            result = ShellHelper.Bash("sudo mount " + ShellQuote(drive) + " " + ShellQuote(drivePath));
                            await Task.Delay(taskDelay);

                            if (!String.IsNullOrEmpty(result))
                            {
                                await Task.Delay(taskDelay);
                                this.CloseDialog();
                                processingVM.SetDialog($"Mount Failed: {result}", false, false);
                            }
                            else
                            {

                                // Reset after a successful mount, so a cancel message that arrived
                                // before this point does not abort the new import.
                                CancelCurrentTask = false;
                                TaskFailed = false;
                                this.ActivityDetected();
                                processingVM.SetDialog("Looking for content zip file", false, false);
                                await Task.Delay(taskDelay);

                                // Copy zip file from USB to Local machine
                                // Then extract the downloaded image from the zip file

                                if (File.Exists(Path.Combine(drivePath, zipFile)))
                                {
                                    processingVM.SetDialog($"Found {zipFile}", false, false);
                                    await Task.Delay(taskDelay);
                                    processingVM.SetDialog("Copying to local directory . . .", false, false);

                                    await Task.Delay(updateDelay);

                                    try
                                    {
                                        await Task.Factory.StartNew(() =>
                                        {
                                            // File.Copy without overwrite throws when the zip
                                            // already exists at the destination; the catch below
                                            // then ends the import as failed.
                                            File.Copy(Path.Combine(drivePath, zipFile), Path.Combine(zipPath, zipFile));
                                        });

                                        processingVM.SetDialog($"{zipFile} successfully copied", false, false);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error(ex, $"An exception was thrown while attempting to copy {zipFile} to {zipPath}");
                                        Console.WriteLine($"File copy failed - {ex.Message}");
                                        processingVM.SetDialog($"File Copy Failed", false, false);
                                        CancelCurrentTask = true;
                                        TaskFailed = true;
                                    }
                                }
                                else
                                {
                                    processingVM.SetDialog($"{zipFile} not found!", false, false);
                                    CancelCurrentTask = true;
                                    TaskFailed = true;
                                }

                                await Task.Delay(taskDelay);

                                if (!CancelCurrentTask)
                                {
                                    processingVM.SetDialog($"Extracting contents . . .", false, false);
                                    await Task.Delay(updateDelay);

                                    try
                                    {
                                        await Task.Factory.StartNew(() =>
                                        {
                                            // Extraction overwrites existing files in the temp
                                            // folder.
                                            ZipFile.ExtractToDirectory(Path.Combine(zipPath, zipFile), tempPath, true);

                                            processingVM.SetDialog($"Extraction Successful", false, false);
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error(ex, $"An exception was thrown while attempting to extract content files from {zipFile}");

                                        Console.WriteLine($"File extract failed - {ex.Message}");
                                        processingVM.SetDialog($"File extraction failed", false, false);
                                        CancelCurrentTask = true;
                                        TaskFailed = true;
                                    }

                                    await Task.Delay(taskDelay);
                                }

                                if (!CancelCurrentTask)
                                {
                                    processingVM.SetDialog("Looking for content files. . .", false, false);
                                    await Task.Delay(taskDelay);

                                    // Use temp files for offline content
                                    List<MiddlewareService.ProductDTO> products = new List<MiddlewareService.ProductDTO>();

                                    // Each JSON file is optional; a parse error only shows a
                                    // message and leaves that list empty, and the import
                                    // continues.
                                    if (File.Exists(tempPath + "/products.json"))
                                    {
                                        try
                                        {
                                            // products
                                            products = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MiddlewareService.ProductDTO>>(File.ReadAllText(tempPath + "/products.json"));
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"Products Import Failed! - {ex.Message}");
                                            logger.Error(ex);
                                            processingVM.SetDialog("Products Import Failed!", false, false);
                                        }
                                    }

                                    if (products.Any())
                                    {
                                        processingVM.SetDialog($"Found {products.Count} products", false, false);
                                    }
                                    
                                    await Task.Delay(taskDelay);

                                    // Starts with an empty slot list so the count checks below
                                    // work when no planogram file exists.
                                    MiddlewareService.PlanogramDTO pogSlots = new MiddlewareService.PlanogramDTO() { Slots = new List<MiddlewareService.PlanogramSlotDTO>() };

                                    if (File.Exists(tempPath + "/planogram.json"))
                                    {
                                        try
                                        {
                                            // product selections
                                            pogSlots = Newtonsoft.Json.JsonConvert.DeserializeObject<MiddlewareService.PlanogramDTO>(File.ReadAllText(tempPath + "/planogram.json"));
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"Product Selections Import Failed! - {ex.Message}");
                                            logger.Error(ex);
                                            processingVM.SetDialog("Product Selections Import Failed!", false, false);
                                        }
                                    }

                                    if (pogSlots.Slots.Any())
                                    {
                                        processingVM.SetDialog($"Found {pogSlots.Slots.Count} product selections", false, false);
                                    }

                                    await Task.Delay(taskDelay);

                                    List<MiddlewareService.ProductImageDTO> productImages = new List<MiddlewareService.ProductImageDTO>();

                                    if (File.Exists(tempPath + "/productimages.json"))
                                    {
                                        try
                                        {
                                            // product image records
                                            productImages = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MiddlewareService.ProductImageDTO>>(File.ReadAllText(tempPath + "/productimages.json"));
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"Product Image Records Import Failed! - {ex.Message}");
                                            logger.Error(ex);
                                            processingVM.SetDialog("Product Image Records Import Failed!", false, false);
                                        }
                                    }

                                    if (productImages.Any())
                                    {
                                        processingVM.SetDialog($"Found {productImages.Count} product image records", false, false);
                                    }
                                    
                                    await Task.Delay(taskDelay);

                                    List<MiddlewareService.AdvertisementDTO> promotions = new List<MiddlewareService.AdvertisementDTO>();

                                    if (File.Exists(tempPath + "/advertisements.json"))
                                    {
                                        try
                                        {
                                            // ads
                                            promotions = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MiddlewareService.AdvertisementDTO>>(File.ReadAllText(tempPath + "/advertisements.json"));
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"Advertisements Import Failed! - {ex.Message}");
                                            logger.Error(ex);
                                            processingVM.SetDialog("Advertisements Import Failed!", false, false);
                                        }

                                    }

                                    if (promotions.Any())
                                    {
                                        processingVM.SetDialog($"Found {promotions.Count} advertisements", false, false);
                                    }
                                    
                                    await Task.Delay(taskDelay);

                                    List<string> media = new List<string>();
                                    
                                    if (Directory.Exists(tempMedia))
                                    {
                                        try
                                        {
                                            media = Directory.GetFiles(tempMedia).ToList();
                                        }
                                        catch (Exception ex)
                                        {

                                            Console.WriteLine($"No Media Files Found! - {ex.Message}");
                                            logger.Error(ex);
                                            processingVM.SetDialog("No Media Files Found!", false, false);
                                        }
                                    }

                                    if (media.Any())
                                    {
                                        processingVM.SetDialog($"Found {media.Count} media files", false, false);
                                    }
                                    
                                    await Task.Delay(taskDelay);

                                    // Import goes ahead only when products or advertisements were
                                    // found; planogram slots or image records alone cancel it.
                                    if (products.Any() || promotions.Any())
                                    {
                                        int count = 0;
                                        int index = 1;
                                        // Products and slots count once each, while images and ads
                                        // count twice. For example, 10 products, 5 slots, 4 images
                                        // and 3 ads give 10+5+8+6 = 29.
                                        int total = products.Count() + pogSlots.Slots.Count() + (productImages.Count() * 2) + (promotions.Count() * 2);
                                        double progress = 0;

                                        processingVM.SetDialog("Importing content . . .", false, false);
                                        await Task.Delay(taskDelay);

                                        #region Products

                                        try
                                        {
                                            if (products.Any())
                                            {
                                                // Local products whose code is missing from the
                                                // import are removed before each imported product is
                                                // added or updated.
                                                List<Product> localProducts = db.Products.Select(p => p).ToList();

                                                logger.Info($"There are {products.Count} Products returned from USB Import");

                                                //  The statement below removes products no longer on the planogram

                                                var expiredProducts = localProducts.Where(x => !products.Select(y => y.Code).Contains(x.Code)).ToList();
                                                
                                                db.Products.RemoveRange(expiredProducts);

                                                foreach (MiddlewareService.ProductDTO product in products)
                                                {
                                                    middlewareService.AddOrUpdateProduct(db, localProducts, product);

                                                    // count is post-incremented, so the first product
                                                    // reports 0% and the last reports (n-1)/total.
                                                    progress = (double)count++ / total * 100;

                                                    processingVM.SetDialog($"Product records imported{spc}{spc}{index++} of {products.Count}", progress, true, false);
                                                    await Task.Delay(updateDelay);
                                                }
                                            }

                                            // Saves even when the product list is empty, which
                                            // commits no product changes.
                                            db.SaveChanges();

                                            middlewareService.OfflineProductUpdate();
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Error(ex, $"An exception was thrown while attempting to import products from a USB drive");
                                            CancelCurrentTask = true;
                                            TaskFailed = true;
                                            // Cleared so the success summary below is skipped
                                            // after a failure.
                                            products.Clear();
                                            processingVM.SetDialog($"Product import failed!", false, false);
                                            await Task.Delay(taskDelay);
                                        }
                                        if (products.Any() && !CancelCurrentTask)
                                        {
                                            processingVM.SetDialog($"Imported {products.Count} product records", progress, true, false);
                                            await Task.Delay(taskDelay);
                                        }

                                        #endregion

                                        #region Product Selections

                                        index = 1;

                                        // After any earlier failure each later stage empties its
                                        // list, so every remaining stage is skipped.
                                        if (CancelCurrentTask)
                                        {
                                            pogSlots.Slots.Clear();
                                        }

                                        //   Planogram Slots



                                        try
                                        {
                                            if (pogSlots.Slots.Any())
                                            {

                                                var planogram = pogSlots.Slots;
                                                // Every entry still in currentPOG after the
                                                // add-or-update loop is passed to
                                                // RemovePlanogramSlot before saving.
                                                var currentPOG = db.PlanogramSlots.Where(x => x.Active == true).ToList();

                                                if (planogram is not null && planogram.Any())
                                                {
                                                    middlewareService.OfflineProductUpdate();

                                                    logger.Info($"There are {planogram.Count} planogram slots returned from USB Import");

                                                    foreach (MiddlewareService.PlanogramSlotDTO slot in planogram)
                                                    {
                                                        middlewareService.AddOrUpdatePlanogramSlot(db, slot, currentPOG);

                                                        progress = (double)count++ / total * 100;
                                                        processingVM.SetDialog($"Product selections imported{spc}{spc}{index++} of {planogram.Count}", progress, true, false);
                                                        await Task.Delay(updateDelay);
                                                    }

                                                    foreach (PlanogramSlot plan in currentPOG)
                                                    {
                                                        middlewareService.RemovePlanogramSlot(db, plan);
                                                    }

                                                    db.SaveChanges();
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Error(ex, $"An exception was thrown while attempting to import planogram selections from a USB drive");
                                            CancelCurrentTask = true;
                                            TaskFailed = true;
                                            processingVM.SetDialog($"Product selections import failed!", false, false);
                                            await Task.Delay(taskDelay);
                                        }

                                        if (pogSlots.Slots.Any() && !CancelCurrentTask)
                                        {
                                            processingVM.SetDialog($"imported {pogSlots.Slots.Count} selection records", progress, true, false);
                                            await Task.Delay(taskDelay);
                                        }
                                        #endregion

                                        #region Product Media

                                        index = 1;

                                        if (CancelCurrentTask)
                                        {
                                            productImages.Clear();
                                        }

                                        //    Then Product Images

                                        try
                                        {
                                            if (productImages.Any())
                                            {
                                                skipCount = 0;
                                                // The left join keeps local image records with no
                                                // matching ProductCode and ImageType in the import;
                                                // those records and their data files are removed.
                                                logger.Info($"There are {productImages.Count} Product Image records returned from USB import");

                                                //  The statement below removes outmoded product image records

                                                var ps =
                                                    (from p in db.ProductImages.ToList()
                                                     join ip in productImages
                                                     on new { p.ProductCode, p.ImageType } equals new { ip.ProductCode, ip.ImageType } into gj
                                                     from d in gj.DefaultIfEmpty()
                                                     where d == null
                                                     select p).ToList();

                                                if (ps.Any())
                                                {
                                                    // Data files are removed first, then the image
                                                    // records, and the deletion is saved before the new
                                                    // images are added.
                                                    db.DataFiles.RemoveRange(ps.Where(x => !(x.DataFile is null)).Select(x => x.DataFile));                                                                                                        
                                                    db.ProductImages.RemoveRange(ps);
                                                    db.SaveChanges();
                                                }

                                                foreach (MiddlewareService.ProductImageDTO importProduct in productImages)
                                                {
                                                    if (CancelCurrentTask)
                                                    {
                                                        break;
                                                    }

                                                    skip = false;

                                                    this.ActivityDetected();

                                                    // 3D model records are skipped and counted in
                                                    // skipCount.
                                                    if (importProduct.ImageType == Database.ImageTypes.ThreeDModelObjects.ToString())
                                                    {
                                                        skip = true;
                                                        skipCount++;
                                                        logger.Warn($"Filename {importProduct.FileName} was skipped because it's a 3D model");
                                                    }

                                                    // A name that resolves outside the extracted media
                                                    // folder is skipped as well.
                                                    string imagePath = MediaFilePath(tempMedia, importProduct.FileName);

                                                    if (!skip && imagePath is null)
                                                    {
                                                        skip = true;
                                                        skipCount++;
                                                        logger.Warn($"Filename {importProduct.FileName} was skipped because it is outside the media folder");
                                                    }

                                                    // Runs the database write on a pool thread; skipped
                                                    // records are logged as missing instead.
                                                    await Task.Factory.StartNew(() =>
                                                    {
                                                        if (!skip)
                                                        {
                                                            middlewareService.AddOrUpdateProductImage(db, importProduct, imagePath);
                                                        }
                                                        else
                                                        {
                                                            logger.Warn($"Missing ProductDataFile on USB drive for Product Code {importProduct.ProductCode}");
                                                        }
                                                    });

                                                    // Advances by two even for skipped records, so
                                                    // progress still reaches the end of the image share
                                                    // of the total.
                                                    count += 2;
                                                    progress = (double)count / total * 100;
                                                    processingVM.SetDialog($"product media imported{spc}{spc}{index++} of {productImages.Count}", progress, true, false);
                                                    await Task.Delay(updateDelay);
                                                }

                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Error(ex, $"An exception was thrown while attempting to load product media from a USB drive");
                                            CancelCurrentTask = true;
                                            TaskFailed = true;
                                            processingVM.SetDialog($"product images import failed!", false, false);
                                            await Task.Delay(taskDelay);
                                        }

                                        if (productImages.Any() && !CancelCurrentTask)
                                        {
                                            if (skipCount > 0)
                                            {
                                                processingVM.SetDialog($"imported {productImages.Count} product images{spc}{spc}{skipCount} were skipped", progress, true, false);                                                
                                            }
                                            else
                                            {
                                                processingVM.SetDialog($"imported {productImages.Count} product images", progress, true, false);                                                
                                            }
                                            await Task.Delay(taskDelay);
                                        }
                                        #endregion

                                        #region Advertisements

                                        index = 1;

                                        if (CancelCurrentTask)
                                        {
                                            promotions.Clear();
                                        }

                                        //    And Promotions

                                        try
                                        {
                                            if (promotions.Any())
                                            {
                                                List<Advertisement> localAds = db.Advertisements.Select(p => p).ToList();                                                        

                                                // The left join on Id finds local ads absent from
                                                // the import; they are removed from both the
                                                // database and localAds, so the update helper does
                                                // not see them.
                                                List<Advertisement> deletedAds =
                                                    (from p in localAds
                                                     join ip in promotions
                                                     on p.Id equals ip.Id into gj
                                                     from d in gj.DefaultIfEmpty()
                                                     where d == null
                                                     select p).ToList();

                                                if (deletedAds.Any())
                                                {
                                                    logger.Info($"Removing {deletedAds.Count()} Promotions");
                                                    deletedAds.ForEach(x => localAds.Remove(x));
                                                    db.Advertisements.RemoveRange(deletedAds);
                                                }




                                                foreach (MiddlewareService.AdvertisementDTO importPromo in promotions)
                                                {
                                                    if (CancelCurrentTask)
                                                    {
                                                        break;
                                                    }

                                                    this.ActivityDetected();
                                                    string promoPath = MediaFilePath(tempMedia, importPromo.Filename);

                                                    if (promoPath is null)
                                                    {
                                                        logger.Warn($"Filename {importPromo.Filename} was skipped because it is outside the media folder");
                                                    }
                                                    else
                                                    {
                                                        await Task.Factory.StartNew(() =>
                                                        {
                                                            middlewareService.AddOrUpdateAdvertisement(db, importPromo, localAds, promoPath);
                                                        });
                                                    }



                                                    // Advances by two even when an ad's path was
                                                    // rejected.
                                                    count += 2;
                                                    progress = (double)count / total * 100;
                                                    processingVM.SetDialog($"advertisements imported{spc}{spc}{index++} of {promotions.Count}", progress, true, false);
                                                    await Task.Delay(updateDelay);
                                                }

                                                // All ad changes are saved once, after the loop.
                                                db.SaveChanges();

                                                logger.Info($"Saved {promotions.Count()} Promotions to the Database");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Error(ex, $"An exception was thrown while attempting to import promotions from USB drive");
                                            CancelCurrentTask = true;
                                            TaskFailed = true;
                                            processingVM.SetDialog($"Advertisements import failed!", false, false);
                                            await Task.Delay(taskDelay);
                                        }


                                        if (promotions.Any() && !CancelCurrentTask)
                                        {

                                            // skipCount here carries the number of skipped product
                                            // images from the previous stage.
                                            if (skipCount > 0)
                                            {
                                                processingVM.SetDialog($"imported {promotions.Count} advertisements{spc}{spc}{skipCount} were skipped", progress, true, false);                                                
                                            }
                                            else
                                            {
                                                processingVM.SetDialog($"imported {promotions.Count} advertisements", progress, true, false);                                                
                                            }
                                            await Task.Delay(taskDelay);
                                        }
                                        #endregion
                                    }
                                    else
                                    {
                                        CancelCurrentTask = true;
                                        TaskFailed = true;
                                        processingVM.SetDialog("No Products or Promotions Found!" + spc + spc + "Canceling operation . . .", false, false);
                                        await Task.Delay(taskDelay);
                                    }
                                }

                                // A cancel or failure shows a five-second result dialog, then
                                // syncs and unmounts the drive; the temp folders are not removed
                                // on this path.
                                if (CancelCurrentTask)
                                {
                                    generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                                    this.ShowDialog(generalVM, UPDATE_INTERVAL);

                                    if (TaskFailed)
                                    {
                                        generalVM.SetDialog("USB Import Failed!", MessageIcon.Error);
                                    }
                                    else
                                    {
                                        generalVM.SetDialog("operation canceled!", MessageIcon.Warning);
                                    }

                                    ShellHelper.Bash("sudo sync");
                                    await Task.Delay(taskDelay);
                                    ShellHelper.Bash("sudo umount " + ShellQuote(drive));
                                }
                                else
                                {
                                    // On success it syncs, removes both temp folders on a pool
                                    // thread, and unmounts; any umount output switches the final
                                    // message to a reboot prompt.
                                    result = ShellHelper.Bash("sudo sync");
                                    processingVM.SetDialog("Cleaning Up . . .", 100, false, false);
                                    await Task.Delay(taskDelay);

                                    await Task.Factory.StartNew(() =>
                                    {
                                        ShellHelper.Bash("rm -r " + ShellQuote(tempPath));
                                        ShellHelper.Bash("rm -r " + ShellQuote(zipPath));

                                    });

                                    result = ShellHelper.Bash("sudo umount " + ShellQuote(drive));

                                    if (!String.IsNullOrEmpty(result))
                                    {
                                        generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                                        this.ShowDialog(generalVM, 10000);
                                        generalVM.SetDialog("For best results, please reboot the device and remove your USB flash drive", MessageIcon.Info);
                                    }
                                    else
                                    {
                                        generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                                        this.ShowDialog(generalVM, 10000);
                                        generalVM.SetDialog("completed successfully!" + spc + "you can now remove your USB flash drive", MessageIcon.Info);
                                    }
                                }
                            }
                        }
                        else
                        {
                            generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                            this.ShowDialog(generalVM, 10000);
                            generalVM.SetDialog($"USB flash drive with label set to VENTURE not found", MessageIcon.Exclamation);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught by a stage lands here and is only logged.
                logger.Error(ex, "Unable to export POG to file!");
            }
        }

        /// <summary>
        /// Sends an incoming IMPORT message through the admin keypad before the import choice
        /// dialog opens.
        /// </summary>
        private void ImportStuffRequest()
        {
            ShowAdminKeypad(RequestedService.IMPORT_POG);            
        }

        /// <summary>
        /// Online, the button syncs content from the middleware directly; offline, it asks for the
        /// admin password and then offers the import choices.
        /// </summary>
        private void GetMediaAndProducts()
        {
            if (middlewareService.Online)
            {
                CheckForProducts();
            }
            else
            {
                ShowAdminKeypad(RequestedService.IMPORT_POG);
            }
        }

        /// <summary>
        /// Runs the product, planogram and advertisement updates in that order on a pool thread;
        /// callers do not wait for it to finish.
        /// </summary>
        private async void GetProductsTask()
        {
            await Task.Factory.StartNew(() => {
                middlewareService.UpdateProducts();
                middlewareService.UpdatePlanograms();
                middlewareService.UpdateAdvertisements();
            });

        }

        /// <summary>
        /// When the middleware is online this shows a five-second processing dialog and starts the
        /// sync. Offline, OK sends an IMPORT message, which goes through HandleOperationRequest and
        /// the admin keypad.
        /// </summary>
        private void CheckForProducts()
        {
            if (middlewareService.Online)
            {
                processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();

                this.ShowDialog(processingVM, UPDATE_INTERVAL);
                processingVM.SetDialog("Updating products and planogram . . .", false, false);

                GetProductsTask();
            }
            else
            {
                List<DialogButton> buttons = new()
                {
                    new DialogButton(DialogButtonType.OK, () => { this.SendImportExportMessage(ImportExportOperation.IMPORT);}),
                    new DialogButton(DialogButtonType.CANCEL, null)
                };

                generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                this.ShowDialog(generalVM, 30000);
                generalVM.SetDialog($"insert a usb drive{spc}{spc}containing new product content{spc}{spc}with the label set to VENTURE", MessageIcon.Info, buttons);
            }
        }

        /// <summary>
        /// Opens the import content view selected from the Media button.
        /// </summary>
        private void GoToImportContentView()
        {
            this.ChangeView(App.Current.IoC.GetService<ImportContentViewModel>());
        }
        private void ManagePOG()
        {
            this.ChangeView(App.Current.IoC.GetService<ManagePlanogramViewModel>());
        }

        private void ManagePOGRequest()
        {
            ShowAdminKeypad(RequestedService.MANAGE_POG);
        }

        /// <summary>
        /// Clears the planogram view model's UCB load flag, and only when the UCB device reports
        /// ready resets its pricing and opens the UCB hub; otherwise it shows a short notice.
        /// </summary>
        private void ShowUCBSetup()
        {            
            App.Current.IoC.GetService<ManagePlanogramViewModel>().UcbLoadCompleted = false;

            if (deviceService.GetDevice<iUCB>().Status())
            {
                App.Current.IoC.GetService<ManagePlanogramViewModel>().ResetUCBPricing(true, true);
                this.ChangeView(App.Current.IoC.GetService<UCBHubViewModel>());
            }
            else
            {
                // "Error finding UCB"

                generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                this.ShowDialog(generalVM, UPDATE_INTERVAL);
                generalVM.SetDialog("UCB NOT AVAILABLE", MessageIcon.Info);
            }
        }

        private void ShowUCBSetupRequest()
        {
            ShowAdminKeypad(RequestedService.UCB_SETUP);
        }

        private void ExitToSystemRequest()
        {
            ShowAdminKeypad(RequestedService.SERVICE_MENU);
        }

        /// <summary>
        /// Writes SERVICEMENU into the service menu command file, prints a banner to the console,
        /// and closes the main window so the service menu can take over.
        /// </summary>
        private void ExitToSystem()
        {
            logger.Info($"Dropping to service menu {DateTime.Now.ToShortDateString()} - {DateTime.Now.ToShortTimeString()}");

            string result = ShellHelper.Bash("echo SERVICEMENU > /home/talmemex/Venture/ServiceMenu/COMMAND.RUN");

            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("*******************************************************************************");
            Console.WriteLine("");
            Console.WriteLine("                Application Exited, Processing Request . . .");
            Console.WriteLine("");
            Console.WriteLine("*******************************************************************************");

            // Fifty blank lines push the banner up the console.
            for (int i = 0; i < 50; i++)
            {
                Console.WriteLine("");
            }

            Program.WindowMain.Close();
        }

        public void ShowUCBEvents()
        {
            this.ShowDialog(App.Current.IoC.GetService<UCBEventsViewModel>(), FIVE_MINUTES);
        }

        public void ExitMenu()
        {
            this.ChangeView(App.Current.IoC.GetService<MainMenuViewModel>());
        }

        /// <summary>
        /// Forces the next menu request to ask for the admin password.
        /// </summary>
        public void ResetAdminAccess()
        {
            adminPasswordEntered = false;
        }

        /// <summary>
        /// Within the five-minute admin window the stored admin password is submitted directly,
        /// with no keypad. Otherwise the keypad opens empty and the six-second idle timer starts.
        /// </summary>
        private void ShowAdminKeypad(RequestedService rs)
        {
            if (adminPasswordEntered)
            {
                keypadText = ventureConfig.AdminPassword;
                RequestedService = rs;
                AdminKeypadVisible = false;
                KeypadSubmit();
            }
            else
            {
                keypadText = string.Empty;
                RequestedService = rs;
                AdminKeypadVisible = true;
                waitTimer.Start();
            }
        }

        /// <summary>
        /// Opens the override keypad empty, using the same six-second idle timeout as the admin
        /// keypad.
        /// </summary>
        private void ShowPasswordKeypad()
        {           
            PasswordText = string.Empty;            
            PasswordKeypadVisible = true;
            waitTimer.Start();            
        }

        /// <summary>
        /// Appends the pressed key and restarts the idle timer, so the keypad stays open while keys
        /// keep coming.
        /// </summary>
        private void KeypadEntry(string value)
        {
            keypadText += value;
            waitTimer.Stop();
            waitTimer.Start();
        }

        /// <summary>
        /// Arms the override and submits the override code, so the currently requested service runs
        /// without the admin password.
        /// </summary>
        public void AdminPasswordOverride()
        {
            adminOverrideEntered = true;
            keypadText = OVERRIDE_CODE;

            KeypadSubmit();
        }

        /// <summary>
        /// The unlock code only arms the override. Otherwise &amp;&amp; binds tighter than ||, so
        /// an entry is accepted either as the admin password with no override armed or as the
        /// override code with it armed. Once armed, the admin password is refused until LoadContent
        /// clears the override. On success it dispatches RequestedService and opens the admin
        /// window.
        /// </summary>
        private void KeypadSubmit()
        {
            generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();

            if (keypadText == UNLOCK_CODE)
            {
                adminOverrideEntered = true;
            }
            else
            {
                if (keypadText == ventureConfig.AdminPassword && !adminOverrideEntered || adminOverrideEntered && keypadText == OVERRIDE_CODE)
                {
                    switch (RequestedService)
                    {
                        case RequestedService.IMPORT_POG:
                            ImportSelect();
                            break;
                        case RequestedService.MANAGE_POG:
                            ManagePOG();
                            break;
                        case RequestedService.UCB_SETUP:
                            ShowUCBSetup();
                            break;
                        case RequestedService.SETTINGS:
                            ShowSettings();
                            break;
                        case RequestedService.SERVICE_MENU:
                            ExitToSystem();
                            break;
                        case RequestedService.UNKNOWN:
                        default:
                            generalVM.SetDialog("Unable to process request!", MessageIcon.Error);                            
                            this.ShowDialog(generalVM, UPDATE_INTERVAL);
                            logger.Warn("Requested service type was UNKNOWN!");
                            break;
                    }
                    // Clears the request, marks the admin as authenticated, and starts the
                    // five-minute window after which ResetAdminAccess applies.
                    RequestedService = RequestedService.UNKNOWN;
                    adminPasswordEntered = true;
                    resetAdminAccessTimer.Start();
                }
                else
                {
                    generalVM.SetDialog("Incorrect Administrator Password Entered!", MessageIcon.Error);                    
                    this.ShowDialog(generalVM, UPDATE_INTERVAL);
                    logger.Warn("Incorrect Administrator Password was Entered!");
                }
            }

            // Runs after every submission, accepted or not, so the keypad always closes.
            waitTimer.Stop();
            AdminKeypadVisible = false;
        }

        /// <summary>
        /// Same readiness check and pricing reset as ShowUCBSetup, but opens the UCB console view.
        /// </summary>
        private void ShowUCBConsole()
        {
            App.Current.IoC.GetService<ManagePlanogramViewModel>().UcbLoadCompleted = false;

            if (deviceService.GetDevice<iUCB>().Status())
            {
                App.Current.IoC.GetService<ManagePlanogramViewModel>().ResetUCBPricing(true, true);
                this.ChangeView(App.Current.IoC.GetService<UCBConsoleViewModel>());
            }
            else
            {
                // "Error finding UCB"
                generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                this.ShowDialog(generalVM, UPDATE_INTERVAL);
                generalVM.SetDialog("UCB NOT AVAILABLE", MessageIcon.Info);
            }
        }       

        /// <summary>
        /// Appends to the bound password text and restarts the six-second idle timer.
        /// </summary>
        private void PasswordKeypadEntry(string value)
        {
            PasswordText += value;
            waitTimer.Stop();
            waitTimer.Start();
        }

        private void DoPasswordSubmit()
        {
            PasswordKeypadSubmit();
        }

        /// <summary>
        /// After a short delay, compares the entry with a code derived from today's date. On a
        /// match it offers a dialog whose OK adds the firmware revision from the latest UCB poll to
        /// the approved list, saves it, and reloads the menu.
        /// </summary>
        private async void PasswordKeypadSubmit()
        {
            await Task.Delay(250);

            DateTime dt = DateTime.Now;
            // The value is (1000 + day + 100 × month) × 10000 + year, formatted below as uppercase
            // hexadecimal with at least two digits.
            int iBuild = (ACTIVITY_DELAY + dt.Day + 100 * dt.Month) * 10000 + dt.Year;
            var hexString = iBuild.ToString("X2"); //2 stands for the minimum length that the output string should have.         

            if (PasswordText == hexString)
            {
                List<DialogButton> buttons = new()
                    {
                        new DialogButton(DialogButtonType.OK, async () =>
                        {                            
                            UCBfirmwareRevisions = ventureConfig.GetSetting("FirmwareVersions").Value.Split(',').ToList();
                            // Uses the revision stored by the most recent GetUCBInfo poll.
                            ucbRevision = rev.FirmwareRelease.Trim();
                            UCBfirmwareRevisions.Add(ucbRevision);
                            ventureConfig.FirmwareVersions = string.Join(",", UCBfirmwareRevisions);
                            ventureConfig.Save();
                            this.CloseDialog();
                            await Task.Delay(ACTIVITY_DELAY);
                            processingVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();                            
                            processingVM.SetDialog("Applying changes" + Environment.NewLine + Environment.NewLine + "Please wait . . .", false, false);
                            this.ShowDialog(processingVM, UPDATE_INTERVAL);
                            LoadContent();  // Reload list, reset visibility flags and recheck the UCB for firmware version
                        })                        
                    };

                GeneralDialogViewModel dlg = App.Current.IoC.GetService<GeneralDialogViewModel>();
                dlg.SetDialog("Password Accepted, Firmware Will Be Added", MessageIcon.Info, buttons);
                this.ShowDialog(dlg, 10000);
                // Skips the web firmware fetch until LoadContent, which the OK handler calls,
                // clears this flag again.
                ucbFirmwareUpdated = true;      // This bit preserves the UCB Firmware from another overwrite
            }
            else
            {
                generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
                generalVM.SetDialog("Incorrect Override Code Entered!", MessageIcon.Error);
                this.ShowDialog(generalVM, UPDATE_INTERVAL);
                logger.Warn("Incorrect Override Password was Entered!");
            }

            waitTimer.Stop();
            PasswordKeypadVisible = false;
        }

        /// <summary>
        /// Lowers the countdown by one every 10 ms; once it reaches zero it stops the timer and
        /// hides the banner.
        /// </summary>
        private void UpdateProgressTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

            if (UpdatePBValue > 0)
            {
                UpdatePBValue -= 1;
            }
            else
            {
                updateProgressTimer.Stop();
                ShowUpdateDialog = false;
            }

        }

        /// <summary>
        /// Stores the announced version as ignored so CheckSoftwareVersion will not announce it
        /// again, then closes the banner.
        /// </summary>
        private void IgnoreRelease()
        {
            ventureConfig.UpdateOrAddSetting("IgnoredVersion", availableVersion);
            ShowUpdateDialog = false;
            updateProgressTimer.Stop();
        }

        /// <summary>
        /// Closes the banner for now; the same version can be announced on a later check.
        /// </summary>
        private void DismissRelease()
        {
            ShowUpdateDialog = false;
            updateProgressTimer.Stop();
        }

        #endregion
    }
}
