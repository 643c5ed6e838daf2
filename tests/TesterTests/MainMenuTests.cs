/*
 * Drives the main menu view model against the board simulator: the constructor points UCB_PORT at
 * the simulator, adds and starts the device, then builds the view model. The tests submit commands
 * and check the transcript kept in Logging.
 */
using DeviceService.Devices;
using SerialPortTester.ViewModels;

/// <summary>
/// The tester's main menu as App joins it: a DeviceService holding UCB.Factory() (UCB_PORT), here on
/// the board simulator.
/// </summary>
public sealed class MainMenuTests : IDisposable
{
    private readonly Simulator sim = new Simulator();
    private readonly DeviceService.DeviceService devices = new DeviceService.DeviceService();
    private readonly MainMenuViewModel vm;

    public MainMenuTests()
    {
        // Set before UCB.Factory() runs, so the port is already in place when the device is
        // created.
        Environment.SetEnvironmentVariable("UCB_PORT", sim.Port);
        devices.AddDevice(UCB.Factory());
        devices.StartAll();
        vm = new MainMenuViewModel(devices);
    }

    [Fact]
    public async Task LogsCommandAndReplyThenTimeOutOnceStopped()
    {
        int scrolls = 0;
        vm.ScrollViewer += (sender, e) => scrolls++;
        // The simulated coin makes the STATUS reply report credit=25.
        sim.Send("coin 25");

        await vm.SubmitCommand.ExecuteAsync("Status");
        Assert.StartsWith("> STATUS" + Environment.NewLine + "< STATUS;door=0;credit=25;", vm.Logging);
        // One submit raises two scroll events, one for the command and one for the reply.
        Assert.Equal(2, scrolls);

        devices.StopAll();
        // With the devices stopped, the reply logged is TIMEOUT.
        await vm.SubmitCommand.ExecuteAsync("Status");
        Assert.EndsWith("> STATUS" + Environment.NewLine + "< TIMEOUT" + Environment.NewLine, vm.Logging);
    }

    [Fact]
    public async Task ArgumentGivesASettingItsNameAndValue()
    {
        vm.Argument = "set.escrow=1";
        await vm.SubmitCommand.ExecuteAsync("UcbSetting");
        // The spaces around the name do not appear in the logged read command.
        vm.Argument = " set.escrow ";
        await vm.SubmitCommand.ExecuteAsync("Read");

        Assert.Contains("> set.escrow=1" + Environment.NewLine + "< OK", vm.Logging);
        Assert.Contains("> read set.escrow" + Environment.NewLine + "< OK\r\nset.escrow;1", vm.Logging);
    }

    public void Dispose()
    {
        // Devices stop before the simulator behind their port is disposed.
        devices.StopAll();
        sim.Dispose();
    }
}
