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
        /// and the board's reply, or TIMEOUT when none came.
        /// </summary>
        private async Task Submit(string name)
        {
            iUCBCommand command = CreateCommand(name, Argument?.Trim() ?? "");
            Log("> " + command.GetCommand());

            iUCB ucb = deviceService.GetDevice<iUCB>();
            iUCBResponse result = await Task.Run(() => ucb.SubmitCommand(command));

            if (result is null || command.TimedOut)
            {
                Log("< TIMEOUT");
            }
            else
            {
                Log("< " + result.Response);
            }
        }

        private static iUCBCommand CreateCommand(string name, string argument)
        {
            switch (name)
            {
                case "Revision": return new Revision();
                case "Status": return new Status();
                case "Events": return new Events();
                case "Funds": return new Funds();
                case "Key": return new Key(argument);
                case "Sels": return new Sels();
                case "Price": return new Price(argument);
                case "ReadSelectionPrices": return new ReadSelectionPrices();
                case "Read": return new Read(argument == "" ? null : argument);
                case "UcbSetting":
                    int eq = argument.IndexOf('=');
                    return eq < 0 ? new UcbSetting(argument, "") : new UcbSetting(argument.Substring(0, eq), argument.Substring(eq + 1));
                case "MaxCredit":
                    int.TryParse(argument, out int maxCredit);
                    return new MaxCredit(maxCredit);
                case "Sell": return new Sell(argument);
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
