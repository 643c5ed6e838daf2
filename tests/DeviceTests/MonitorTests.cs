/*
 * Exercises the board monitor service end to end against the board simulator. The Board fixture
 * points UCB_PORT at the simulator's pty, creates and starts the board device, then starts the
 * monitor on top of the DeviceService. It waits until the monitor reports Available. MonitorTests
 * shares one Board across its tests and zeroes the credit before each one. The tests send inputs
 * through Simulator.Send and poll with WaitFor for the monitor's events, queue and properties,
 * since these change on the monitor's own polling thread. PollErrorTests and BoardLossTests build
 * their own devices to cover failing polls and a board that disappears.
 */
using Bririlix.Configuration;
using DeviceService.Devices;
using UCBMonitorService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The kiosk's join: DeviceService + UCB.Factory (UCB_PORT) + UCBMonitorService, against the
/// board simulator.
/// </summary>
public sealed class Board : IDisposable
{
    /// <summary>
    /// Property initializers run before the constructor body, so the simulator and its Port already
    /// exist when UCB_PORT is set.
    /// </summary>
    public Simulator Sim { get; } = new Simulator();
    public DeviceService.DeviceService Devices { get; } = new DeviceService.DeviceService();
    public iUCBMonitorService Monitor { get; }

    public Board()
    {
        // Set before UCB.Factory is called, so the board device is created against the simulator's
        // pty rather than a real port.
        Environment.SetEnvironmentVariable("UCB_PORT", Sim.Port);
        Devices.AddDevice(UCB.Factory());
        Devices.StartAll();
        // The monitor is built on the already started DeviceService, from which it gets the board
        // device.
        Monitor = new UCBMonitorService.UCBMonitorService(Devices, new BririlixConfiguration());
        Monitor.Start();
        // A failure here fails construction of the fixture, and with it every test that uses the
        // fixture.
        Assert.True(WaitFor(() => Monitor.Available, 20000), "monitor did not start");
    }

    /// <summary>
    /// Checks the condition every 50 ms until it holds or the deadline passes, then returns one
    /// last evaluation, so a condition that becomes true at the deadline still counts; the 5000 ms
    /// default allows about 100 checks.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition() && DateTime.Now < end)
            Thread.Sleep(50);
        return condition();
    }

    public void Dispose()
    {
        // Shuts down in the reverse order of construction: monitor, devices, then simulator.
        Monitor.Stop();
        Devices.StopAll();
        Sim.Dispose();
    }
}

public class MonitorTests : IClassFixture<Board>
{
    private readonly Board board;
    private iUCBMonitorService Monitor => board.Monitor;

    public MonitorTests(Board board)
    {
        this.board = board;
        // The fixture is shared, so credit left by an earlier test is escrowed back, and each test
        // waits until the monitor's next poll reads zero.
        Monitor.Escrow();
        Assert.True(Board.WaitFor(() => Monitor.Credit == 0));
    }

    [Fact]
    public void StartReadsRevisionAndStatus()
    {
        Assert.IsType<VEUCB>(board.Devices.GetDevice<iUCB>());
        // The revision joins the firmware release with the simulator's board id in parentheses.
        Assert.Equal("135 (SIM-UCB-01)", Monitor.Revision);
        Assert.Equal("135", Monitor.GetUCBRevision(true).FirmwareRelease);
        // The temperature arrives through the monitor's polling, so it is waited for rather than
        // read once.
        Assert.True(Board.WaitFor(() => Monitor.GetTemperature() == "38"));
        Assert.Equal(HealthStatus.OK, Monitor.GetHealth());
        Assert.Equal(MotionSensorStatus.ENABLED, Monitor.GetMotionSensor());
        Assert.Equal("SELECT ___", Monitor.Display);
    }

    [Fact]
    public void CreditAndDoorRaiseEvents()
    {
        var credits = new List<decimal>();
        int opened = 0, closed = 0;
        // The lock is needed because the event fires on the monitor's thread while WaitFor reads
        // the list on the test thread.
        Monitor.CreditChanged += (s, c) => { lock (credits) credits.Add(c); };
        Monitor.DoorOpened += (s, e) => opened++;
        Monitor.DoorClosed += (s, e) => closed++;

        Assert.Equal("OK", board.Sim.Send("coin 25"));
        Assert.True(Board.WaitFor(() => { lock (credits) return credits.Contains(0.25M); }));
        // The same coin also reaches EventsQueue, with its parameter in cents (25), while
        // CreditChanged reports dollars (0.25).
        Assert.True(Board.WaitFor(() => Monitor.EventsQueue.Any(e => e.Event == UCBEventTypes.EVENT_COIN_IN_TUBE && e.Parameter == 25)));

        // Door events are checked only after detection is enabled and the monitor reports
        // DoorStateReady.
        Monitor.EnableDoorDetection();
        Assert.True(Board.WaitFor(() => Monitor.DoorStateReady));
        board.Sim.Send("door open");
        Assert.True(Board.WaitFor(() => opened == 1 && Monitor.DoorOpen));
        board.Sim.Send("door close");
        Assert.True(Board.WaitFor(() => closed == 1 && !Monitor.DoorOpen));
    }

    [Fact]
    public void SellNeedsCreditAndLowersIt()
    {
        // With zero credit the sale is refused and the credit it reports stays 0.
        var tooLittle = Monitor.Sell(101);
        Assert.Equal(UCBMachineStatus.SELECTION_ISUFFICIENT_FUNDS, tooLittle.Status);
        Assert.Equal(0M, tooLittle.Credit);

        Monitor.SetMultiVend(true);
        board.Sim.Send("bill 200");
        var sold = Monitor.Sell(101);
        Assert.Equal(UCBMachineStatus.SELECTION_OK, sold.Status);
        // The $2.00 bill minus selection 101 leaves 0.75, so on the simulator 101 costs 1.25, and
        // that credit stays on the board for the next sale.
        Assert.Equal(0.75M, sold.Credit);

        // A given price goes to the board in cents, whatever the caller's decimal scale.
        sold = Monitor.Sell(102, 0.50M);
        Assert.Equal(UCBMachineStatus.SELECTION_OK, sold.Status);
        // 0.75 minus the given 0.50 leaves 0.25.
        Assert.Equal(0.25M, Monitor.Credit);
        Assert.Equal(UCBMachineStatus.SELECTION_NOT_AVAILABLE, Monitor.Sell(999).Status);
    }

    [Fact]
    public void PricesSettingsAndDexReadBack()
    {
        // SetPrice takes cents: 175 reads back as 1.75.
        Monitor.SetPrice("103", 175);
        Assert.Equal(1.75M, Monitor.GetAllPrices()["103"]);
        Assert.Equal(1.75M, Monitor.GetPrice("103").Amount);

        Monitor.ChangeSetting("td.disable.2", "3,15,30,12");
        Monitor.ChangeSetting("selLockout.0", "101;102");
        // GetSettingElement returns CRLF-separated "name;value" lines for the prefix; indexes 5
        // and 1 follow the simulator's order of settings.
        var lockouts = Monitor.GetSettingElement("td.").Split("\r\n");
        Assert.Equal("td.disable.2;3,15,30,12", lockouts[5]);
        Assert.Equal("selLockout.0;101;102", Monitor.GetSettingElement("selLock").Split("\r\n")[1]);

        var dex = Monitor.GetDex();
        Assert.StartsWith("DXS*", dex);
        Assert.Contains("ID1*SIM-UCB-01*", dex);
        // The DEX report carries the board id in ID1 and the price just set, in cents, in PA1.
        Assert.Contains("PA1*103*175", dex);
    }

    [Fact]
    public void RemotePriceChangeRaisesPricesChanged()
    {
        int changed = 0;
        Monitor.UCBPricesChanged += (s, e) => changed++;
        Monitor.ResetPriceChangeEvent();

        Assert.Equal("OK", board.Sim.Send("price 104 180"));
        // The remote price is given in cents; 180 reads back as 1.80.
        Assert.True(Board.WaitFor(() => changed == 1 && Monitor.PriceChangeReady));
        Assert.Equal(1.80M, Monitor.GetAllPrices()["104"]);

        // A batch with fewer price changes than the batch before it still raises the event.
        Monitor.DisableMonitor();
        // With polling off, waiting more than one poll interval lets 105 and 106 change together
        // as one batch of two; 104 then arrives alone as a smaller batch.
        Thread.Sleep(1500);
        board.Sim.Send("price 105 190");
        board.Sim.Send("price 106 200");
        Monitor.EnableMonitor();
        Assert.True(Board.WaitFor(() => changed == 2));
        board.Sim.Send("price 104 185");
        Assert.True(Board.WaitFor(() => changed == 3));
    }
}

public class PollErrorTests
{
    /// <summary>
    /// A board whose status read fails with an error on every poll.
    /// </summary>
    private sealed class FailingUCB : VEUCB, iUCB
    {
        public int Polls;

        public FailingUCB(string port) : base(port) { }

        /// <summary>
        /// The hiding new method takes effect because the class re-declares iUCB, so calls made
        /// through the interface reach it; only Status commands throw.
        /// </summary>
        public new iUCBResponse SubmitCommand(iUCBCommand command) =>
            command is DeviceService.Devices.Status ? throw new InvalidOperationException("poll " + ++Polls) : base.SubmitCommand(command);
    }

    [Fact]
    public void APollThatThrowsStillWaitsThePollingInterval()
    {
        using var sim = new Simulator();
        var devices = new DeviceService.DeviceService();
        var ucb = new FailingUCB(sim.Port);
        devices.AddDevice(ucb);
        devices.StartAll();
        var monitor = new UCBMonitorService.UCBMonitorService(devices, new BririlixConfiguration());
        monitor.Start();

        // Waits for the first failing poll and then allows two more seconds; 1 to 5 polls shows
        // that the failing poll is retried at the polling interval rather than in a tight loop.
        Assert.True(Board.WaitFor(() => ucb.Polls > 0, 20000));
        Thread.Sleep(2000);
        monitor.Stop();
        devices.StopAll();
        Assert.InRange(ucb.Polls, 1, 5);
    }
}

public class BoardLossTests
{
    [Fact]
    public void CommandsTimeOutWhenTheBoardIsGone()
    {
        // This test makes its own Board, so stopping its simulator leaves the shared MonitorTests
        // fixture untouched.
        using var board = new Board();
        // Stopping kills the simulator and socat, so the pty behind UCB_PORT goes away.
        board.Sim.Stop();
        var watch = System.Diagnostics.Stopwatch.StartNew();

        // Each call must give up and return null or an empty value, not throw; the stopwatch
        // bounds all of them together to under 20 s.
        Assert.Null(board.Monitor.GetPrice("101"));
        Assert.Null(board.Monitor.Sell(101));
        Assert.Equal(string.Empty, board.Monitor.GetSettingElement("asset"));
        Assert.Empty(board.Monitor.GetAllPrices());
        var ucb = board.Devices.GetDevice<iUCB>();
        Assert.False(ucb.Status());
        Assert.False(ucb.Available);
        Assert.True(watch.ElapsedMilliseconds < 20000);
    }
}
