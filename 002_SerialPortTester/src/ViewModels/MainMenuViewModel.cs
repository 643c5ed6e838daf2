using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceService;
using DeviceService.Devices;
using NLog;

namespace SerialPortTester.ViewModels
{
    public partial class MainMenuViewModel : ObservableObject
    {
        private static readonly Logger logger = LogManager.GetLogger("SerialPortTester");

        private iDeviceService deviceService;

        /// <summary>
        /// Raised after each line added to the log, so the view can scroll to it.
        /// </summary>
        public event EventHandler ScrollViewer;

        public ICommand StartCommand { get; private set; }
        public ICommand StopCommand { get; private set; }
        public IAsyncRelayCommand<string> SubmitCommand { get; private set; }

        [ObservableProperty] private string _logging = "";
        /// <summary>
        /// The argument of the next command: a keypad key, a setting name (name=value to write
        /// one), a selection or a number.
        /// </summary>
        [ObservableProperty] private string _argument = "";
        /// <summary>
        /// 1 while the device service runs; App starts it before this view model exists.
        /// </summary>
        [ObservableProperty] private int _deviceRunning = 1;

        public MainMenuViewModel(iDeviceService devSvc)
        {
            deviceService = devSvc;

            StartCommand = new RelayCommand(Start);
            StopCommand = new RelayCommand(Stop);
            // Several commands may be under way at once; the device serialises them.
            SubmitCommand = new AsyncRelayCommand<string>(Submit, AsyncRelayCommandOptions.AllowConcurrentExecutions);
        }

        private void Start()
        {
            App.Current.StartDeviceService();
            DeviceRunning = 1;
            Log("Device service started");
        }

        private void Stop()
        {
            App.Current.StopDeviceService();
            DeviceRunning = 0;
            Log("Device service stopped");
        }

        /// <summary>
        /// Submits one board command to the registered UCB off the UI thread and logs the command
        /// and the board's reply, or TIMEOUT when none came in time.
        /// </summary>
        private async Task Submit(string name)
        {
            iUCBCommand command = CreateCommand(name);
            // "name=value" gives a setting its two arguments; any other text is the one argument.
            command.SetParams((Argument ?? "").Trim().Split('=', 2));
            Log("> " + command.GetCommand());

            iUCB ucb = deviceService.GetDevice<iUCB>();
            iUCBResponse result = await Task.Run(() => ucb.SubmitCommand(command));

            if (command.TimedOut)
            {
                Log("< TIMEOUT");
            }
            else
            {
                // A typed command gives no result for a reply it can't read (e.g. ERR).
                Log("< " + (result?.Response ?? "UNREADABLE REPLY"));
            }
        }

        /// <summary>
        /// The command named by a main menu button; its argument is set afterwards by SetParams.
        /// </summary>
        private static iUCBCommand CreateCommand(string name)
        {
            switch (name)
            {
                case "Revision": return new Revision();
                case "Status": return new Status();
                case "Events": return new Events();
                case "Funds": return new Funds();
                case "Key": return new Key("");
                case "Sels": return new Sels();
                case "Price": return new Price("");
                case "ReadSelectionPrices": return new ReadSelectionPrices();
                case "Read": return new Read(null);
                case "UcbSetting": return new UcbSetting("", "");
                case "MaxCredit": return new MaxCredit(0);
                case "Sell": return new Sell("");
                case "Escrow": return new Escrow();
                case "Dex": return new Dex();
                default: return null;
            }
        }

        private void Log(string line)
        {
            logger.Info(line);
            Logging += line + Environment.NewLine;
            ScrollViewer?.Invoke(this, EventArgs.Empty);
        }
    }
}
