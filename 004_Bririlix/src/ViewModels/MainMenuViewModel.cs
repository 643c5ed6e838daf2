/*
 * Runs the vending machine's main selection screen: slot numbers typed on the touchscreen, or read
 * from UCB display messages when the physical keypad is enabled, are looked up as a PlanogramSlot
 * and Product in the EF database and then added to the shopping cart or sold through
 * UCBMonitorService.Sell, saving a Sale only for a successful vend. LoadContent must run first; it
 * loads UCB selections, starts the timers and sets viewLoaded last so credit and price events act
 * only after setup. Nine System.Timers timers share the entry state; their Elapsed events arrive
 * on pool threads, so changes to bound properties are posted to Dispatcher.UIThread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceService.Devices;
using DeviceService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using UCBMonitorService;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Models;
using Bririlix.Services;
using Bririlix.Views;

namespace Bririlix.ViewModels {
    public partial class MainMenuViewModel : ObservableObject, iViewModel {

        #region Constants

        /// <summary>
        /// Intervals in milliseconds, used for timer periods and dialog time-outs; THREE_SECONDS is
        /// 3000 ms, for example.
        /// </summary>
        private const int THREE_SECONDS = 3000;
        private const int FIVE_SECONDS = 5000;
        private const int SIX_SECONDS = 6000;
        private const int TEN_SECONDS = 10000;
        private const int TWENTY_SECONDS = 20000;
        private const int THIRTY_SECONDS = 30000;
        /// <summary>
        /// Shown in SelectionText while MachineDisabled is true; SelectNumber also checks for this
        /// text so it is never parsed as a selection number.
        /// </summary>
        private const string MACHINE_DISABLED = "MACHINE DISABLED";

        #endregion

        #region Private Members

        private static readonly Logger logger = LogManager.GetLogger("VENTURE");

        /// <summary>
        /// Gates the CreditChanged and UCBPricesChanged handlers. It is set true as the last step
        /// of LoadContent and false in UnloadContent.
        /// </summary>
        private bool viewLoaded;
        /// <summary>
        /// True once a touchscreen digit has been entered. OnDelete edits the text only while it is
        /// set, and DisplayChanged will not overwrite SelectionText with UCB text while it is set.
        /// </summary>
        private bool selectionStarted;
        /// <summary>
        /// Makes VerifyDoorState run only on the first LoadContent of this instance, not on every
        /// return to the menu.
        /// </summary>
        private bool doorStateVerified;
        /// <summary>
        /// Used by SelectNumber while the UCB price load is incomplete: the first key press
        /// triggers a reload and sets this flag; later presses are forwarded to the UCB instead.
        /// LoadContent clears it.
        /// </summary>
        private bool loadAttempted;
        /// <summary>
        /// Flipped by selectionDisplayTimer every five seconds. While true, DisplayChanged may copy
        /// UCB display text into SelectionText; while false, the timer writes the local prompt
        /// instead.
        /// </summary>
        private bool displayUCBMessage;
        /// <summary>
        /// Starts true, so the screen reads MACHINE DISABLED until CheckUCBStatus sees UCB display
        /// text without "MACH.DISABLED".
        /// </summary>
        private bool MachineDisabled;
        /// <summary>
        /// Latch so CheckUCBStatus raises OosVisible only on the transition from online to offline,
        /// not on every poll.
        /// </summary>
        private bool UcbOffline;
        /// <summary>
        /// When true, CheckUCBStatus leaves OosVisible unchanged in both directions.
        /// </summary>
        private bool OOSOverride;
        /// <summary>
        /// Set when LookupSelection opens the payment dialog and cleared at the start of DoVend.
        /// CreditChanged vends only while it is true, so one vend per dialog.
        /// </summary>
        private bool PaymentDialogVisible;
        /// <summary>
        /// Set when a price message arrives from the UCB; keeps the physical-keypad popup on screen
        /// until RetainADATimer elapses, so later non-price messages do not hide it.
        /// </summary>
        private bool retainADAPopup;
        /// <summary>
        /// Set once a SELECT message carries three or more digits. While true, further SELECT
        /// messages are ignored; a price message, a thank-you message, another hide or ADAVendTimer
        /// after ten seconds clears it.
        /// </summary>
        private bool ADAVendEngaged;
        /// <summary>
        /// Debounce flag: set when SetSelectionsAndSingleVend begins a price-change reset and
        /// cleared when PriceSyncDebounceTimer elapses, so repeated price-change notices inside
        /// that window do not start a second reset.
        /// </summary>
        private bool PricesSynchronizing;
        /// <summary>
        /// Index of the next banner ad. GetNextBannerAd post-increments it and wraps it to 0 once
        /// it reaches promos.Count.
        /// </summary>
        private int currentPromoIndex;
        /// <summary>
        /// Slot number of the last product looked up; CreditChanged uses it to vend once credit
        /// arrives while the payment dialog is open.
        /// </summary>
        private int currentSelection;
        /// <summary>
        /// Result of the digit test in ProcessUCBKeypress.
        /// </summary>
        private Match match;
        /// <summary>
        /// Base price plus the tiered fee, shown as the card price in the payment dialog.
        /// </summary>
        private decimal creditPrice = new decimal(0.00);
        /// <summary>
        /// Amount stored as the Sale GrandTotal; set just before each direct vend, including the
        /// card fee when cashless credit is present.
        /// </summary>
        private decimal vendedPrice = new decimal(0.00);
        /// <summary>
        /// Price parsed from a UCB "$" display message; out target of decimal.TryParse in
        /// ProcessUCBKeypress.
        /// </summary>
        private decimal ADACreditPrice = new decimal(0.00);
        /// <summary>
        /// Funds captured when a SELECT message arrives; compared with the parsed price to decide
        /// whether to prompt for payment.
        /// </summary>
        private decimal lastKnownCredit = new decimal(0.00);
        /// <summary>
        /// Fallback banner loaded once at construction from the Images folder beside the executing
        /// assembly; also used for static banner ads and after any ad load error.
        /// </summary>
        private Bitmap bannerDefault = new Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/DefaultBannerAd.png");
        
        private iUCBMonitorService UCBMonitorService;
        private iShoppingCartService shoppingCartService;
        private iLanguageService languageService;
        private iDeviceService deviceService;
        private BririlixConfiguration ventureConfig;
        /// <summary>
        /// Stays null until LoadBannerAds runs three seconds after LoadContent; afterwards it is
        /// never null, because a failed query leaves an empty list.
        /// </summary>
        private List<Advertisement> promos;
        /// <summary>
        /// System.Timers timers raise Elapsed on a pool thread, which is why their handlers marshal
        /// property changes through Dispatcher.UIThread.
        /// </summary>
        private Timer messageTimer;
        private Timer waitTimer;
        private Timer bannerTimer;
        private Timer ucbOnlineTimer;
        private Timer selectionDisplayTimer;
        private Timer ADATimer;
        private Timer RetainADATimer;
        private Timer ADAVendTimer;
        private Timer PriceSyncDebounceTimer;
        /// <summary>
        /// Deadline for DisableNavigation's wait loop; one shared field, so a later call moves the
        /// deadline of a loop that is already running.
        /// </summary>
        private DateTime endTime;
        private Product selectedProduct;
        /// <summary>
        /// Planogram slot found by the latest LookupSelection.
        /// </summary>
        private PlanogramSlot sel;
        /// <summary>
        /// Written inside the Task.Factory.StartNew body in DoVend and read after that task is
        /// awaited.
        /// </summary>
        private SellResult resultOfSale;

        /// <summary>
        /// Digits collected by SelectNumber once DelKeyPresses is 4 or more; compared with the
        /// configured password.
        /// </summary>
        private string DelKeyValue = string.Empty;
        /// <summary>
        /// Digits from the out-of-service keypad. They are only cleared by ClearSelection, so
        /// entries keep piling up until the idle timer fires.
        /// </summary>
        private string keypadValue = string.Empty;
        /// <summary>
        /// UCB SELECT message with the word SELECT, spaces and underscores removed, ready for
        /// int.TryParse.
        /// </summary>
        private string ADAKeypadEntry = string.Empty;
        private int DelKeyPresses;
        /// <summary>
        /// Shared out target for int.TryParse in SelectNumber and ProcessUCBKeypress.
        /// </summary>
        private int number;
        /// <summary>
        /// Digits typed since the last reset. When it is 0, the next digit first wipes whatever
        /// prompt or message is in SelectionText.
        /// </summary>
        private int count;
        private OperatorMenuViewModel operatorMenuVM;
        private MainWindowViewModel MainWindowVM;
        private ManagePlanogramViewModel managePOGVM;
        private EventMessageViewModel emvm;
        private ProcessingDialogViewModel procVM;
        private GeneralDialogViewModel gdvm;
        private ChangeLanguageViewModel changeLanguageVM;
        private PaymentDialogViewModel paymentVM;
        private Product bannerProduct;

        #endregion

        #region Properties

        /// <summary>
        /// [ObservableProperty] makes the CommunityToolkit generator emit a public property with
        /// the first letter capitalized (WelcomeText here, ADAModeEnabled from aDAModeEnabled) that
        /// raises PropertyChanged, which is why the class is partial.
        /// </summary>
        [ObservableProperty]
        private string welcomeText;

        [ObservableProperty]
        private bool welcomeTextVisible;

        [ObservableProperty]
        private string selectionText;

        [ObservableProperty]
        private string clearText;

        [ObservableProperty]
        private double clearTextFontSize;

        [ObservableProperty]
        private string clearADAText;

        [ObservableProperty]
        private string delText;

        [ObservableProperty]
        private double delTextFontSize;

        [ObservableProperty]
        private string delADAText;

        [ObservableProperty]
        private string viewProductsText;

        [ObservableProperty]
        private string backToCartText;

        /// <summary>
        /// Setting Funds through the generated property calls OnFundsChanged, but only when the new
        /// value differs from the old one.
        /// </summary>
        [ObservableProperty]
        private decimal funds;

        [ObservableProperty]
        private string fundsText;

        [ObservableProperty]
        private string creditText;

        [ObservableProperty]
        private bool navButtonsEnabled;

        [ObservableProperty]
        private Bitmap adBannerImage;

        [ObservableProperty]
        private bool adBannerVisible;

        [ObservableProperty]
        private bool standardViewVisible;

        [ObservableProperty]
        private bool aDAViewVisible;

        /// <summary>
        /// Replaced with an empty list in LoadContent and filled with the non-empty entries of the
        /// UCB selection string.
        /// </summary>
        [ObservableProperty]
        private List<string> validUCBSelections;

        [ObservableProperty]
        private bool oosVisible;

        [ObservableProperty]
        private bool oosKeypadVisible;
        
        [ObservableProperty]
        private bool aDAModeEnabled;

        [ObservableProperty]
        private bool shoppingCartVisible;

        /// <summary>
        /// Popup that mirrors the UCB physical keypad: the entered number, the cash and card
        /// prices, and whether payment is still needed.
        /// </summary>
        [ObservableProperty]
        private bool physicalKeypadVisible;

        [ObservableProperty]
        private string physicalKeypadText;

        [ObservableProperty]
        private string physicalKeypadPrice;

        [ObservableProperty]
        private string physicalKeypadCreditPrice;

        [ObservableProperty]
        private bool physicalKeypadBackgroundVisible;

        [ObservableProperty]
        private bool physicalKeypadCashVisible;

        [ObservableProperty]
        private bool physicalKeypadCreditVisible;

        [ObservableProperty]
        private bool aDAButtonVisible;

        [ObservableProperty]
        private bool aDASpacerVisible;

        /// <summary>
        /// Formats with the "c" currency format of the current culture, e.g. 1.5 gives "$1.50"
        /// under en-US. CreditText must already be set, which LoadContent does.
        /// </summary>
        partial void OnFundsChanged(decimal value) {
            FundsText = CreditText + ": " + value.ToString("c");
        }

        #endregion

        /// <summary>
        /// Subscribes to the UCB events at once, but only CreditChanged and UCBPricesChanged wait
        /// for viewLoaded; DisplayChanged acts as soon as events arrive. All timers are created
        /// stopped; LoadContent and ClearSelection start them.
        /// </summary>
        public MainMenuViewModel(iUCBMonitorService ucb, iShoppingCartService cart, iLanguageService lngSvc, 
        BririlixConfiguration config, iDeviceService devSvc) {

            UCBMonitorService = ucb;
            UCBMonitorService.CreditChanged += UCBMonitorService_CreditChanged;
            UCBMonitorService.DisplayChanged += UCBMonitorService_DisplayChanged;
            UCBMonitorService.UCBPricesChanged += UCBMonitorService_UCBPricesChanged;
            shoppingCartService = cart;
            languageService = lngSvc;
            ventureConfig = config;
            deviceService = devSvc;

            // Three-second message timer with AutoReset left on; every path that ends the message
            // calls ClearSelection, which stops it, so in practice it fires once.
            messageTimer = new Timer(THREE_SECONDS);
            messageTimer.Elapsed += MessageTimer_Elapsed;

            // Idle timer: its interval, 6 s or 20 s with the physical keypad, is set in
            // LoadContent, and its elapse clears the selection.
            waitTimer = new Timer();
            waitTimer.AutoReset = false;
            waitTimer.Elapsed += WaitTimer_Elapsed;

            bannerTimer = new Timer(THIRTY_SECONDS);
            bannerTimer.AutoReset = false;
            bannerTimer.Elapsed += BannerTimer_Elapsed;

            ucbOnlineTimer = new Timer(TEN_SECONDS);
            ucbOnlineTimer.AutoReset = false;
            ucbOnlineTimer.Elapsed += UcbOnlineTimer_Elapsed;

            selectionDisplayTimer = new Timer(FIVE_SECONDS);
            selectionDisplayTimer.AutoReset = false;
            selectionDisplayTimer.Elapsed += SelectionDisplayTimer_Elapsed;

            ADATimer = new Timer(SIX_SECONDS);
            ADATimer.AutoReset = false;
            ADATimer.Elapsed += ADATimer_Elapsed;

            // Interval comes from DisplayADATimeout each time a price message arrives.
            RetainADATimer = new Timer();
            RetainADATimer.AutoReset = false;
            RetainADATimer.Elapsed += RetainADATimer_Elapsed;

            ADAVendTimer = new Timer();
            ADAVendTimer.AutoReset = false;
            ADAVendTimer.Interval = TEN_SECONDS;
            ADAVendTimer.Elapsed += ADAVendTimer_Elapsed;

            // Started at the end of every SetSelectionsAndSingleVend; ten seconds later it clears
            // PricesSynchronizing.
            PriceSyncDebounceTimer = new Timer();
            PriceSyncDebounceTimer.AutoReset = false;
            PriceSyncDebounceTimer.Interval = TEN_SECONDS;
            PriceSyncDebounceTimer.Elapsed += PriceSyncDebounceTimer_Elapsed;

            // Touchscreen Selection Commands
            SelectionKeyCommand = new RelayCommand<string>(OnSelectNumber);
            AllProductsCommand = new RelayCommand(AllProducts);

            // Functions Commands
            ClearCommand = new RelayCommand(OnClear);
            DeleteCommand = new RelayCommand(OnDelete);
            SwapViewCommand = new RelayCommand(SwapView);

            // Keypad Commands
            KeypadCommand = new RelayCommand<string>(OnKeypadSelect);
            KeypadEnterCommand = new RelayCommand(OnKeypadEnter);

            // OOSCommand
            OOSCommand = new RelayCommand(OnOOSTouch);

            // Nav Commands
            ChangeLanguageCommand = new RelayCommand(ChangeLanguage);
            GoToCartCommand = new RelayCommand(GoToCart);

            viewLoaded = false;
            selectionStarted = false;
            doorStateVerified = false;
            loadAttempted = false;
            displayUCBMessage = false;
            NavButtonsEnabled = false;
            UcbOffline = false;
            OOSOverride = false;
            OosVisible = false;
            OosKeypadVisible = false;
            // Starts disabled until the first UCB status check says otherwise.
            MachineDisabled = true;
            ADAModeEnabled = false;
            StandardViewVisible = true;
            ADAViewVisible = false;
            AdBannerVisible = false;
            WelcomeTextVisible = true;
            PhysicalKeypadVisible = false;
            retainADAPopup = false;
            ADAVendEngaged = false;
            PhysicalKeypadText = string.Empty;
            PhysicalKeypadCreditPrice = string.Empty;
            PhysicalKeypadBackgroundVisible = true;
            PhysicalKeypadCashVisible = false;
            PhysicalKeypadCreditVisible = false;
            ADAButtonVisible = true;
            ADASpacerVisible = false;
            PricesSynchronizing = false;
        }

        #region Public Methods

        /// <summary>
        /// Order matters: texts come first, then ValidUCBSelections, because
        /// SetSelectionsAndSingleVend clears and fills that list, and viewLoaded comes last so
        /// event handlers ignore UCB events during setup. French gets 23-point Clear and Delete
        /// labels instead of 35.
        /// </summary>
        public void LoadContent() {

            ClearTextFontSize = 35;
            DelTextFontSize = 35;

            if (languageService.GetCurrentLanguage().ISO639Code == ISOLanguage.FRENCH.ISO639Code) {
                ClearTextFontSize = 23;
                DelTextFontSize = 23;
            }

            ClearText = languageService.GetValue(LanguageEntry.CLEAR, true);
            ClearADAText = "CLR";
            DelText = languageService.GetValue(LanguageEntry.DELETE, true);
            DelADAText = "DEL";
            CreditText = languageService.GetValue(LanguageEntry.CREDIT, true);
            WelcomeText = languageService.GetValue(LanguageEntry.WELCOME, true);
            ViewProductsText = languageService.GetValue(LanguageEntry.VIEWPRODUCTSANDPRICING, false);
            BackToCartText = languageService.GetValue(LanguageEntry.BACKTOCART, false);
            // Uses the MachineDisabled value left from the last UCB check, or true on the first
            // load.
            SelectionText = MachineDisabled ? MACHINE_DISABLED : languageService.GetValue(LanguageEntry.ENTERYOURSELECTION, true);
            // Must exist before SetSelectionsAndSingleVend calls Clear on it.
            ValidUCBSelections = new List<string>();
            // Digits are ignored until navigation is enabled again, which happens 500 ms after
            // SetSelectionsAndSingleVend finishes its UCB work.
            NavButtonsEnabled = false;

            // Clear Any Selection Text
            ClearSelection();

            // Update Credit Display
            UpdateCredit();

            // Load Advertisements
            StartPromos();

            // Set System Volume
            LoadSystemVolume();

            // The door check runs only once per instance; if the door is open, the view switches
            // to the operator menu.
            if (!doorStateVerified) {
                VerifyDoorState();
                doorStateVerified = true;
            }

            OosKeypadVisible = false;
            // Gives the next key press one more chance to trigger a UCB reload.
            loadAttempted = false;

            // Setup Selections and Single Vend Capabilities
            SetSelectionsAndSingleVend();

            // Check for UCB Online Status
            CheckUCBStatus();

            // Enable the Selection Display Timer
            // This is used to alternate the display message between "Select On Keypad" and UCB provided display message
            displayUCBMessage = false;
            // The selection display alternates every five seconds between the local prompt and UCB
            // text.
            selectionDisplayTimer.Start();

            // Enable the ADA Timers
            ADATimer.Start();

            // Increase Wait Timer for Physical Keypad Operation
            waitTimer.Interval = (ventureConfig.PhysicalKeypadEnable) ? TWENTY_SECONDS : SIX_SECONDS;

            // Load Cart Data
            ShoppingCartVisible = shoppingCartService.ShoppingCart.Any() ? true : false;

            // Init Keypad View
            ADAButtonVisible = ventureConfig.ADAModeEnable;
            // The spacer takes the ADA button's place when ADA mode is switched off in
            // configuration.
            ADASpacerVisible = !ADAButtonVisible;

            // Officially Loaded (allows some events to fire)
            viewLoaded = true;

        }

        /// <summary>
        /// Shows a window with the fixed PurchaseFre00.mp4 video at position 240,290, 320 by 512
        /// pixels, with the main window no longer topmost, then stops and hides it after
        /// PurchaseVideoPlayTime milliseconds.
        /// </summary>
        private async void TestStuff() {
            var videoFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Videos/PurchaseFre00.mp4";
            Program.WindowMain.Topmost = false;
            Program.WindowMain.ZIndex = 1;
            if (Program.VideoViewer is null) {
                Program.VideoViewer = new VideoViewer();
            }

            Program.VideoViewer.Background = App.Blue;
            Program.VideoViewer.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.Manual;
            Program.VideoViewer.WindowState = Avalonia.Controls.WindowState.Normal;
            Program.VideoViewer.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
            Program.VideoViewer.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            Program.VideoViewer.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            Program.VideoViewer.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
            Program.VideoViewer.SystemDecorations = Avalonia.Controls.SystemDecorations.None;
            Program.VideoViewer.ShowInTaskbar = false;
            Program.VideoViewer.Width = 320;
            Program.VideoViewer.Height = 512;
            Program.VideoViewer.LoadMedia(videoFileName);

            Program.VideoViewer.Show();
            Program.VideoViewer.Position = new Avalonia.PixelPoint(240, 290);
            Program.VideoViewer.Margin = new Avalonia.Thickness(240, 290, 0, 0);
            Program.VideoViewer.Topmost = false;
            Program.VideoViewer.ZIndex = 2;
            Program.VideoViewer.Play();
            await Task.Delay(ventureConfig.PurchaseVideoPlayTime);
            if (Program.VideoViewer is not null) {
                Program.VideoViewer.Stop();
                Program.VideoViewer.Topmost = false;
                Program.VideoViewer.ZIndex = 0;
                Program.VideoViewer.Hide();
            }
        }

        /// <summary>
        /// Entering ADA mode restarts ADATimer and the idle timer, so the six-second fallback to
        /// the standard view counts from the moment of entry.
        /// </summary>
        public void ToggleADAMode() {

            if (ADAModeEnabled) {
                ADAModeEnabled = false;
            }
            else {
                ADAModeEnabled = true;
                ResetWaitTimers();
            }

            StandardViewVisible = !ADAModeEnabled;
            ADAViewVisible = ADAModeEnabled;
        }

        /// <summary>
        /// Forces the standard view and English, without touching the timers.
        /// </summary>
        public void ResetLanguageAndADA() {
            ADAModeEnabled = false;
            StandardViewVisible = !ADAModeEnabled;
            ADAViewVisible = ADAModeEnabled;
            languageService.ChangeLanguage(ISOLanguage.ENGLISH);
        }

        public bool GetADAStatus() {
            return ADAModeEnabled;
        }

        /// <summary>
        /// Waits one second before reading DoorOpen; if the door is open, admin access is reset and
        /// the view switches to the operator menu.
        /// </summary>
        private async void VerifyDoorState() {
            await Task.Delay(1000);
            if (UCBMonitorService.DoorOpen) {
                operatorMenuVM = App.Current.IoC.GetService<OperatorMenuViewModel>();
                operatorMenuVM.ResetAdminAccess();
                this.ChangeView(operatorMenuVM);
            }
        }

        /// <summary>
        /// Despite its name it does not query the database; it waits 500 ms and then enables
        /// navigation on the UI thread.
        /// </summary>
        private async void CheckProductsExist() {
            await Task.Delay(500);
            await Dispatcher.UIThread.InvokeAsync(() => { EnableNaviation(); }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Clears viewLoaded so credit and price events are ignored. Only the banner, UCB-status
        /// and display timers are stopped here; the idle and ADA timers keep whatever state they
        /// had.
        /// </summary>
        public void UnloadContent() {
            StopBannerAds();
            viewLoaded = false;
            ucbOnlineTimer.Stop();
            UcbOffline = false;
            OosVisible = false;
            OosKeypadVisible = false;
            selectionDisplayTimer.Stop();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads every PlanogramSlot row and returns true if there is at least one; any database
        /// error is logged and treated as no products.
        /// </summary>
        private bool CheckForProducts() {
            try {
                using (EFDBContext db = new EFDBContext()) {
                    List<PlanogramSlot> list = db.PlanogramSlots.Select(x => x).ToList();
                    if(list != null && list.Any()) 
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "An exception was thrown while attempting to check for planogram");
                return false;
            }
        }

        

        /// <summary>
        /// On Linux only, runs pactl to set sink 0 to the configured percentage, e.g. SystemVolume
        /// 75 gives "pactl set-sink-volume 0 75%".
        /// </summary>
        private void LoadSystemVolume() {
            if(Program.IsRunningInLinux()) {
                ShellHelper.Bash($"pactl set-sink-volume 0 {ventureConfig.SystemVolume}%");
            }
        }

        /// <summary>
        /// Central reset used by the idle, message and retain timers and by Clear and Delete. It
        /// empties all entry state, restarts UCB-status polling, hides the OOS keypad, stops the
        /// message and idle timers and makes sure the display-alternation timer runs.
        /// </summary>
        private void ClearSelection() {
            selectionStarted = false;
            DelKeyPresses = 0;
            count = 0;
            DelKeyValue = string.Empty;
            SelectionText = MachineDisabled ? MACHINE_DISABLED : languageService.GetValue(LanguageEntry.ENTERYOURSELECTION, false);
            keypadValue = string.Empty;
            OosKeypadVisible = false;
            ucbOnlineTimer.Start();
            messageTimer.Stop();
            waitTimer.Stop();

            if (!selectionDisplayTimer.Enabled) {
                selectionDisplayTimer.Start();
            }
        }

        /// <summary>
        /// Leaves the message for three seconds, after which messageTimer calls ClearSelection.
        /// </summary>
        private void ShowInvalidSelection() {
            messageTimer.Start();
            SelectionText = "Invalid Selection";
        }

        /// <summary>
        /// Starts no timer, so the text stays until something else clears the selection, such as
        /// the idle timer.
        /// </summary>
        private void ShowNoTraysInstalled() {
            SelectionText = "SELECTIONS UNAVAILABLE";
        }

        /// <summary>
        /// Waits one second before reading the UCB credit. FundsText is also set directly because
        /// OnFundsChanged does not run when Funds has not changed, and CreditText may have changed
        /// with the language.
        /// </summary>
        private async void UpdateCredit() {
            await Task.Delay(1000);
            Funds = UCBMonitorService.Credit;
            FundsText = CreditText + ": " + Funds.ToString("c");
        }

        /// <summary>
        /// If the UCB reports a price change and no sync is running, it marks the planogram load
        /// incomplete. An incomplete load waits one second, then polls up to five times, five
        /// seconds apart, for the UCB. When the UCB is available it loads selections if UCB pricing
        /// is on, then sets multi-vend, max credit and door detection, and stops polling. Any
        /// exception closes the main window.
        /// </summary>
        public async void SetSelectionsAndSingleVend() {
            managePOGVM = App.Current.IoC.GetService<ManagePlanogramViewModel>();

            // First Check if This is a Reset
            if (UCBMonitorService.PriceChangeReady && !PricesSynchronizing) {
                // Blocks further resets until PriceSyncDebounceTimer elapses.
                PricesSynchronizing = true;
                managePOGVM.UcbLoadCompleted = false;
                UCBMonitorService.ResetPriceChangeEvent();
            }

            // Is this the first attempt
            if (!managePOGVM.UcbLoadCompleted) {
                await Task.Delay(1000);
                try {
                    var ucb = deviceService.GetDevice<iUCB>();
                    // At most five checks, about 25 s in all; if the UCB never becomes available,
                    // it is left unconfigured and the method still goes on to enable navigation.
                    for (int retry = 0; retry < 5; retry++) {
                        if (ucb.Available) {
                            if (ventureConfig.UCBPricingEnable == true) {
                                // Starts from an empty list so selections left from an earlier
                                // load do not stay in it.
                                ValidUCBSelections.Clear();

                                // A semicolon-separated string; "101;102;;103" yields 101, 102 and
                                // 103, with empty parts skipped.
                                var selectionArray = UCBMonitorService.GetSelections();

                                // Continue if the selection string returned from the UCB is NOT empty
                                if (!string.IsNullOrEmpty(selectionArray)) {

                                    // Strip Out all VALID Selection Numbers returned From UCB
                                    string[] tmp = selectionArray.Split(';');
                                    if (tmp != null) {
                                        foreach (string value in tmp) {
                                            if (!string.IsNullOrEmpty(value))
                                                ValidUCBSelections.Add(value);
                                        }
                                        // Delay a bit to allow all threads to complete
                                        Console.WriteLine();
                                        Console.WriteLine("Selections Returned from UCB:" + Environment.NewLine + selectionArray);
                                        Console.WriteLine();
                                        logger.Info("UCB Selections Returned from UCB: " + selectionArray);
                                        Console.WriteLine("Loading Prices . . ." + Environment.NewLine);
                                        await Task.Delay(1000);

                                        // Flip Window Property
                                        MainWindowVM = App.Current.IoC.GetService<MainWindowViewModel>();
                                        // The main window stops being topmost while
                                        // LoadAllSelections runs and becomes topmost again
                                        // afterwards. If the await throws, the catch closes the
                                        // window and the topmost flag is not restored.
                                        MainWindowVM.SetTopMost(false);

                                        // This call is where the POG Process based on UCB Selections is initiated
                                        await managePOGVM.LoadAllSelections(true).TimeoutAfter(new TimeSpan(0, 2, 0));

                                        // Flip Window Property
                                        MainWindowVM.SetTopMost(true);
                                    }
                                }
                                else {
                                    // Setup UCB Error Dialog
                                    gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                                    // An empty selection string shows a five-second error, and
                                    // door detection and vend limits are still configured below.
                                    gdvm.SetDialog("No Selections" + Environment.NewLine + "Returned From UCB!", MessageIcon.Error);
                                    this.ShowDialog(gdvm, FIVE_SECONDS); // Short  timeout
                                }
                            }

                            // Shopping-cart mode turns on multi-vend at the UCB; this runs whether
                            // or not UCB pricing is enabled.
                            UCBMonitorService.SetMultiVend(ventureConfig.ShoppingCartEnable);
                            UCBMonitorService.SetMaxCredit(ventureConfig.MaxCredit);
                            UCBMonitorService.EnableDoorDetection();
                            logger.Info("Door State Activity Enabled");
                            // The UCB has been configured, so no further attempts are made.
                            break;
                        }

                        // Five seconds between availability checks.
                        await Task.Delay(FIVE_SECONDS);
                    }
                }
                catch (Exception ex) {
                    logger.Error(ex, "There was an error while trying to get selection prices from the UCB");
                    // Any failure while loading selections closes the main window rather than
                    // leaving a half-loaded menu.
                    Program.WindowMain.Close();
                }
            }

            // Determine if products exist
            CheckProductsExist();

            // Start Debouncer Timer
            PriceSyncDebounceTimer.Start();
        }

        /// <summary>
        /// Waits three seconds before the first banner, then loads the active ads and shows one.
        /// </summary>
        private async void StartPromos() {
            await Task.Delay(THREE_SECONDS);
            LoadBannerAds();
            GetNextBannerAd();
        }

        /// <summary>
        /// Keeps MenuBarImage and MenuBarImageStatic ads whose start date, if any, is before now
        /// and whose end date, if any, is after now, compared in UTC; Include loads each ad's
        /// DataFile bytes.
        /// </summary>
        private void LoadBannerAds() {
            try {
                using (EFDBContext db = new EFDBContext()) {
                    promos = db.Advertisements
                        .Include("DataFile")
                        .Where(p => (p.AdvertisementType == AdvertisementTypes.MenuBarImage || p.AdvertisementType == AdvertisementTypes.MenuBarImageStatic) &&
                        (p.StartDate == null || p.StartDate < DateTime.UtcNow) &&
                        (p.EndDate == null || p.EndDate > DateTime.UtcNow))
                        .ToList();
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "An exception was thrown while attempting to get banner ads");
                promos = new List<Advertisement>();
            }
        }

        /// <summary>
        /// Shows the next ad every 30 seconds. With three ads the index runs 0, 1, 2, reaches 3 and
        /// wraps to 0. With none, the welcome text shows and the timer stops, so the cycle ends
        /// until LoadContent runs again.
        /// </summary>
        private void GetNextBannerAd() {
            if (!bannerTimer.Enabled) {
                bannerTimer.Start();
            }
            
            if (promos.Any()) {
                AdBannerVisible = true;
                WelcomeTextVisible = false;

                if (currentPromoIndex >= promos.Count) {
                    currentPromoIndex = 0;
                }

                // Reads the ad at the current index, then advances the index for the next call.
                Advertisement currentPromo = promos.ElementAtOrDefault(currentPromoIndex++);

                CreateBannerAd(currentPromo);
            }
            else {
                AdBannerVisible = false;
                WelcomeTextVisible = true;
                currentPromoIndex = 0;
                bannerTimer.Stop();
            }
        }

        /// <summary>
        /// Decodes the image only for MenuBarImage ads; MenuBarImageStatic ads and null input keep
        /// bannerDefault. If the ad names a ProductId above 0, that product is loaded into
        /// bannerProduct. A decode or query error falls back to the default image.
        /// </summary>
        private void CreateBannerAd(Advertisement currentPromotion = null) {
            try {

                AdBannerImage = bannerDefault;

                bannerProduct = null;

                if (currentPromotion is not null && currentPromotion.AdvertisementType == AdvertisementTypes.MenuBarImage) {
                    using (MemoryStream ms = new MemoryStream(currentPromotion.DataFile.Data)) {
                        AdBannerImage = new Bitmap(ms);
                        if (currentPromotion.ProductId > 0) {
                            using (EFDBContext db = new EFDBContext()) {
                                bannerProduct = db.Products.Where(x => x.Id == currentPromotion.ProductId).FirstOrDefault();
                            }
                        }
                    }

                }
            }
            catch (Exception ex) {
                logger.Error(ex, "An exception was thrown while attempting to create a banner ad");
                AdBannerImage = bannerDefault;
                bannerProduct = null;
            }

            // Allow the image to display at least once
            if (currentPromoIndex == 0) {
                AdBannerVisible = false;
                WelcomeTextVisible = true;
            }
            else {
                AdBannerVisible = true;
                WelcomeTextVisible = false;
            }

            // bannerTimer does not auto-reset, so each ad must restart it for the cycle to
            // continue.
            bannerTimer.Start();
        }

        /// <summary>
        /// Bound by the view and assigned once in the constructor.
        /// </summary>
        public ICommand SelectionKeyCommand { get; private set; }
        public ICommand ClearCommand { get; private set; }
        public ICommand DeleteCommand { get; private set; }
        public ICommand AllProductsCommand { get; private set; }
        public ICommand SwapViewCommand { get; private set; }

        // Keypad Commands
        public ICommand KeypadCommand { get; private set; }
        public ICommand KeypadEnterCommand { get; private set; }
        public ICommand OOSCommand { get; private set; }
        public ICommand ChangeLanguageCommand { get; private set; }
        public ICommand GoToCartCommand { get; private set; }

        private void EndOfBannerDisplay() {
            // Cycle to Next Image
            GetNextBannerAd();
        }

        /// <summary>
        /// Resets the image to the default; the banner and welcome visibility flags are left as
        /// they are.
        /// </summary>
        private void StopBannerAds() {
            bannerTimer.Stop();
            AdBannerImage = bannerDefault;
        }

        /// <summary>
        /// Digits keep accumulating across entries; each touch also restarts the idle countdown,
        /// which is what eventually clears them.
        /// </summary>
        private void OnKeypadSelect(string value) {
            keypadValue += value;
            ResetWaitTimers();
        }

        /// <summary>
        /// Needs at least four characters matching the password exactly. Failed entries are not
        /// cleared, so entering "12" and Enter, then "3456" and Enter, compares "123456".
        /// </summary>
        private void OnKeypadEnter() {
            if (keypadValue.Length >= 4 && keypadValue == ventureConfig.Password) {
                OperatorMenu();
            }
            ResetWaitTimers();
        }

        /// <summary>
        /// Stops UCB-status polling, because CheckUCBStatus hides the OOS keypad. The keypad
        /// appears only when no door-switch password is required, and the next ClearSelection hides
        /// it again.
        /// </summary>
        private void OnOOSTouch() {
            ucbOnlineTimer.Stop();
            if (!ventureConfig.PasswordDoorSwitchRequired) {
                OosKeypadVisible = true;
            }
            ResetWaitTimers();
        }

        /// <summary>
        /// Touchscreen digits append to the entry rather than replacing it.
        /// </summary>
        private void OnSelectNumber(string value) {
            SelectNumber(value, false);
        }

        /// <summary>
        /// Ignored unless navigation is enabled. If UCB pricing has not loaded, the key triggers a
        /// reload or goes to the UCB. Otherwise digits build SelectionText, "0" or "00" shows the
        /// temperature, and three or more digits trigger LookupSelection. After four Delete presses
        /// the digits are treated as an operator password instead.
        /// </summary>
        private async void SelectNumber(string value, bool syncWithUCB) {
            managePOGVM = App.Current.IoC.GetService<ManagePlanogramViewModel>();

            // Stop Selection Display Timer
            // Display Text will be re-enabled after the timeout of this timer
            selectionDisplayTimer.Stop();
            displayUCBMessage = false;

            if (NavButtonsEnabled) {
                // Check UCB State
                if (UCBMonitorService.Available && ventureConfig.UCBPricingEnable == true && managePOGVM.UcbLoadCompleted == false) {
                    if (loadAttempted == true) {
                        UCBMonitorService.Key(value);
                        ShowNoTraysInstalled();
                    }
                    else {
                        DisableNavigation(5);
                        SetSelectionsAndSingleVend();
                        loadAttempted = true;
                    }
                }
                else {
                    // Normal digit entry while fewer than four Delete presses are recorded.
                    if (DelKeyPresses < 4) {

                        // On the first digit the prompt text is wiped before the digit is
                        // appended.
                        if (count == 0) {
                            SelectionText = string.Empty;
                        }

                        selectionStarted = true;

                        // Leftover text longer than three characters, such as a temperature or
                        // error message, is wiped and its message timer stopped before the new
                        // digit.
                        if (SelectionText.Length > 3) {
                            SelectionText = string.Empty;
                            messageTimer.Stop();
                        }

                        // Add the entered number on to the performed selection string
                        if (MachineDisabled) {
                            SelectionText = MACHINE_DISABLED;
                        }
                        else if (syncWithUCB) {
                            // With syncWithUCB the text is replaced instead of appended, and count
                            // is not advanced.
                            SelectionText = value;
                        }
                        else {
                            SelectionText += value;
                            count++;
                        }

                        // Check for 0 press, if SelectionText Length is < 3 and UCB is online, 
                        // Then ask for temperature from the UCB and display it on the Touchscreen display
                        if (SelectionText.Length < 3 && UCBMonitorService.GetHealth() != HealthStatus.FAIL) {
                            if (int.TryParse(SelectionText, out number) && number == 0) {
                                SelectionText = UCBMonitorService.GetTemperature();
                                if (int.TryParse(SelectionText, out number)) {
                                    SelectionText = $"TEMPERATURE {number}°F";
                                }
                                count = 0;
                            }
                        }

                        // Query to see if a selection was started
                        if (!SelectionText.Contains("TEMP") && !SelectionText.Contains(MACHINE_DISABLED) && SelectionText.Length >= 3) {

                            // NavButtonsEnabled is already true on this path, so DisableNavigation
                            // stops at its first check and leaves navigation enabled.
                            DisableNavigation(5);

                            // Parse int from selection string
                            int num;
                            if (int.TryParse(SelectionText, out num)) {

                                // Once the 100 ms pause ends, selectionStarted is cleared, so
                                // OnDelete stops editing the entry and UCB text may again replace
                                // it.
                                await Task.Delay(100);
                                selectionStarted = false;

                                // Using obtained number, lookup selection
                                if (managePOGVM.UcbPriceResults.Count > 0) {
                                    LookupSelection(num);
                                }
                                else {
                                    ShowNoTraysInstalled();
                                }
                            }
                            else {
                                ShowInvalidSelection();
                            }

                            // Resets the digit count so the next key starts a fresh entry.
                            count = 0;
                        }

                        // Each key press restarts the idle and ADA countdowns.
                        ResetWaitTimers();

                        EnableNaviation();
                    }
                    else if (ventureConfig.PasswordDoorSwitchRequired == false) {
                        DelKeyValue += value;
                        if (DelKeyValue == ventureConfig.Password) {
                            DelKeyPresses = 0;
                            DelKeyValue = string.Empty;
                            //Password Entered. Navigate To the Operator menu
                            OperatorMenu();
                        }
                        count = 0;
                    }

                }

            }

        }

        // This method is called after any source launches a selection event.
        // Time is controlled asynchronously and is
        // added to the time interval of the time is specified
        private async void DisableNavigation(int seconds) {
            // Capture the current time plus the number of seconds we are going to wait
            // I.e. currentTime = 4:30
            // => 4:30 + 2 seconds
            endTime = DateTime.Now + new TimeSpan(0, 0, seconds);

            // while this loop is running, NavButtonsEnabled the selection buttons
            while (DateTime.Now <= endTime) {

                // DisableNavigation never sets NavButtonsEnabled false. It only waits, in 250 ms
                // steps, until the flag is true or the deadline passes.
                if (NavButtonsEnabled)
                    break;

                await Task.Delay(250);
            }
            // Navigation is enabled when the loop ends, whether by the deadline or by an early
            // break.
            NavButtonsEnabled = true;
        }

        /// <summary>
        /// Called after each digit and 500 ms after the UCB load finishes.
        /// </summary>
        private void EnableNaviation() {
            // NavButtonsEnabled the button after the wait time has elapsed
            NavButtonsEnabled = true;
        }

        // This method will lookup the product selection entered by the patron
        private void LookupSelection(int selection) {
            // Finds the slot by number and its product by code. Cart mode adds the product to the
            // cart and opens the cart. Direct mode vends at once when credit covers the base
            // price, or opens a 60-second payment dialog otherwise. An unknown slot shows "Invalid
            // Selection", and any exception shows "ERROR".
            try {
                using (EFDBContext db = new EFDBContext()) {
                    // The first slot with this number, or null if there is none.
                    sel = db.PlanogramSlots
                         .Where(x => x.SlotNum == selection)
                         .FirstOrDefault();

                    if (sel is not null) {
                        // Query against Venture DB
                        selectedProduct = db.Products.Where(x => x.Code == sel.ProductCode).FirstOrDefault();

                        //  POG_Slot does not exist, or no Products in the database
                        if (selectedProduct is null && ventureConfig.UCBPricingEnable) {

                            // Used only when the price task has already completed; otherwise
                            // selectedProduct stays null and nothing happens beyond clearing the
                            // selection. A built product is named like "SELECTION 123".
                            var priceTask = App.Current.IoC.GetService<ManagePlanogramViewModel>().GetPrice(sel.SlotNum.ToString());

                            if (priceTask.IsCompleted) {
                                selectedProduct = new Product { Name = $"SELECTION {sel.SlotNum}", Code = sel.ProductCode, Price = priceTask.Result.Amount };
                            }

                        }

                        if (selectedProduct is not null) {
                            // Stored so CreditChanged can vend this slot once payment arrives.
                            currentSelection = sel.SlotNum;

                            // Vend Behavior
                            // ACH = USU
                            // IMP = MDB
                            if (ventureConfig.ShoppingCartEnable) {
                                // Play Animation on Selection
                                ShowVideo(AnimationType.CHECK);
                                // In cart mode, credit is not checked; the item goes into the cart
                                // with its barcodes and slot number.
                                shoppingCartService.AddItem(selectedProduct, selectedProduct.Barcodes, sel.SlotNum);
                                this.ChangeView(App.Current.IoC.GetService<ShoppingCartViewModel>());
                                HideVideo(ventureConfig.SelectionVideoPlayTime);
                            }
                            else {
                                // Slot numbers of 0 or less show "Operation Failed" instead of
                                // vending.
                                if (sel.SlotNum > 0) {
                                    // Credit is compared with the base price. If any of it is
                                    // cashless, the recorded price adds TieredPricingFee / 100,
                                    // e.g. a price of 1.50 with a fee of 25 records 1.75.
                                    if (UCBMonitorService.Credit >= selectedProduct.Price) {
                                        if (UCBMonitorService.CashlessCredit > 0.00m) {
                                            vendedPrice = selectedProduct.Price + ((decimal)ventureConfig.TieredPricingFee / 100);
                                        }
                                        else {
                                            vendedPrice = selectedProduct.Price;
                                        }

                                        DoVend(sel.SlotNum, selectedProduct);
                                    }
                                    else {
                                        // The dialog shows both prices and current funds;
                                        // CreditChanged completes the vend when enough credit
                                        // arrives while this dialog is still showing.
                                        PaymentDialogVisible = true;
                                        creditPrice = selectedProduct.Price + ((decimal)ventureConfig.TieredPricingFee / 100);
                                        paymentVM = App.Current.IoC.GetService<PaymentDialogViewModel>();
                                        paymentVM.SetDialog(true, true, selectedProduct.Price, creditPrice, Funds, ADAViewVisible);
                                        this.ShowDialog(paymentVM, 60000);
                                    }
                                }
                                else {
                                    gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                                    gdvm.SetDialog("Operation Failed", MessageIcon.Error);
                                    this.ShowDialog(gdvm, THREE_SECONDS);
                                }
                            }
                        }

                        // Clear Current Selection
                        ClearSelection();
                    }
                    else {

                        // Throw error
                        ShowInvalidSelection();
                    }
                }
            }
            catch (Exception ex) {
                // Any database or dialog error shows "ERROR" for three seconds and is logged.
                ShowError();
                logger.Error(ex, "An exception was thrown while attempting to lookup a product selection");
            }
        }

        // This method will call methods to determine product vend availability and execute a product vend operation
        private async void DoVend(int selection, Product product) {

            // Cleared first so credit events during this vend cannot start a second one.
            PaymentDialogVisible = false;

            try {
                using (EFDBContext db = new EFDBContext()) {

                    // Any cashless credit makes the sale a credit-card sale, otherwise cash.
                    PaymentType ptype = (UCBMonitorService.CashlessCredit > 0.00m) ? PaymentType.CREDIT_CARD : PaymentType.CASH;
                    // TransactionDate is local time, while TransactionId is the whole number of
                    // UTC seconds since 1970-01-01, written as a string.
                    Sale sale = new Sale { TransactionDate = DateTime.Now,
                        TransactionId = ((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString(),
                        PaymentTypeId = ptype };

                    sale.SaleItems = new List<SaleItem>();

                    procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
                    procVM.SetDialog(languageService.GetValue(LanguageEntry.HANGTIGHT, false), false);
                    // Shows "hang tight" for two seconds, then the vending text with the slot
                    // number, within a 60-second dialog time-out.
                    this.ShowDialog(procVM, 60000); 

                    await Task.Delay(2000);
                    procVM.SetDialog(languageService.GetValue(LanguageEntry.VENDING, false) + Environment.NewLine + selection.ToString(), false);

                    await Task.Delay(250);
                    // Sell runs on a pool task so the UI thread stays free. With UCB pricing, only
                    // the slot is sent; otherwise the database price is sent as well.
                    await Task.Factory.StartNew(() => {

                        // Toggle between UCB ProductLineItem Pricing configuration
                        if(ventureConfig.UCBPricingEnable)
                            resultOfSale = UCBMonitorService.Sell(selection);
                        else
                            resultOfSale = UCBMonitorService.Sell(selection, product.Price);
                    });


                    // A null result gets its own error dialog and no sale.
                    if (resultOfSale is not null) {
                        if (resultOfSale.Status == UCBMachineStatus.SELECTION_OK) {
                            procVM.SetDialog(languageService.GetValue(LanguageEntry.ENJOY, false), false);

                            await Task.Delay(2000);


                            // Play Animation on Successful Vend Operation
                            ShowVideo(AnimationType.BURST);

                            // Parameter >0 indicates that PAR value is enabled
                            PlanogramSlot planogramSlot = db.PlanogramSlots.Where(x => x.SlotNum == selection).FirstOrDefault() ?? null;

                            // Only slots with a PAR value above 0 are checked for stock; an
                            // out-of-stock result sends an activity alert naming the product and
                            // slot.
                            if (planogramSlot != null && planogramSlot.Par > 0) {
                                var inventoryStatus = PARInventoryExtension.CheckInventory(planogramSlot, true);
                                if (inventoryStatus.OutOfStock) {
                                    this.SendActivityAlert("OutOfStock", $"Product {inventoryStatus.POGSlotProduct?.Name} in slot {selection} is Out Of Stock");
                                }
                            }

                            logger.Info($"Vend Result OK, selection {selection} sold for {product.Price:c}");
                        }
                        else {
                            // On failure the message text is followed by the slot number, then an
                            // alert and a warning log carry the UCB status.
                            procVM.SetDialog(languageService.GetValue(LanguageEntry.UNABLETOVEND, false) + selection, false);
                            await Task.Delay(2000);
                            this.SendActivityAlert("TransactionFailure", resultOfSale.Status.ToString());
                            logger.Warn($"Unable to vend {selection}, UCB returned {resultOfSale.Status}");
                        }

                        // Add Sale Item to Sale
                        sale.SaleItems.Add(new SaleItem {
                            Price = product.Price,
                            ProductCode = product.Code,
                            ProductName = product.Name,
                            ScannedBarcode = string.Join(',', new string[] { product.Selection }),
                            Quantity = 1
                        });

                        // GrandTotal takes vendedPrice, which is set just before each vend, while
                        // the item row keeps the base price. A sale row is
                        // saved only for a successful vend.
                        sale.GrandTotal = vendedPrice;

                        // The sale is built on both outcomes but saved only for SELECTION_OK.
                        if (resultOfSale.Status == UCBMachineStatus.SELECTION_OK) {
                            db.Sales.Add(sale);
                            db.SaveChanges();
                        }

                        // Close Dialog
                        this.CloseDialog();

                    }
                    else {
                        // Setup UCB Error Dialog
                        gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                        gdvm.SetDialog("Vend Result Returned NULL", MessageIcon.Error);
                        this.ShowDialog(gdvm, THREE_SECONDS);
                    }
                }
            }
            catch (Exception ex) {
                // Any exception during the vend is logged and shown as "Operation Failed" for
                // three seconds; no sale is saved.
                logger.Error(ex, "Vend Operation Failed");
                gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                gdvm.SetDialog("Operation Failed", MessageIcon.Error);
                this.ShowDialog(gdvm, THREE_SECONDS);
            }


        }

        /// <summary>
        /// Stop followed by Start restarts the full interval, so the idle clear and the six-second
        /// ADA fallback count from the latest touch.
        /// </summary>
        private void ResetWaitTimers() {
            waitTimer.Stop();
            waitTimer.Start();
            ADATimer.Stop();
            ADATimer.Start();
        }

        /// <summary>
        /// Cleared by messageTimer after three seconds, like the invalid-selection message.
        /// </summary>
        private void ShowError() {
            messageTimer.Start();
            SelectionText = "ERROR";
        }

        /// <summary>
        /// Stops the display timer and clears its flag so the prompt does not alternate during the
        /// clear, then resets everything through ClearSelection.
        /// </summary>
        private void OnClear() {
            // Stop Selection Display Timer
            // Display Text will be re-enabled after the timeout of this timer
            selectionDisplayTimer.Stop();
            displayUCBMessage = false;

            ResetWaitTimers();
            ClearSelection();
        }

        /// <summary>
        /// Removes the last character while an entry is in progress, e.g. "12" becomes "1".
        /// Deleting a single character clears the whole entry instead.
        /// </summary>
        private void OnDelete() {
            // Stop Selection Display Timer
            // Display Text will be re-enabled after the timeout of this timer
            selectionDisplayTimer.Stop();
            displayUCBMessage = false;

            ResetWaitTimers();

            if (selectionStarted) {
                // Manage Selection
                if (SelectionText.Length > 1) {
                    SelectionText = SelectionText.Remove(SelectionText.Length - 1, 1);
                }
                // Use the delete key as the clear key
                else {
                    ClearSelection();
                }
            }

            ResetWaitTimers();
        }

        /// <summary>
        /// If UCB pricing has not finished loading, the button retries the load instead of opening
        /// the product list.
        /// </summary>
        private void AllProducts() {
            if (ventureConfig.UCBPricingEnable && !App.Current.IoC.GetService<ManagePlanogramViewModel>().UcbLoadCompleted) {
                DisableNavigation(5);
                SetSelectionsAndSingleVend();
            }
            else {
                this.ChangeView(App.Current.IoC.GetService<AllProductsViewModel>());
            }
        }

        private void SwapView() {
            ToggleADAMode();
        }

        /// <summary>
        /// The dialog gets this view model and closes after 30 seconds.
        /// </summary>
        private void ChangeLanguage() {
            changeLanguageVM = App.Current.IoC.GetService<ChangeLanguageViewModel>();
            changeLanguageVM.SetDialog(this);
            this.ShowDialog(changeLanguageVM, THIRTY_SECONDS);
        }

        /// <summary>
        /// Admin access is reset before switching, the same as in the door check.
        /// </summary>
        private void OperatorMenu() {
            operatorMenuVM = App.Current.IoC.GetService<OperatorMenuViewModel>();
            operatorMenuVM.ResetAdminAccess();
            this.ChangeView(operatorMenuVM);
        }

        private void GoToCart() {
            this.ChangeView(App.Current.IoC.GetService<ShoppingCartViewModel>());
        }

        /// <summary>
        /// Raised by the UCB monitor; ignored until LoadContent finishes. The try covers only
        /// scheduling, since the lambda runs later on the UI thread.
        /// </summary>
        private void UCBMonitorService_CreditChanged(object sender, decimal e) {
            try {
                if (viewLoaded == true) {
                    Dispatcher.UIThread.InvokeAsync(() => {
                        Funds = e;

                        // While the payment dialog is open, the vend starts as soon as credit
                        // reaches the base price. Smaller increases only update the dialog. A
                        // payment dialog closed by its time-out or Cancel starts no vend.
                        if (PaymentDialogVisible && paymentVM is not null && selectedProduct is not null && App.Current.IoC.GetService<MainWindowViewModel>().DialogView == paymentVM) {
                            if (UCBMonitorService.Credit < selectedProduct.Price) {
                                paymentVM.UpdateCredit(e);
                            }
                            else {
                                // Close Payment Dialog
                                vendedPrice = (UCBMonitorService.CashlessCredit > 0.00m) ? selectedProduct.Price + ((decimal)ventureConfig.TieredPricingFee / 100) : selectedProduct.Price;
                                DoVend(currentSelection, selectedProduct);
                            }
                        }
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Each tick flips displayUCBMessage: when it was false, the prompt is written and UCB text
        /// is allowed for the next five seconds; when it was true, it is turned off. So the prompt
        /// is rewritten every ten seconds while no entry is in progress.
        /// </summary>
        private void SelectionDisplayTimer_Elapsed(object sender, ElapsedEventArgs e) {
            selectionDisplayTimer.Stop();

            if (displayUCBMessage) {
                displayUCBMessage = false;
            }
            else {
                Dispatcher.UIThread.InvokeAsync(() => {
                    SelectionText = MachineDisabled ? MACHINE_DISABLED : languageService.GetValue(LanguageEntry.ENTERYOURSELECTION, false);
                }, DispatcherPriority.Normal);

                displayUCBMessage = true;
            }

            // Restart the timer
            selectionDisplayTimer.Start();
        }

        /// <summary>
        /// Not gated by viewLoaded. With the physical keypad enabled, the message goes to
        /// ProcessUCBKeypress while the main menu or screen saver is showing. Separately, plain UCB
        /// text is copied into SelectionText, trimmed, when UCB pricing is on and the UCB is
        /// available, no entry is in progress, the UCB-message window is open, and the text is not
        /// a selection list or a SELECT or AMOUNT prompt.
        /// </summary>
        private void UCBMonitorService_DisplayChanged(object sender, string e) {
            if (ventureConfig.PhysicalKeypadEnable) {
                MainWindowVM = App.Current.IoC.GetService<MainWindowViewModel>();

                // Process UCB Messages if ADA Message Window is Active
                if (MainWindowVM.CurrentView.GetType() == typeof(MainMenuViewModel) || MainWindowVM.CurrentView.GetType() == typeof(ScreenSaverViewModel)) {
                    Dispatcher.UIThread.InvokeAsync(() => {
                        ProcessUCBKeypress(e);
                    }, DispatcherPriority.Normal);
                }
            }

            if (ventureConfig.UCBPricingEnable &&
                deviceService.GetDevice<iUCB>().Available &&
                !selectionStarted &&
                displayUCBMessage &&
                !e.Trim().Contains(";") &&
                !e.Trim().ToUpper().Contains("SELECT") &&
                !e.Trim().ToUpper().Contains("AMOUNT")) {

                Dispatcher.UIThread.InvokeAsync(() => {
                    SelectionText = e.Trim();
                    ResetWaitTimers();
                }, DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Rerunning SetSelectionsAndSingleVend starts a reset only if the UCB says a price change
        /// is ready and no sync is in its debounce window.
        /// </summary>
        private void UCBMonitorService_UCBPricesChanged(object sender, EventArgs e) {

            if (viewLoaded == true) {
                Dispatcher.UIThread.InvokeAsync(() => {
                    SetSelectionsAndSingleVend();
                    SelectionText = MachineDisabled ? MACHINE_DISABLED : languageService.GetValue(LanguageEntry.ENTERYOURSELECTION, true);
                }, DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Reacts to UCB display messages. A SELECT message with digits shows the number and, from
        /// three digits, starts a vend dialog. A SELECT without digits hides the popup unless it is
        /// being retained. "$" messages show cash and card prices, thank-you messages close the
        /// popup and play the vend animation, and other messages close an unretained popup.
        /// </summary>
        private void ProcessUCBKeypress(string value) {

            if (value.Contains("SELECT") && !ADAVendEngaged) {

                // The pattern is a character class matching any single digit or '+', so it
                // succeeds if the message has at least one digit.
                match = Regex.Match(value, "[\\d+]");
                if (match.Success) {

                    lastKnownCredit = Funds;
                    // "SELECT 1_2_3" becomes "123". Leading zeros are lost on parsing, so "SELECT
                    // 012" shows 12 and does not reach three digits.
                    ADAKeypadEntry = value.Replace("SELECT", "").Replace(" ", "").Replace("_", "");
                    if (int.TryParse(ADAKeypadEntry, out number)) {
                        // Starting a keypad selection empties the shopping cart.
                        shoppingCartService.EmptyCart();
                        PhysicalKeypadText = number.ToString();
                        if (PhysicalKeypadText.Length >= 3) {
                            procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
                            procVM.SetDialog(languageService.GetValue(LanguageEntry.HANGTIGHT, false), false);
                            // The dialog opens with the "hang tight" text, which is replaced at
                            // once by the vending text with the number; it closes after four
                            // seconds.
                            this.ShowDialog(procVM, 4000);
                            procVM.SetDialog(languageService.GetValue(LanguageEntry.VENDING, false) + Environment.NewLine + number.ToString(), false);
                            ADAVendEngaged = true;
                            ADAVendTimer.Stop();
                            ADAVendTimer.Start();
                        }
                    }
                    else {
                        // Digits mixed with other characters, such as "SELECT 1A", fail parsing
                        // and show "- ERROR -".
                        PhysicalKeypadText = "- " + "ERROR" + " -";
                    }

                    displayUCBMessage = false;
                    PhysicalKeypadPrice = string.Empty;
                    PhysicalKeypadCreditPrice = string.Empty;
                    PhysicalKeypadBackgroundVisible = true;
                    PhysicalKeypadCreditVisible = false;
                    PhysicalKeypadCashVisible = false;
                    PhysicalKeypadVisible = true;
                    retainADAPopup = false;

                    // Keypad activity stops the screen saver.
                    App.Current.IoC.GetService<ScreenSaverViewModel>().Stop();
                }
                else {
                    // A SELECT prompt without digits closes the popup unless a price is being
                    // shown.
                    if (!retainADAPopup) {
                        PhysicalKeypadVisible = false;
                        PhysicalKeypadText = string.Empty;
                        PhysicalKeypadPrice = string.Empty;
                        PhysicalKeypadBackgroundVisible = true;
                        PhysicalKeypadCreditVisible = false;
                        PhysicalKeypadCashVisible = false;
                        PhysicalKeypadCreditPrice = string.Empty;
                        ClearSelection();
                    }
                }
            }
            else {
                // Price message: the popup asks for payment unless the credit captured at SELECT
                // covers the price. With a fee of 25, "$1.50" shows "CASH: $1.50" and "CREDIT:
                // $1.75".
                if (value.Contains("$")) {

                    PhysicalKeypadVisible = true;
                    PhysicalKeypadBackgroundVisible = true;
                    PhysicalKeypadText = "INSERT PAYMENT FIRST";
                    PhysicalKeypadCashVisible = true;

                    if (decimal.TryParse(value.Replace("$", "").Trim(), out ADACreditPrice)) {

                        // Set values to default text if captured price is less than or equal to captured credit
                        if (decimal.Compare(lastKnownCredit, ADACreditPrice) >= 0) {
                            PhysicalKeypadBackgroundVisible = false;
                            PhysicalKeypadText = string.Empty;
                        }

                        PhysicalKeypadPrice = "CASH: $" + ADACreditPrice.ToString();
                        if (ventureConfig.TieredPricingFee > 0) {
                            PhysicalKeypadCreditPrice = "CREDIT: $" + (ADACreditPrice + ((decimal)ventureConfig.TieredPricingFee / 100)).ToString();
                            PhysicalKeypadCreditVisible = true;
                        }
                        else {
                            PhysicalKeypadCreditPrice = string.Empty;
                            PhysicalKeypadCreditVisible = false;
                        }

                    }
                    else {
                        // An unparsable price is shown as sent, with no card price.
                        PhysicalKeypadPrice = "CASH: " + value.Trim();
                        PhysicalKeypadCreditPrice = string.Empty;
                        PhysicalKeypadCreditVisible = false;
                    }

                    // The popup is held for DisplayADATimeout milliseconds, and new SELECT
                    // messages are accepted again.
                    retainADAPopup = true;
                    ADAVendEngaged = false;

                    // Stop Timer and wait for input
                    RetainADATimer.Interval = ventureConfig.DisplayADATimeout;
                    RetainADATimer.Start();
                }
                else if (value.Contains("THANKYOU") || value.Contains("HAVE A NICE")) {
                    // Sets Values back to null and clears ADA popup
                    PhysicalKeypadVisible = false;
                    ADAVendEngaged = false;
                    PhysicalKeypadText = string.Empty;
                    PhysicalKeypadPrice = string.Empty;
                    PhysicalKeypadCashVisible = false;
                    PhysicalKeypadCreditPrice = string.Empty;
                    PhysicalKeypadCreditVisible = false;
                    ClearSelection();
                    // Show Vending Video -> A bit of a cheat to trick the animation to play as vending operation is completing
                    PlayDelayedVideo(AnimationType.BURST);
                }
                else if (PhysicalKeypadVisible && !retainADAPopup) {
                    // Sets Values back to null and clears ADA popup
                    PhysicalKeypadVisible = false;
                    ADAVendEngaged = false;
                    PhysicalKeypadText = string.Empty;
                    PhysicalKeypadPrice = string.Empty;
                    PhysicalKeypadCashVisible = false;
                    PhysicalKeypadCreditPrice = string.Empty;
                    PhysicalKeypadCreditVisible = false;
                    ClearSelection();
                }
            }
        }

        /// <summary>
        /// Shows "Enjoy" on the processing dialog after 250 ms, then starts the animation 250 ms
        /// later.
        /// </summary>
        private async void PlayDelayedVideo(AnimationType type) {
            await Task.Delay(250);
            procVM = App.Current.IoC.GetService<ProcessingDialogViewModel>();
            procVM.SetDialog(languageService.GetValue(LanguageEntry.ENJOY, false), false);
            await Task.Delay(250);
            ShowVideo(type);
        }

        /// <summary>
        /// Elapses 30 s after an ad is shown; the next ad is chosen on the UI thread.
        /// </summary>
        private void BannerTimer_Elapsed(object sender, ElapsedEventArgs e) {
            Dispatcher.UIThread.InvokeAsync(() => {
                EndOfBannerDisplay();
            });
        }

        /// <summary>
        /// Idle time-out: an unfinished entry is cleared after 6 s, or 20 s with the physical
        /// keypad.
        /// </summary>
        void WaitTimer_Elapsed(object sender, ElapsedEventArgs e) {
            Dispatcher.UIThread.InvokeAsync(() => {
                ClearSelection();
            });
        }

        /// <summary>
        /// Clears a temporary message such as "Invalid Selection"; ClearSelection stops this
        /// auto-reset timer, so it fires once.
        /// </summary>
        void MessageTimer_Elapsed(object sender, ElapsedEventArgs e) {
            Dispatcher.UIThread.InvokeAsync(() => {
                ClearSelection();
            });
        }

        /// <summary>
        /// Six seconds without touches returns the screen to the standard view.
        /// </summary>
        private void ADATimer_Elapsed(object sender, ElapsedEventArgs e) {
            ADATimer.Stop();

            // Reset to Standard Mode
            Dispatcher.UIThread.InvokeAsync(() => {
                ADAModeEnabled = false;
                StandardViewVisible = !ADAModeEnabled;
                ADAViewVisible = ADAModeEnabled;
            });
        }

        /// <summary>
        /// Ends a held price popup, like a new entry would.
        /// </summary>
        private void RetainADATimer_Elapsed(object sender, ElapsedEventArgs e) {
            Dispatcher.UIThread.InvokeAsync(() => {
                retainADAPopup = false;
                PhysicalKeypadVisible = false;
                PhysicalKeypadText = string.Empty;
                PhysicalKeypadPrice = string.Empty;
                ClearSelection();
            });
        }

        /// <summary>
        /// Ten seconds after a keypad vend starts, SELECT messages are accepted again even if no
        /// price or thank-you message arrived.
        /// </summary>
        private void ADAVendTimer_Elapsed(object sender, ElapsedEventArgs e) {
            if (ADAVendEngaged == true) {
                ADAVendEngaged = false;
            }
        }

        /// <summary>
        /// Ends the debounce window so the next UCB price change can start a new reset.
        /// </summary>
        private void PriceSyncDebounceTimer_Elapsed(object sender, ElapsedEventArgs e) {
            PriceSyncDebounceTimer.Stop();
            if (PricesSynchronizing) {
                PricesSynchronizing = false;
            }
        }

        /// <summary>
        /// Same as the retain timer elapsing, but runs at once and stops the timer first so it
        /// cannot fire later.
        /// </summary>
        private void ResetADARetain() {
            RetainADATimer.Stop();
            retainADAPopup = false;
            PhysicalKeypadVisible = false;
            PhysicalKeypadText = string.Empty;
            PhysicalKeypadPrice = string.Empty;
            ClearSelection();
        }

        /// <summary>
        /// Polls every ten seconds; CheckUCBStatus restarts the timer itself, one second after each
        /// check.
        /// </summary>
        private void UcbOnlineTimer_Elapsed(object sender, ElapsedEventArgs e) {
            Dispatcher.UIThread.InvokeAsync(() => {
                CheckUCBStatus();
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Stops polling during the check and restarts it one second after, so checks come about
        /// every eleven seconds. Online clears the offline latch and hides OOS unless overridden.
        /// Going offline shows OOS once. A display containing "MACH.DISABLED" in any case disables
        /// selection; any other display, or none, enables it.
        /// </summary>
        private async void CheckUCBStatus() {

            ucbOnlineTimer.Stop();
            OosKeypadVisible = false;

            // Check if UCB Online and NOT in OOS Override
            if (UCBMonitorService.Available)
            {
                UcbOffline = false;
                if (!OOSOverride && OosVisible)
                {
                    OosVisible = false;
                }
            }
            else
            {
                if (!UcbOffline)
                {
                    UcbOffline = true;
                    if (!OOSOverride)
                    {
                        OosVisible = true;
                    }
                }
            }

            // Check if MACHINE DISABLED
            if (!string.IsNullOrEmpty(UCBMonitorService.Display))
            {
                if (UCBMonitorService.Display.ToUpper().Contains("MACH.DISABLED"))
                {
                    if (!MachineDisabled)
                    {
                        MachineDisabled = true;
                        SelectionText = MACHINE_DISABLED;
                    }
                }
                else
                {
                    if (MachineDisabled)
                    {
                        MachineDisabled = false;
                        SelectionText = languageService.GetValue(LanguageEntry.ENTERYOURSELECTION, false);
                    }
                }
            }
            else
            {
                if (MachineDisabled)
                {
                    MachineDisabled = false;
                    SelectionText = languageService.GetValue(LanguageEntry.ENTERYOURSELECTION, false);
                }
            }

            // Enable Timer again after 1 second
            await Task.Delay(1000);
            ucbOnlineTimer.Start();
        }

        /// <summary>
        /// The animation is picked by type and current language on the UI thread and hidden after
        /// PurchaseVideoPlayTime milliseconds.
        /// </summary>
        private void ShowVideo(AnimationType type) {
            Dispatcher.UIThread.InvokeAsync(() => {
                emvm = App.Current.IoC.GetService<EventMessageViewModel>();
                emvm.SelectVideo(type, languageService.GetCurrentLanguageType());

                HideVideo(ventureConfig.PurchaseVideoPlayTime);
            });
        }

        /// <summary>
        /// In cart mode it runs twice, once with SelectionVideoPlayTime and once from ShowVideo, so
        /// the shorter of the two time-outs hides the video first. The video window is stopped and
        /// hidden only if it exists.
        /// </summary>
        private async void HideVideo(int timeout) {

            // Let the video play a bit
            await Task.Delay(timeout);

            emvm = App.Current.IoC.GetService<EventMessageViewModel>();
            emvm.SetVideoPlayback(false);

            await Dispatcher.UIThread.InvokeAsync(() => {
                if (Program.VideoViewer is not null) {
                    Program.VideoViewer.Stop();
                    Program.VideoViewer.Topmost = false;
                    Program.VideoViewer.ZIndex = 0;
                    Program.VideoViewer.Hide();
                }
            });
        }

        #endregion
    }
}
