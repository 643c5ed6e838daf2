/*
 * Polls a UCB device from the device service on a long-running task and copies its door, credit,
 * display, temperature, health and event data into properties, raising events when those values
 * change. Start waits five seconds, checks the device, then runs RunMonitor under a fresh
 * cancellation source. Stop cancels that source. Retry restarts the device and calls Start again,
 * up to three times, and then arms a slow timer that calls Restart later. The poll loop, the retry
 * path and the public command methods all reach the device through deviceService, so commands can
 * be sent while the loop is running. Door events need EnableDoorDetection first, and then a
 * closed-door reading, before the first change is reported.
 */
using DeviceService;
using DeviceService.Devices;
using Bririlix.Configuration;

namespace UCBMonitorService;

public class UCBMonitorService : iUCBMonitorService, iService
{
    /// <summary>
    /// Updated only while door detection is enabled and armed. Each change is reported through
    /// DoorOpened or DoorClosed.
    /// </summary>
    public bool DoorOpen { get; private set; }

    /// <summary>
    /// Set by EnableDoorDetection and never cleared in this class.
    /// </summary>
    public bool DoorStateEnable { get; private set; }

    /// <summary>
    /// Becomes true the first time a status read shows the door closed after detection is enabled.
    /// A door that is already open when detection is enabled therefore raises no event until it has
    /// been seen closed.
    /// </summary>
    public bool DoorStateReady { get; private set; }

    /// <summary>
    /// Set from each status read and from each Sell reply. It is minus one when the device is a
    /// MockUCB.
    /// </summary>
    public decimal Credit { get; private set; }

    /// <summary>
    /// Read from the Funds command only while Credit is above zero. It is minus one otherwise, and
    /// also when the funds reply is null.
    /// </summary>
    public decimal CashlessCredit { get; private set; }

    public string? Revision { get; private set; }

    public string? Display { get; private set; }

    /// <summary>
    /// Refreshed on every non-null status read. The poll loop stops and retries once this falls
    /// more than 60 seconds behind the current time.
    /// </summary>
    public DateTime LastGoodRead { get; private set; }

    /// <summary>
    /// Set true on each poll pass whose last good read is recent. Set false by Stop, Restart,
    /// exhausted retries or a failing Retry.
    /// </summary>
    public bool Available { get; private set; }

    /// <summary>
    /// Set true only when retries are exhausted or Retry throws. Restart and a recent good read in
    /// the loop clear it.
    /// </summary>
    public bool Stopped { get; private set; }

    public HealthStatus UCBHealth { get; private set; }

    /// <summary>
    /// Holds at most MAX_EVENT_COUNT events, dropping the oldest first. Consumers read it directly.
    /// </summary>
    public Queue<UCBEvent>? EventsQueue { get; private set; }

    /// <summary>
    /// Filled with a fixed table by GetMerchantSelection when it is null or empty. A caller can
    /// assign its own table first.
    /// </summary>
    public Dictionary<int, int>? MerchantTranslationIDs { get; set; }

    /// <summary>
    /// Set when new remote price-change events arrive; stays true until ResetPriceChangeEvent is
    /// called.
    /// </summary>
    public bool PriceChangeReady { get; set; }

    #region Events

    public event EventHandler? DoorClosed;

    public event EventHandler? DoorOpened;

    /// <summary>
    /// Raised with the new credit value by the poll loop and by Sell.
    /// </summary>
    public event EventHandler<decimal>? CreditChanged;

    public event EventHandler<string>? DisplayChanged;

    /// <summary>
    /// Raised once per event batch that contains at least one remote price-change event.
    /// </summary>
    public event EventHandler? UCBPricesChanged;

    #endregion

    #region Member Variables

    private const string SERVICE_NAME = "UCB Monitoring Service";

    /// <summary>
    /// Counted in poll passes, not in time. serviceRev must exceed 600, so the revision is re-read
    /// on every 601st pass.
    /// </summary>
    private const int REVISION_REQUEST_INTERVAL = 600;

    /// <summary>
    /// 900000 ms, or 15 minutes, used by both the slow retry timer and the monitor re-enable timer.
    /// </summary>
    private const int UCB_RETRY_INTERVAL = 900000;

    private const int MAX_EVENT_COUNT = 100;

    /// <summary>
    /// The price scale factor between decimal prices and board units, e.g. 1.25 is sent as 125.
    /// </summary>
    private const int PRICE_SCALE = 100;

    /// <summary>
    /// Counts consecutive Retry restarts. It is reset to zero by each good status read and by
    /// Restart, and Retry gives up once it reaches 3.
    /// </summary>
    private int retryAttempts;

    /// <summary>
    /// Shared between UpdateEvents and the task it starts. It is reset at the start of every batch.
    /// </summary>
    private int priceChangeEvents;
    
    /// <summary>
    /// Last non-empty temperature text from the device. It is empty after connecting until a
    /// reading arrives, and stays null for a MockUCB.
    /// </summary>
    private string? temperature;

    private string NL = Environment.NewLine;

    /// <summary>
    /// Starts empty, so the first non-empty temperature reading counts as a change.
    /// </summary>
    private string? lastTemperatureRead;
    
    /// <summary>
    /// Holds the health value as text, so a change is detected by string comparison.
    /// </summary>
    private string? lastHealthRead;

    private string? statusMessage;

    /// <summary>
    /// Set by any change seen during a poll pass. It is cleared only after the verbose status
    /// message is logged, so it stays set while verbose logging is off.
    /// </summary>
    private bool statusChanged;

    /// <summary>
    /// While false, the loop keeps running but only waits each pass. DisableMonitor clears it, and
    /// the re-enable timer sets it again after 15 minutes.
    /// </summary>
    private bool monitorEnable;

    private MotionSensorStatus? ucbMotionSensor;

    private RevisionResult? ucbRevision;

    private StatusResult? status;

    private EventsResult? events;

    /// <summary>
    /// One-shot timer. Retry starts it after giving up, and when it fires it calls Restart.
    /// </summary>
    private System.Timers.Timer slowRetryTimer;

    /// <summary>
    /// One-shot timer. DisableMonitor starts it and EnableMonitor stops it, so a paused monitor
    /// resumes by itself after UCB_RETRY_INTERVAL.
    /// </summary>
    private System.Timers.Timer reEnableMonitorTimer;

    /// <summary>
    /// Created by each successful Start and set to null by Retry. RunMonitor's loop and waits read
    /// it, so the loop depends on Start having assigned it.
    /// </summary>
    private CancellationTokenSource cts;

    private Task statusMonitor;

    /// <summary>
    /// In milliseconds. It is also the wait used after an exception and while the monitor is
    /// disabled.
    /// </summary>
    private int pollingInterval;

    private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("UCB");

    /// <summary>
    /// Separate logger that receives one line per device event from UpdateEvents.
    /// </summary>
    private static readonly NLog.Logger EventsLogger = NLog.LogManager.GetLogger("UCBEVENTS");

    private readonly iDeviceService deviceService;

    private readonly BririlixConfiguration ventureConfig;

    #endregion

    /// <summary>
    /// Only sets defaults and wires the timers. Nothing polls the device until Start succeeds.
    /// </summary>
    public UCBMonitorService(iDeviceService deviceService, BririlixConfiguration config)
    {
        this.deviceService = deviceService;
        ventureConfig = config;

        // Default polling interval of 1 second
        pollingInterval = 1000;

        // Properties
        Revision = "NOT CONNECTED";
        lastTemperatureRead = lastHealthRead = statusMessage = string.Empty;
        statusChanged = false;
        DoorStateEnable = false;
        DoorStateReady = false;
        DoorOpen = false;
        monitorEnable = true;
        EventsQueue = new Queue<UCBEvent>();

        // Slow Retry Timer
        slowRetryTimer = new System.Timers.Timer();
        slowRetryTimer.Interval = UCB_RETRY_INTERVAL;
        slowRetryTimer.AutoReset = false;
        slowRetryTimer.Elapsed += SlowRetryTimer_Elapsed;

        // Monitor Enable Timer
        reEnableMonitorTimer                =   new System.Timers.Timer();
        reEnableMonitorTimer.Interval       =   UCB_RETRY_INTERVAL;
        reEnableMonitorTimer.AutoReset      =   false;
        reEnableMonitorTimer.Elapsed        +=  ReEnableMonitorTimer_Elapsed;
    }

    /// <summary>
    /// Takes effect from the next wait, because the loop reads the field on every pass.
    /// </summary>
    public void SetPollingInterval(int pollingInterval)
    {
        this.pollingInterval = pollingInterval;
    }

    public void EnableMonitor()
    {
        monitorEnable = true;
        // Stopping the pending timer keeps it from firing later and calling EnableMonitor again.
        reEnableMonitorTimer.Stop();
    }

    public void DisableMonitor()
    {
        monitorEnable = false;
        // Pauses polling without ending the loop. The timer turns polling back on after
        // UCB_RETRY_INTERVAL.
        reEnableMonitorTimer.Start();
    }

    /// <summary>
    /// Method: Run UCB Monitor
    /// </summary>
    public void RunMonitor()
    {
        // Setup the UCB
        var ucb = deviceService.GetDevice<iUCB>();

        // Service revision setter
        int serviceRev = 0;

        // A MockUCB only gets placeholder values and the method returns without polling, so
        // Available is never set true for it. A device that is neither a MockUCB nor a VEUCB makes
        // the method return without doing anything.
        if (ucb is MockUCB)
        {
            Revision = "Not Connected";
            Credit = decimal.MinusOne;
            CashlessCredit = decimal.MinusOne;
        }
        else if (ucb is VEUCB)
        {
            // The revision is read once on connect. A null reply leaves Revision at the
            // constructor's "NOT CONNECTED".
            ucbRevision = (RevisionResult?)ucb.SubmitCommand(new Revision());
            temperature = string.Empty;
            UCBHealth = HealthStatus.UNKNOWN;
            // Seeding LastGoodRead with the current time gives the device a full minute to answer
            // before the staleness check stops and retries.
            LastGoodRead = DateTime.Now;

            if (ucbRevision != null)
            {
                // Produces text of the form "release (id)".
                Revision = ucbRevision?.FirmwareRelease + " (" + ucbRevision?.MachineId + ")";
            }

            logger.Info("UCB Connected " + Revision + " - Starting Poll status");

            // Runs until cts is cancelled by Stop, Retry or Restart. Each pass reads status,
            // possibly events, the display and funds, then checks staleness, logs any change and
            // waits.
            while (!cts.IsCancellationRequested)
            {
                if (monitorEnable)
                {
                    try
                    {
                        serviceRev++;
                        // Worked example: serviceRev counts 1, 2, …, 601. On the 601st pass the
                        // revision is requested again and the counter goes back to 0.
                        if (serviceRev > REVISION_REQUEST_INTERVAL)
                        {
                            ucbRevision = (RevisionResult?)ucb.SubmitCommand(new Revision());
                            serviceRev = 0;
                        }

                        status = (StatusResult?)ucb.SubmitCommand(new Status());
                        // Cleared on every pass so that a batch from an earlier pass is not kept
                        // in the field.
                        events = null;

                        if (status != null)
                        {
                            // Main door open logic
                            if (DoorStateEnable)
                            {
                                // Until armed, transitions are ignored. Arming happens only on a
                                // closed reading, so the first reported event is always
                                // DoorOpened.
                                if (DoorStateReady)
                                {
                                    // The event fires before DoorOpen is updated, so handlers
                                    // still see the old state. Example: DoorOpen is true and the
                                    // status says closed, so DoorClosed is raised and then
                                    // DoorOpen becomes false.
                                    if (DoorOpen != status.DoorOpen)
                                    {
                                        if (DoorOpen)
                                            DoorClosed?.Invoke(this, EventArgs.Empty);
                                        else
                                            DoorOpened?.Invoke(this, EventArgs.Empty);

                                        DoorOpen = status.DoorOpen;
                                        statusChanged = true;
                                    }
                                }
                                else
                                {
                                    // Ready for door events?
                                    if (!status.DoorOpen)
                                        DoorStateReady = true;
                                }
                            }

                            // Main credit logic
                            if (Credit != status.Credit)
                            {
                                // Credit is assigned before the event, so handlers receive and see
                                // the new value.
                                Credit = status.Credit;
                                CreditChanged?.Invoke(this, Credit);
                                statusChanged = true;
                            }

                            if (!string.IsNullOrEmpty(status.Temperature))
                            {
                                temperature = status.Temperature;
                                // With a non-null lastTemperatureRead this is true only when the
                                // new text differs from the last reading.
                                if (!lastTemperatureRead?.Equals(temperature) == true)
                                {
                                    lastTemperatureRead = temperature;
                                    statusChanged = true;
                                }
                            }

                            UCBHealth = status.HealthStatus;
                            // The health value is compared as text against the last reading. A
                            // change updates the text and marks the status as changed.
                            if (!lastHealthRead?.Equals(UCBHealth.ToString()) == true)
                            {
                                lastHealthRead = UCBHealth.ToString();
                                statusChanged = true;
                            }

                            ucbMotionSensor = status.MotionSensorStatus;

                            // Logic for events
                            if (status.EventsReady)
                            {
                                // Request the events buffer
                                events = (EventsResult?)ucb.SubmitCommand(new Events());
                                // UpdateEvents is async void and returns at its first await, so
                                // the loop goes on while the batch is queued on another task.
                                UpdateEvents(events);
                            }

                            // Only a non-null status reply counts as a good read. A good read also
                            // resets the retry counter.
                            LastGoodRead = DateTime.Now;
                            retryAttempts = 0;
                        }

                        // Request the display
                        var displayResult = ucb.SubmitCommand(new Key(string.Empty));

                        // Main display logic
                        if (displayResult != null && Display != displayResult.Response)
                        {
                            // The display is read by sending a Key command with an empty key.
                            // Display changes and the event fires only when the reply text
                            // differs.
                            Display = displayResult.Response;
                            DisplayChanged?.Invoke(this, Display);
                            statusChanged = true;
                        }

                        // Only request funds when a credit is entered - used to determine what type of credit is accepted
                        if (Credit > 0.00M)
                        {
                            // Funds is asked for only while there is credit. Any other case leaves
                            // CashlessCredit at minus one.
                            var fundsResult = (FundsResult?)ucb.SubmitCommand(new Funds());
                            if (fundsResult != null)
                            {
                                CashlessCredit = fundsResult.Cashless;
                            }
                            else
                            {
                                CashlessCredit = decimal.MinusOne;
                            }
                        }
                        else
                        {
                            CashlessCredit = decimal.MinusOne;
                        }

                        // Example: if status replies stay null, the first pass more than 60
                        // seconds after the last good read calls Stop and then Retry.
                        if (DateTime.Now > LastGoodRead.AddSeconds(60))
                        {
                            // Stop cancels cts, so the wait below returns at once and the loop
                            // ends. Retry then runs on its own, because it is async void.
                            Stop();
                            Retry();
                        }
                        else
                        {
                            // Reached on every pass while reads are recent, which also clears
                            // Stopped after a restart.
                            Available = true;
                            Stopped = false;
                        }

                        if (statusChanged && ventureConfig.VerboseLoggingEnable == true)
                        {
                            statusMessage = NL + NL;
                            statusMessage += "STATUS CHANGED";
                            statusMessage += NL + "CREDIT: " + Credit.ToString("c");
                            statusMessage += NL + "DOOR STATE: " + (DoorOpen ? "OPEN" : "CLOSED");
                            // The temperature is shown only once a reading has been stored.
                            statusMessage += NL + "TEMPERATURE: " + (string.IsNullOrEmpty(lastTemperatureRead) ? "N/A" : temperature + " °F");
                            statusMessage += $"{NL}HEALTH STATUS: {UCBHealth}";
                            statusMessage += NL + "DISPLAY TEXT: " + Display;
                            statusMessage += NL;

                            logger.Info(statusMessage);
                            statusChanged = false;
                        }

                        // Polling Interval
                        cts.Token.WaitHandle.WaitOne(pollingInterval);

                        // WaitOne returns early when cts is cancelled, so cancellation is noticed
                        // without waiting out the full interval.
                        if (cts.IsCancellationRequested == true)
                        {
                            Console.WriteLine("UCB Monitoring Service cancellation requested");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in a pass is logged, the loop waits one interval and
                        // continues. LastGoodRead is not refreshed, so repeated failures still
                        // reach the staleness check.
                        logger.Error(ex, "UCB Monitoring Service - Error when attempting to poll UCB");
                        cts.Token.WaitHandle.WaitOne(pollingInterval);
                    }
                }
                else
                {
                    // Wait while the monitor is disabled
                    cts.Token.WaitHandle.WaitOne(pollingInterval);
                }
            }
        }
    }

    public void ResetPriceChangeEvent()
    {
        // Clears the flag set by UpdateEvents. Until this is called, PriceChangeReady stays true.
        PriceChangeReady = false;
    }

    #region Methods

    /// <summary>
    /// Method: Manage the UCB event queue and specific data management for event received
    /// </summary>
    private async void UpdateEvents(EventsResult? result)
    {
        try
        {
            // Count is reset per batch; any remote price-change event in the batch raises the event.
            priceChangeEvents = 0;

            // A null or empty batch does nothing further.
            if (result?.Events != null && result?.Events.Count > 0)
            {
                // Run the event loop and events queue in a task
                await Task.Factory.StartNew(() =>
                {
                    // Runs on a thread-pool task while the poll loop continues. Each event is
                    // queued, logged and checked for a remote price change.
                    foreach (var item in result!.Events!)
                    {
                        // Events queue for reading
                        EventsQueue?.Enqueue(item);
                        EventsLogger.Info($"{item.Event} | Return Value = {item.Parameter}");

                        if (item.Event == UCBEventTypes.EVENT_REMOTE_PRICE_CHANGE)
                        {
                            priceChangeEvents = priceChangeEvents + 1;
                        }
                    }

                    // Keep queue count in check
                    while (EventsQueue?.Count > MAX_EVENT_COUNT)
                        EventsQueue?.Dequeue();

                    // Any number of price-change events in one batch raises UCBPricesChanged only
                    // once.
                    if (priceChangeEvents > 0)
                    {
                        // Set before the event is raised, so handlers see it as true.
                        PriceChangeReady = true;
                        UCBPricesChanged?.Invoke(this, EventArgs.Empty);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the awaited task land here, and the whole queue is cleared.
            logger.Error(ex, "Unable to manage events queue, clearing!");
            EventsQueue?.Clear();
        }
    }

    /// <summary>
    /// Method: Start the UCB Monitoring Service
    /// </summary>
    public async void Start()
    {
        var ucb = deviceService.GetDevice<iUCB>();

        Console.WriteLine($"UCB Monitor Service is initializing . . .");
        logger.Info("UCB Monitor Service is initializing . . .");

        // Delay before starting for any initialization operations
        await Task.Delay(5000);

        // Polling starts only when the device's Status() check returns true after the five-second
        // delay.
        if (ucb.Status())
        {
            logger.Info("UCB Monitor Service started successfully");
            Console.WriteLine("UCB Monitor Service started successfully");

            // cts is assigned before the task starts because RunMonitor reads it at once.
            cts = new CancellationTokenSource();
            // LongRunning asks the scheduler for a dedicated thread, since RunMonitor loops until
            // cancelled.
            statusMonitor = new Task(RunMonitor, cts.Token, TaskCreationOptions.LongRunning);
            statusMonitor.Start();

            logger.Info("Starting UCB Service");
        }
        else
        {
            logger.Warn("UCB Monitor unable to start");
            Console.WriteLine("UCB Monitor unable to start");
            Console.WriteLine("Attempting to retry . . .");
            // Retry is async void, so Start returns while the retry sequence continues.
            Retry();
        }
    }

    /// <summary>
    /// Method: Retry the UCB initialization
    /// </summary>
    private async void Retry()
    {
        try
        {
            await Task.Delay(1000);

            // Retries are allowed while the counter is 0, 1 or 2. A fourth call, with the counter
            // at 3, takes the give-up branch.
            if (retryAttempts < 3)
            {
                retryAttempts++;
                // Cancels any running poll loop before the device is restarted.
                cts?.Cancel();

                await Task.Delay(1000);
                // With cts null, Stop and Restart skip cancelling until Start creates a new
                // source.
                cts = null;

                var ucb = deviceService.GetDevice<iUCB>();
                // The device is stopped and restarted with five-second pauses. Together with the
                // earlier delays and Start's own delay, about 17 seconds pass before Status() is
                // checked again.
                ucb.Stop();
                await Task.Delay(5000);
                ucb.Start();
                await Task.Delay(5000);

                // Start is not awaited. If its check fails it calls Retry again, which chains the
                // attempts.
                Start();
            }
            else
            {
                // Gives up until the slow retry timer calls Restart after UCB_RETRY_INTERVAL.
                Stop();

                logger.Warn("UCB not found, UCB Monitor Service stopped");
                Console.WriteLine("UCB not found, UCB Monitor Service stopped");

                Available = false;
                Stopped = true;

                // Enable retry
                slowRetryTimer.Start();
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "UCB service restart failed, stopping . . .");
            Console.WriteLine("UCB service restart failed, stopping. . .");

            // A failure during the restart sequence marks the service stopped without arming the
            // slow retry timer.
            Available = false;
            Stopped = true;
        }
    }

    /// <summary>
    /// Method: Stop the UCB Monitoring Service
    /// </summary>
    public void Stop()
    {
        // Stopped is left unchanged here. The loop exits after the current wait returns.
        cts?.Cancel();
        Available = false;
    }

    /// <summary>
    /// Method: Restart the UCB Monitoring Service
    /// </summary>
    public void Restart()
    {
        // Stopping the slow timer first keeps a pending timer run from starting a second retry
        // sequence.
        slowRetryTimer.Stop();
        cts?.Cancel();
        // Resetting the counter gives Retry its full three attempts again.
        retryAttempts = 0;
        Available = false;
        Stopped = false;

        Retry();
    }

    /// <summary>
    /// Event: Elapsed event for this timer
    /// </summary>
    private void SlowRetryTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Runs on a timer thread and starts a full Restart.
        Restart();
    }

    /// <summary>
    /// Event: Elapsed event for this timer
    /// </summary>
    private void ReEnableMonitorTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Runs on a timer thread, turning polling back on after a DisableMonitor pause.
        EnableMonitor();
    }

    #endregion

    #region Public Command Methods can be called at any time

    /// <summary>
    /// Method: Request selection Sell
    /// </summary>
    /// <param name="slotNum">Slot #</param>
    public SellResult? Sell(int slotNum, decimal? price)
    {
        var ucb = deviceService.GetDevice<iUCB>();

        Sell ucbCommand;

        // If specific price overload not set, just send the "S" option command - which uses the default UCB price
        if (!price.HasValue)
        {
            // With no price given, only the slot number is sent.
            ucbCommand = new Sell(slotNum.ToString());

            if (ventureConfig.VerboseLoggingEnable == true)
            {
                logger.Info($"Sell command for selection {slotNum} using default UCB price sent to UCB");
                Console.WriteLine($"Sell command for selection {slotNum} using default UCB price sent to UCB");
            }
        }
        else // If specific price sell override, we will use the PR& option which lets us provide a PRICE override for the sell
        {
            // A price is multiplied by PRICE_SCALE and passed as text alongside the slot number.
            ucbCommand = new Sell(slotNum.ToString(), (price * PRICE_SCALE)?.ToString());

            if (ventureConfig.VerboseLoggingEnable == true)
            {
                logger.Info($"Sell command for selection {slotNum} with a price of ${price?.ToString("c")} sent to UCB");
                Console.WriteLine($"Sell command for selection {slotNum} with a price of ${price?.ToString("c")} sent to UCB");
            }
        }

        var sellResult = (SellResult?)ucb.SubmitCommand(ucbCommand);

        if (sellResult != null)
        {
            if (ventureConfig.VerboseLoggingEnable == true)
            {
                logger.Info($"Sell result for selection {slotNum} was successful - Credit Returned: ${sellResult.Credit.ToString("c")}, Status Result: {sellResult.Status}");
                Console.WriteLine($"Sell result for selection {slotNum} was successful - Credit Returned: ${sellResult.Credit.ToString("c")}, Status Result: {sellResult.Status}");
            }

            // Credit is updated from the sell reply so that CreditChanged fires without waiting
            // for the next poll.
            if (Credit != sellResult.Credit)
            {
                Credit = sellResult.Credit;
                CreditChanged?.Invoke(this, Credit);
            }
        }
        else
        {
            // A null reply is logged whether or not verbose logging is on, and null is returned to
            // the caller.
            logger.Warn($"Sell result from UCB for selection {slotNum} was null!");
            Console.WriteLine($"Sell result from UCB for selection {slotNum} was null!");
        }

        return sellResult;
    }

    /// <summary>
    /// Method: Submit Key command
    /// </summary>
    /// <param name="key">Key</param>
    public void Key(string key)
    {
        var ucb = deviceService.GetDevice<iUCB>();
        // The reply is not read. Only the command is sent.
        ucb.SubmitCommand(new Key(key));

        if (ventureConfig.VerboseLoggingEnable == true)
        {
            logger.Info("Key command " + key + " sent to UCB");
            Console.WriteLine("Key command " + key + " sent to UCB");
        }
    }

    /// <summary>
    /// Method: Set price to specific selection
    /// </summary>
    /// <param name="selection">Selection</param>
    /// <param name="price">Price</param>
    public void SetPrice(string selection, int price)
    {
        // The price is sent unscaled, unlike in Sell. Example: selection "12" with price 125 sends
        // setting "sel.12" with value "125".
        ChangeSetting("sel." + selection, price.ToString());
    }

    /// <summary>
    /// Method: Set MultiVend
    /// </summary>
    /// <param name="enabled">Enabled</param>
    public void SetMultiVend(bool enabled)
    {
        // The setting is inverted: enabling multivend sends "0" for setSingleVend, and disabling
        // sends "1".
        ChangeSetting("set.setSingleVend", enabled ? "0" : "1");

        if (ventureConfig.VerboseLoggingEnable == true)
        {
            if (enabled)
            {
                logger.Info("Multivend Enable request sent to UCB");
                Console.WriteLine("Multivend Enable request sent to UCB");
            }
            else
            {
                logger.Info("Multivend Disable request sent to UCB");
                Console.WriteLine("Multivend Disable request sent to UCB");
            }
        }
    }

    /// <summary>
    /// Method: Set Max credit
    /// </summary>
    /// <param name="maxCredit">Max Credit</param>
    public void SetMaxCredit(int maxCredit)
    {
        var ucb = deviceService.GetDevice<iUCB>();
        // The reply is not read. Only the command is sent.
        ucb.SubmitCommand(new MaxCredit(maxCredit));

        if (ventureConfig.VerboseLoggingEnable == true)
        {
            logger.Info($"Max Credit request of {maxCredit} sent to UCB");
            Console.WriteLine($"Max Credit request of {maxCredit} sent to UCB");
        }
    }

    /// <summary>
    /// Method: Setup UCB
    /// </summary>
    /// <param name="setting">Setting String value</param>
    /// <param name="value">Value (post-Equals)</param>
    public void ChangeSetting(string setting, string value)
    {
        var ucb = deviceService.GetDevice<iUCB>();
        // All setting writes go through here, including SetPrice and SetMultiVend.
        ucb.SubmitCommand(new UcbSetting(setting, value));

        if (ventureConfig.VerboseLoggingEnable == true)
        {
            logger.Info($"Setting Change of {setting} with a value of {value} sent to UCB");
            Console.WriteLine($"Setting Change of {setting} with a value of {value} sent to UCB");
        }
    }

    /// <summary>
    /// Method: Submit Escrow command
    /// </summary>
    public void Escrow()
    {
        var ucb = deviceService.GetDevice<iUCB>();
        // The reply is used only for logging, and a null reply is reported only when verbose
        // logging is on.
        var response = ucb.SubmitCommand(new Escrow());

        if (ventureConfig.VerboseLoggingEnable == true)
        {
            if (response == null)
            {
                logger.Warn("Escrow command sent to UCB, response returned was NULL!");
                Console.WriteLine("Escrow command sent to UCB, response returned was NULL!");
            }
            else
            {
                logger.Info($"Escrow command sent to UCB, response was {response.Response}");
                Console.WriteLine($"Escrow command sent to UCB, response was {response.Response}");
            }
        }
    }

    /// <summary>
    /// Method: Get Selections
    /// </summary>
    public string GetSelections()
    {
        // Stays empty when the reply is null or an exception is caught.
        string returnValue = string.Empty;

        try
        {
            if (ventureConfig.VerboseLoggingEnable == true)
            {
                logger.Info("Get Selections request sent to the UCB");
                Console.WriteLine("Get Selections request sent to the UCB");
            }

            var ucb = deviceService.GetDevice<iUCB>();
            var response = ucb.SubmitCommand(new Sels());
            if (response != null)
            {
                // Returned as raw reply text without any parsing.
                returnValue = response.Response;

                if (ventureConfig.VerboseLoggingEnable == true)
                {
                    logger.Info("Selections Request returned with " + returnValue);
                    Console.WriteLine("Selections Request returned with " + returnValue);
                }
            }
            else
            {
                logger.Warn("Selections request to UCB returned NULL!");
                Console.WriteLine("Selections request to UCB returned NULL!");
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Unable to get selections from UCB! - " + ex.Message);
            Console.WriteLine("Unable to get selections from UCB! - " + ex.Message);
        }

        return returnValue;
    }

    /// <summary>
    /// Method: Get price from selection
    /// </summary>
    /// <param name="selection">Selection</param>
    public PriceResult? GetPrice(string selection)
    {
        // Null is returned to the caller as it came from the device. Null is logged only when
        // verbose logging is on.
        if (ventureConfig.VerboseLoggingEnable == true)
        {
            logger.Info("Get Price request for selection " + selection + " sent to UCB");
            Console.WriteLine("Get Price request for selection " + selection + " sent to UCB");
        }

        var ucb = deviceService.GetDevice<iUCB>();
        var result = (PriceResult?)ucb.SubmitCommand(new Price(selection));

        if (ventureConfig.VerboseLoggingEnable == true)
        {
            if (result != null)
            {
                logger.Info($"Price request for selection {selection} returned with {result.Amount}");
                Console.WriteLine($"Price request for selection {selection} returned with {result.Amount}");
            }
            else
            {
                logger.Warn("Price request for selection " + selection + " returned with a NULL response!");
                Console.WriteLine("Price request for selection " + selection + " returned with a NULL response!");
            }
        }

        return result;
    }

    /// <summary>
    /// Method: Get all prices
    /// </summary>
    public Dictionary<string, decimal> GetAllPrices()
    {
        // Entries added before an exception remain in the returned dictionary.
        var prices = new Dictionary<string, decimal>();

        try
        {
            var ucb = deviceService.GetDevice<iUCB>();
            var allPricesCommand = new ReadSelectionPrices();

            // A null reply raises an exception here, which is caught below, and the method returns
            // an empty dictionary.
            var priceString = ucb.SubmitCommand(allPricesCommand).Response;
            if (!string.IsNullOrEmpty(priceString) && priceString.Contains("sel."))
            {
                // Example: the text "sel.10;125sel.11;150" splits into "", "10;125" and "11;150".
                // The empty part has one field and is skipped. "10;125" adds key "10" with value
                // 125 / 100 = 1.25.
                var priceParams = priceString.Split("sel.");
                string[] priceParam = null;
                foreach (var priceCmd in priceParams)
                {
                    priceParam = priceCmd.Split(';');

                    // Segments whose key part contains "read" are skipped.
                    if (priceParam != null &&
                        priceParam.Length > 1 &&
                        !priceParam[0].Contains("read"))
                    {
                        // A duplicate key or a value that does not parse throws, which stops the
                        // loop.
                        prices.Add(priceParam[0], decimal.Parse(priceParam[1]) / PRICE_SCALE);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Read Prices command failed!");
        }

        return prices;
    }

    /// <summary>
    /// Method: Get UCB Revision
    /// </summary>
    public RevisionResult? GetUCBRevision(bool directRequest = false)
    {
        // Without a direct request, the revision cached by the poll loop is returned. It is null
        // for a MockUCB, or when the last revision reply was null.
        if (directRequest)
        {
            var ucb = deviceService.GetDevice<iUCB>();
            return (RevisionResult?)ucb.SubmitCommand(new Revision());
        }
        else
            return ucbRevision;
    }

    /// <summary>
    /// Method: Get Temperature as string. Returns Degrees in Fahrenheit
    /// </summary>
    public string? GetTemperature()
    {
        // The last non-empty reading kept by the poll loop. No device request is made.
        return temperature;
    }

    /// <summary>
    /// Method: Get Health Status
    /// </summary>
    public HealthStatus GetHealth()
    {
        // Value cached by the poll loop. No device request is made.
        return UCBHealth;
    }

    /// <summary>
    /// Method: Get Motion Sensor
    /// </summary>
    public MotionSensorStatus? GetMotionSensor()
    {
        // Value cached by the poll loop, null until the first status read.
        return ucbMotionSensor;
    }

    /// <summary>
    /// Method: Read All Settings
    /// </summary>
    public string GetAllSettings()
    {
        var ucb = deviceService.GetDevice<iUCB>();
        // A null parameter asks for every setting at once. The raw reply text is returned.
        return ucb.SubmitCommand(new Read(null)).Response;
    }

    /// <summary>
    /// Method: Read Setting Element
    /// </summary>
    public string GetSettingElement(string parameter)
    {
        var ucb = deviceService.GetDevice<iUCB>();
        // The reply is read without a null check.
        return ucb.SubmitCommand(new Read(parameter)).Response;
    }

    /// <summary>
    /// Method: Get DEX
    /// </summary>
    public string GetDex()
    {
        var ucb = deviceService.GetDevice<iUCB>();
        // The reply is read without a null check.
        return ucb.SubmitCommand(new Dex()).Response;
    }

    /// <summary>
    /// Method: Enable Door Detection
    /// </summary>
    public void EnableDoorDetection()
    {
        // Enable door detection
        if (!DoorStateEnable)
            DoorStateEnable = true;
    }

    /// <summary>
    /// Method: Get the Merchant 3-digit selection number
    /// </summary>
    public int GetMerchantSelection(int slot)
    {
        int returnValue = 0;

        try
        {
            // The table is filled only when it is missing or empty, so a table assigned by a
            // caller is kept.
            if (MerchantTranslationIDs == null || !MerchantTranslationIDs.Any())
            {
                MerchantTranslationIDs = new Dictionary<int, int>
                {
                   { 110, 101 },{ 111, 102 },{ 112, 103 },{ 113, 104 },{ 114, 105 },{ 115, 106 },{ 116, 107 },{ 117, 108 },{ 118, 109 },{ 119, 110 },{ 210, 111 },{ 211, 112 },
                   { 120, 201 },{ 121, 202 },{ 122, 203 },{ 123, 204 },{ 124, 205 },{ 125, 206 },{ 126, 207 },{ 127, 208 },{ 128, 209 },{ 129, 210 },{ 220, 211 },{ 221, 212 },
                   { 130, 301 },{ 131, 302 },{ 132, 303 },{ 133, 304 },{ 134, 305 },{ 135, 306 },{ 136, 307 },{ 137, 308 },{ 138, 309 },{ 139, 310 },{ 230, 311 },{ 231, 312 },
                   { 140, 401 },{ 141, 402 },{ 142, 403 },{ 143, 404 },{ 144, 405 },{ 145, 406 },{ 146, 407 },{ 147, 408 },{ 148, 409 },{ 149, 410 },{ 240, 411 },{ 241, 412 },
                   { 150, 501 },{ 151, 502 },{ 152, 503 },{ 153, 504 },{ 154, 505 },{ 155, 506 },{ 156, 507 },{ 157, 508 },{ 158, 509 },{ 159, 510 },{ 250, 511 },{ 251, 512 },
                   { 160, 601 },{ 161, 602 },{ 162, 603 },{ 163, 604 },{ 164, 605 },{ 165, 606 },{ 166, 607 },{ 167, 608 },{ 168, 609 },{ 169, 610 },{ 260, 611 },{ 261, 612 },
                   { 170, 701 },{ 171, 702 },{ 172, 703 },{ 173, 704 },{ 174, 705 },{ 175, 706 },{ 176, 707 },{ 177, 708 },{ 178, 709 },{ 179, 710 },{ 270, 711 },{ 271, 712 },
                };
            }

            // Examples from the table: slot 115 gives 106, slot 210 gives 111, and a slot not in
            // the table gives 0.
            returnValue = MerchantTranslationIDs.GetValueOrDefault(slot);
        }
        catch (Exception ex)
        {
            // On an exception, the method logs it and returns 0.
            logger.Error(ex, $"Unable to convert selection number {slot} to Merchant selection number");
        }

        return returnValue;
    }

    #endregion
}
