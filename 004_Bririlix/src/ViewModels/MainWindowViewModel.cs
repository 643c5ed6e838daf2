/*
 * Controls what the main window shows: the current view model, an overlay dialog, the cursor and
 * the topmost flag. Views and dialogs change through messenger messages registered in LoadContent.
 * Each change goes through SwitchView or SwitchDialog, which unload the old view model, load the
 * new one and restart the inactivity timers. System.Timers timers fire off the UI thread and drive
 * the screen saver, cart clearing, dialog timeout, a fifteen-minute memory and reboot check, and
 * turning verbose logging off. LoadContent must run before any message, key or ResetTimers call,
 * because that is where the timers are created.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Bririlix.Configuration;
using Bririlix.Models;
using Bririlix.Services;
using DeviceService;
using Bririlix.Extensions;
using Timer = System.Timers.Timer;

namespace Bririlix.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject, iViewModel
    {
        private static readonly Logger logger = LogManager.GetLogger("VENTURE");

        /// <summary>
        /// The view model shown in the main content area; its runtime type decides how every timer
        /// behaves.
        /// </summary>
        [ObservableProperty] private ObservableObject _currentView;
        /// <summary>
        /// Set once in LoadContent and used only for type comparisons, so any MainMenuViewModel
        /// instance counts as the main menu.
        /// </summary>
        [ObservableProperty] private ObservableObject _currentMainMenu;
        [ObservableProperty] private Cursor _mainCursor;
        [ObservableProperty] private bool _mainTopMost;
        [ObservableProperty] private object _dialogView;
        [ObservableProperty] private bool _dialogVisible;
        [ObservableProperty] private bool _showBackgroundImage;
        /// <summary>
        /// One-shot timer; ShowDialog sets its interval for each dialog, and expiry closes the
        /// dialog.
        /// </summary>
        [ObservableProperty] private Timer _showDialogTimer;

        /// <summary>
        /// One-shot timer that runs only while a view other than the main menu is shown; on expiry
        /// it clears the cart.
        /// </summary>
        private Timer SessionTimer;
        private Timer ScreenSaverTimer;
        private Timer RebootTimer;
        private Timer VerboseLoggingTimer;
        private IList<IResourceProvider> dictionaries;
        private BririlixConfiguration bririlixConfiguration;
        private iShoppingCartService shoppingCartService;
        private UCBMonitorService.iUCBMonitorService UCBMonitorService;
        private ManagePlanogramViewModel managePOGVM;
        
        /// <summary>
        /// Both cursors are created once so ToggleCursor can tell them apart by reference.
        /// </summary>
        private Cursor Arrow;
        private Cursor None;
        private bool topMost;
        /// <summary>
        /// Hour of day (0-23) when an automatic reboot may happen; LoadContent replaces it from
        /// configuration.
        /// </summary>
        private int rebootHour = 2;
        /// <summary>
        /// Result of the last memory reading, carried between fifteen-minute ticks for the
        /// two-strike check.
        /// </summary>
        private bool memoryOK;

        private ScreenSaverViewModel screenSaverVM;
        private OperatorMenuViewModel operatorMenuVM;

        /// <summary>
        /// Subscribes to door events at construction. No timers exist yet, so ResetTimers must not
        /// run before LoadContent.
        /// </summary>
        public MainWindowViewModel(BririlixConfiguration config, iShoppingCartService cartSvc,
            UCBMonitorService.iUCBMonitorService ucb)
        {
            bririlixConfiguration = config;
            shoppingCartService = cartSvc;
            UCBMonitorService = ucb;
            UCBMonitorService.DoorOpened += UCBMonitorService_DoorOpened;
            UCBMonitorService.DoorClosed += UCBMonitorService_DoorClosed;
            
            Arrow = new Cursor(StandardCursorType.Arrow);
            None = new Cursor(StandardCursorType.None);
            topMost = false;

            if (bririlixConfiguration.ShowCursorOnStart)
            {
                MainCursor = Arrow;
            }
            else
            {
                MainCursor = None;
            }
            
            MainTopMost = topMost;
        }

        /// <summary>
        /// Posts to the UI thread because switching views changes bound properties.
        /// </summary>
        private void UCBMonitorService_DoorOpened(object? sender, EventArgs e)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                OpenOperatorMenu();

            }, DispatcherPriority.Normal);
        }

        private void UCBMonitorService_DoorClosed(object? sender, EventArgs e)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Clears the planogram view model's UCB load flag before returning to the main
                // menu, so it is cleared whenever the door closes.
                managePOGVM = App.Current.IoC.GetService<ManagePlanogramViewModel>();
                managePOGVM.ResetUCBLoadCompleted();
                OpenMainMenu();

            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Sets the view directly, bypassing SwitchView: no UnloadContent or LoadContent calls and
        /// no timer reset.
        /// </summary>
        public void LoadSplash(ObservableObject vm)
        {
            CurrentView = vm;
        }
        
        public void LoadContent()
        {
            // Any theme other than "BLACK", compared without regard to case, shows the background
            // image.
            ShowBackgroundImage = (bririlixConfiguration.Theme.ToUpper() == "BLACK") ? false : true;

            ScreenSaverTimer = new Timer();
            ScreenSaverTimer.AutoReset = true;
            ScreenSaverTimer.Elapsed += ScreenSaverTimer_Elapsed;
            // Timeouts are configured in seconds. For example, ScreenSaverTimeout 120 gives 120000
            // ms. A value of zero or less makes Interval throw ArgumentException.
            ScreenSaverTimer.Interval = bririlixConfiguration.ScreenSaverTimeout * 1000;
            ScreenSaverTimer.Start();

            // Created but not started; ResetTimers starts it once a view other than the main menu
            // is shown.
            SessionTimer = new Timer();
            SessionTimer.AutoReset = false;
            SessionTimer.Elapsed += SessionTimer_Elapsed;
            SessionTimer.Interval = bririlixConfiguration.SessionTimeout * 1000;

            // No interval is set here; ShowDialog sets one before every start.
            ShowDialogTimer = new Timer();
            ShowDialogTimer.AutoReset = false;
            ShowDialogTimer.Elapsed += DialogTimer_Elapsed;

            RebootTimer = new Timer();
            RebootTimer.AutoReset = true;
            RebootTimer.Interval = 15 * (60 * 1000); // Fifteen minutes
            RebootTimer.Elapsed += RebootTimer_Elapsed;
            RebootTimer.Start();
            
            VerboseLoggingTimer = new Timer();
            VerboseLoggingTimer.AutoReset = false;
            VerboseLoggingTimer.Interval = 3600000; // One hour
            VerboseLoggingTimer.Elapsed += VerboseLoggingTimer_Elapsed;

            rebootHour = bririlixConfiguration.AutoRestartHour;
            memoryOK = true;
            
            // Out-of-range configured hours fall back to 2.
            if (rebootHour < 0 || rebootHour > 23)
                rebootHour = 2;

            DialogView = null;
            DialogVisible = false;
            
            dictionaries = Application.Current.Resources.MergedDictionaries;
            
            // The main menu is installed directly rather than through SwitchView, so no timer
            // reset happens at startup beyond the screen saver timer started above.
            MainMenuViewModel mainMenu = App.Current.IoC.GetService<MainMenuViewModel>();
            
            CurrentMainMenu = mainMenu;
            CurrentView = mainMenu;

            mainMenu.LoadContent();

            // Handlers run on whichever thread sends the message. The weak messenger does not keep
            // this view model alive.
            WeakReferenceMessenger.Default.Register<ChangeViewMessage>(this, (r, m) => { SwitchView(m); });
            WeakReferenceMessenger.Default.Register<DialogWindowMessage>(this, (r, m) => { SwitchDialog(m); });
            WeakReferenceMessenger.Default.Register<ActivityMessage>(this, (r, m) => { OnActivityDetected(m); });
            WeakReferenceMessenger.Default.Register<ActivityAlertMessage>(this, (r, m) => { OnActivityAlert(m); });
        }

        /// <summary>
        /// One-shot, one-hour timer that ResetTimers starts while verbose logging is enabled; on
        /// expiry it disables verbose logging and saves the configuration.
        /// </summary>
        private void VerboseLoggingTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            bririlixConfiguration.VerboseLoggingEnable = false;
            bririlixConfiguration.Save();
        }

        public void UnloadContent()
        {
            //Not used
        }

        /// <summary>
        /// Any reported user activity restarts the inactivity countdowns.
        /// </summary>
        private void OnActivityDetected(ActivityMessage msg)
        {
            ResetTimers();
        }
        
        private void OnActivityAlert(ActivityAlertMessage msg)
        {
            ResetTimers();
            // An alert counts as activity and also raises an ALERT message with the given subject
            // and body.
            MessageExtension.CreateNew(MessageTypes.ALERT, null, msg.Subject, msg.Body);
        }

        /// <summary>
        /// Calling Stop then Start restarts a countdown from zero. With allStop true, running
        /// timers are stopped and stay stopped. Otherwise the session timer runs unless the main
        /// menu is shown, and the screen saver timer runs unless the screen saver or a UCB view is
        /// shown. For example, on a product view both timers are restarted, while on the main menu
        /// only the screen saver timer is.
        /// </summary>
        public void ResetTimers(bool allStop = false)
        {
            if (SessionTimer.Enabled)
            {
                SessionTimer.Stop();

                if (!allStop)
                {
                    // A running session timer is not restarted while the main menu is current.
                    if (CurrentView.GetType() != CurrentMainMenu.GetType())
                    {
                        SessionTimer.Start();
                    }
                }
            }

            if (ScreenSaverTimer.Enabled)
            {
                ScreenSaverTimer.Stop();

                if (!allStop)
                {
                    ScreenSaverTimer.Start();
                }
            }

            // Starts the timers even if they were not running before, which is how leaving the
            // main menu starts the session timer.
            if (!allStop)
            {
                Type vmType = CurrentView.GetType();

                if (vmType != CurrentMainMenu.GetType())
                    SessionTimer.Start();

                // Unlike ScreenSaverTimer_Elapsed, this list names the UCB events view and not the
                // operator menu.
                if ((vmType != typeof(ScreenSaverViewModel)) &&
                    (vmType != typeof(UCBConsoleViewModel)) &&
                    (vmType != typeof(UCBEventsViewModel)))
                {
                    ScreenSaverTimer.Start();
                }
            }

            // The hour-long verbose logging countdown starts once and is not restarted by later
            // activity.
            if (bririlixConfiguration.VerboseLoggingEnable && VerboseLoggingTimer.Enabled == false)
                VerboseLoggingTimer.Start();
        }

        /// <summary>
        /// Raised on a timer thread, not the UI thread, so the screen saver is started on the UI
        /// thread. The operator menu and UCB console are never covered by the screen saver; the
        /// timers are just restarted there.
        /// </summary>
        private void ScreenSaverTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            if ((CurrentView.GetType() != typeof(OperatorMenuViewModel)) &&
                (CurrentView.GetType() != typeof(UCBConsoleViewModel)))
            {
                Dispatcher.UIThread.InvokeAsync(StartScreenSaver, DispatcherPriority.Normal);
            }
            else
            {
                ResetTimers();
            }
        }

        private void SessionTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // Clears the cart from the timer thread when a session times out.
            shoppingCartService.ShoppingCart.Clear();

            // With AutoReset false the timer is already disabled when this runs, so it restarts
            // only if it was started again in the meantime.
            if (SessionTimer.Enabled)
            {
                SessionTimer.Stop();
                SessionTimer.Start();
            }
        }

        private void RebootTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            CheckMemoryAndReboot();
        }
        
        /// <summary>
        /// Runs on every fifteen-minute reboot tick, and only on Linux. Low memory is handled in
        /// two strikes: one low reading sets memoryOK false, and if the next tick still reads low,
        /// the main window is closed; a good reading there sets it back to true.
        /// </summary>
        private void CheckMemoryAndReboot()
        {
            // Does nothing off Linux. Otherwise it either takes the second memory reading or runs
            // the uptime, reboot-hour and cache checks.
            if (Program.IsRunningInLinux())
            {
                if (!memoryOK) // low memory detected at last check
                {
                    // check it again
                    if (!CheckMemory()) // memory still bad after multiple tries, so restart
                    {
                        logger.Warn("Shutting down to save memory . . .");
                        // The window is closed on the UI thread; this runs on the timer's thread.
                        Dispatcher.UIThread.InvokeAsync(() => Program.WindowMain.Close(), DispatcherPriority.Normal);
                    }
                    else
                    {
                        memoryOK = true;
                    }
                }
                else // memory was okay at last check
                {
                    // The new reading decides both the next tick's strike state and the cache
                    // clearing below.
                    memoryOK = CheckMemory();

                    if (bririlixConfiguration.AutoRestartApplication)
                    {
                        try
                        {
                            Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                // The command prints the boot time. For example, a boot time 30
                                // hours ago gives TotalHours 30, which passes the 24-hour check.
                                var uptimeResult = ShellHelper.Bash("uptime -s");
                                var startupResult = DateTime.Parse(uptimeResult);

                                var diffResult = DateTime.Now - startupResult;
                                var totalHoursResult = diffResult.TotalHours;

                                if (totalHoursResult >= 24) // Requires 24 hours of uptime
                                {
                                    // With rebootHour 2, up to four ticks fall between 02:00 and
                                    // 02:59. The reboot happens only on a tick where the screen
                                    // saver is showing, which serves as the sign that the kiosk is
                                    // idle.
                                    if (DateTime.Now.Hour == rebootHour)
                                    {
                                        if (CurrentView.GetType() == typeof(ScreenSaverViewModel))
                                        {
                                            logger.Info("Application restart initiated at " + DateTime.Now.ToShortDateString() + " - " + DateTime.Now.ToShortTimeString());
                                            ShellHelper.Bash("sudo reboot");
                                        }
                                    }
                                    else
                                    {
                                        // Outside the reboot hour, a low reading triggers a cache
                                        // clear followed by a fresh reading.
                                        if (!memoryOK)
                                        {
                                            logger.Info("Attempting To Clear Cache . . .");
                                            Console.WriteLine("");
                                            Console.WriteLine("Attempting To Clear Cache . . .");

                                            ClearCache();

                                            Console.WriteLine("");
                                            Console.WriteLine("Free Memory Now: " + GetFreeMemory());

                                            memoryOK = CheckMemory();
                                        }
                                    }
                                }

                            }, DispatcherPriority.Normal);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Unable to perfrom application restart");
                        }
                    }
                    else
                    {
                        // Without auto restart, memory is read again here, and a low result
                        // triggers the same cache clear and re-check.
                        if (!CheckMemory())
                        {
                            logger.Info("Attempting To Clear Cache . . .");
                            Console.WriteLine("");
                            Console.WriteLine("Attempting To Clear Cache . . .");

                            ClearCache();

                            Console.WriteLine("");
                            Console.WriteLine("Free Memory Now: " + GetFreeMemory());

                            memoryOK = CheckMemory();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Low means fewer than 1000 MB free, as reported by free -m. A value that does not parse,
        /// such as the error text from GetFreeMemory, counts as OK.
        /// </summary>
        private bool CheckMemory()
        {
            bool isMemoryOK = true;
            
            string memoryFree = GetFreeMemory();

            if (Int32.TryParse(memoryFree, out int memoryFreeInt))
            {
                if (memoryFreeInt < 1000) // Memory Is Low
                {
                    logger.Info("Low memory detected");
                    Console.WriteLine("*******************************************************************************");
                    Console.WriteLine("");
                    Console.WriteLine("                            LOW MEMORY DETECTED");
                    Console.WriteLine("");
                    Console.WriteLine("*******************************************************************************");

                    isMemoryOK = false;
                }
            }

            return isMemoryOK;
        }

        /// <summary>
        /// Returns the "free" column of the Mem row in MiB as text. It returns "-- ERROR --" off
        /// Linux or when the command throws.
        /// </summary>
        public string GetFreeMemory()
        {
            string memoryFree = "-- ERROR --";

            if (Program.IsRunningInLinux())
            {
                try
                {
                    // The process substitution <(...) needs bash, which ShellHelper.Bash provides.
                    memoryFree = ShellHelper.Bash("awk '/^Mem/ {print $4}' <(free -m)").Trim();
                }
                catch(Exception ex)
                {
                    logger.Error(ex, "An unhandled exception has occurred while attempting to get system free memory");
                }
            }

            return memoryFree;
        }

        /// <summary>
        /// Runs a fixed shell script with sudo on Linux only; failures are logged and otherwise
        /// ignored.
        /// </summary>
        public void ClearCache()
        {
            if (Program.IsRunningInLinux())
            {
                try
                {
                    ShellHelper.Bash("sudo /home/kioskuser/Venture/clearmem.sh");
                }
                catch(Exception ex)
                {
                    logger.Error(ex, "An unhandled exception has occurred while attempting to get system free memory");
                }
            }
        }
        
        /// <summary>
        /// Keys not listed here are ignored.
        /// </summary>
        public void KeyUpHandler(Key key)
        {
            switch (key)
            {            
                case Key.F6:
                    OverrideMenuPasscode();
                    break;

                case Key.F7:
                    ToggleCursor();
                    break;

                case Key.F9:
                    StartScreenSaver();
                    break;

                case Key.F10:
                    OpenOperatorMenu();
                    break;

                case Key.F11:
                    ToggleTopMost();
                    break;

                case Key.F12:
                    SetOutOfService();
                    break;

                case Key.Left:
                    IndexPromoLeft();
                    break;

                case Key.Right:
                    IndexPromoRight();
                    break;
            }
        }

        private void OverrideMenuPasscode()
        {
            operatorMenuVM = App.Current.IoC.GetService<OperatorMenuViewModel>();
            operatorMenuVM.AdminPasswordOverride();
        }

        /// <summary>
        /// Compares by reference against the two instances created in the constructor; any other
        /// cursor is left unchanged.
        /// </summary>
        private void ToggleCursor()
        {
            if (MainCursor == None)
            {
                MainCursor = Arrow;
            }
            else if (MainCursor == Arrow)
            {
                MainCursor = None;
            }
        }

        /// <summary>
        /// SwitchView ends with a ResetTimers call that starts the session timer, because the
        /// screen saver is not the main menu. ResetTimers(true) then stops both timers until
        /// activity arrives.
        /// </summary>
        private void StartScreenSaver()
        {
            shoppingCartService.EmptyCart();

            screenSaverVM = App.Current.IoC.GetService<ScreenSaverViewModel>();
            SwitchView(screenSaverVM);

            ResetTimers(true);
        }

        /// <summary>
        /// Keeps the topMost field and the bound MainTopMost property equal.
        /// </summary>
        private void ToggleTopMost()
        {
            if (MainTopMost)
            {
                topMost = false;
                MainTopMost = topMost;
            }
            else
            {
                topMost = true;
                MainTopMost = topMost;
            }
        }

        public void SetTopMost(bool mode)
        {
            topMost = mode;
            topMost = mode;
            MainTopMost = mode;
        }

        /// <summary>
        /// Resets the operator menu's admin access every time it is opened, whether from the door
        /// or from F10.
        /// </summary>
        private void OpenOperatorMenu()
        {
            operatorMenuVM = App.Current.IoC.GetService<OperatorMenuViewModel>();
            operatorMenuVM.ResetAdminAccess();
            this.ChangeView(operatorMenuVM);
        }

        private void OpenMainMenu()
        {
            this.ChangeView(App.Current.IoC.GetService<MainMenuViewModel>());
        }

        private void SetOutOfService()
        {
        }

        /// <summary>
        /// Promo keys act only while the screen saver is the current view.
        /// </summary>
        private void IndexPromoLeft()
        {
            if (CurrentView.GetType() == typeof(ScreenSaverViewModel))
            {
                (CurrentView as ScreenSaverViewModel).IndexPromo("LEFT");
            }
        }

        private void IndexPromoRight()
        {
            if (CurrentView.GetType() == typeof(ScreenSaverViewModel))
            {
                (CurrentView as ScreenSaverViewModel).IndexPromo("RIGHT");
            }
        }

        /// <summary>
        /// A message with no user control closes the open dialog; any other message replaces the
        /// dialog with the new one.
        /// </summary>
        public void SwitchDialog(DialogWindowMessage msg)
        {
            if (DialogView != null && msg.UserControl == null)
            {
                CloseDialog();
            }
            else
            {
                SwitchDialog(msg.UserControl, msg.DialogTimeout);
            }
        }

        /// <summary>
        /// The previous dialog is always unloaded first. A null view leaves no dialog, but
        /// DialogVisible is left as it was.
        /// </summary>
        private void SwitchDialog(ObservableObject view, DialogTimeout timeout)
        {
            if (DialogView != null)
            {
                (DialogView as iViewModel).UnloadContent();
                DialogView = null;
            }

            if (view != null)
            {
                DialogView = view;

                (view as iViewModel).LoadContent();

                ShowDialog(timeout);
            }
        }

        /// <summary>
        /// The default timeout is 60 s, and supplied timeouts have a 2000 ms floor. For example,
        /// 500 becomes 2000, 5000 stays 5000, and a null timeout gives 60000.
        /// </summary>
        private void ShowDialog(DialogTimeout timeout)
        {
            ResetTimers();

            if (DialogView != null)
            {
                ShowDialogTimer.Interval = 60000;

                if (timeout != null)
                {
                    if (timeout.Timeout < 2000)
                        ShowDialogTimer.Interval = 2000;
                    else
                        ShowDialogTimer.Interval = timeout.Timeout;
                }

                logger.Info($"Dialog timer interval set to {(ShowDialogTimer.Interval / 1000)} seconds, starting dialog timer");
                ShowDialogTimer.Start();
                
                DialogVisible = true;
            }
        }

        /// <summary>
        /// Can be called from the dialog timer's thread, so the bound properties are changed on the
        /// UI thread. The pkill below runs right away without waiting for that posted work.
        /// </summary>
        private void CloseDialog()
        {
            ResetTimers();

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (DialogView != null)
                {
                    (DialogView as iViewModel).UnloadContent();
                }

                DialogVisible = false;
                DialogView = null;

                if (ShowDialogTimer.Enabled)
                {
                    ShowDialogTimer.Stop();
                }
            }, DispatcherPriority.Normal);

            if (Program.IsRunningInLinux())
            {
                // Force-kills every process whose command line matches the pattern.
                ShellHelper.Bash("pkill -9 -f onboard");
            }
        }

        /// <summary>
        /// A dialog that times out also resets the shopping cart view model.
        /// </summary>
        private void DialogTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            logger.Info("Dialog Timer Elapsed - Closing Dialog");
            CloseDialog();

            ShoppingCartViewModel sc = App.Current.IoC.GetService<ShoppingCartViewModel>();
            sc.ResetShoppingCart();
        }

        /// <summary>
        /// Topmost is turned on for the main menu and off for the operator menu, and left alone for
        /// other views. A request for the view type already shown is ignored, so the view is not
        /// reloaded.
        /// </summary>
        private void SwitchView(ChangeViewMessage msg)
        {
            ResetTimers();

            if (msg.ViewModel.GetType() == typeof(MainMenuViewModel))
            {
                SetTopMost(true);
            }
            else if (msg.ViewModel.GetType() == typeof(OperatorMenuViewModel))
            {
                SetTopMost(false);
            }

            if (msg.ViewModel != null)
            {
                if (CurrentView.GetType() != msg.ViewModel.GetType())
                {
                    SwitchView(msg.ViewModel);
                }
            }
        }

        /// <summary>
        /// If unloading or loading throws, the error is logged and a five-second error dialog is
        /// shown. The timers are reset afterwards either way.
        /// </summary>
        private void SwitchView(ObservableObject view)
        {
            try
            {
                if (CurrentView != null)
                {
                    (CurrentView as iViewModel).UnloadContent();
                }

                CurrentView = view;
                (view as iViewModel).LoadContent();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to switch views");

                if (view != null) 
                    logger.Warn("Requested View: " + view.GetType().FullName);
                
                DialogTimeout details = new DialogTimeout
                {
                    Timeout = 5000
                };

                GeneralDialogViewModel gdvm = App.Current.IoC.GetService<GeneralDialogViewModel>();
                gdvm.SetDialog("Unable to switch views!", MessageIcon.Error);
                SwitchDialog(gdvm, details);
            }

            ResetTimers();
        }
    }
}
