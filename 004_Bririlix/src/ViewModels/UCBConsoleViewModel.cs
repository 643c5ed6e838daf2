/*
 * Mirrors a UCB device's display text in a console view and forwards keypad presses to the device
 * through the monitor service. LoadContent must run first: it checks the device status and sets
 * UCBAvailable, and that flag gates every key sent by SelectNumber and ToggleMenu. Later display
 * text arrives through the service's DisplayChanged event and is applied to UcbDisplay on the UI
 * thread. ExitConsole switches to the operator menu view.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceService;
using DeviceService.Devices;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows.Input;
using UCBMonitorService;
using Bririlix.Extensions;
using Bririlix.Services;

namespace Bririlix.ViewModels
{
    public partial class UCBConsoleViewModel : ObservableObject, iViewModel
    {
        #region Commands
        public ICommand ConsoleCommand { get; private set; }
        public ICommand ExitConsoleCommand { get; private set; }
        public ICommand ToggleMenuCommand { get; private set; }
        #endregion

        #region Services
        iUCBMonitorService UCBMonitorService;
        iLanguageService languageService;
        iDeviceService deviceService;

        #endregion

        #region Observable Properties
        [ObservableProperty]
        private string ucbDisplay;
        [ObservableProperty]
        private string exitConsoleText;
        [ObservableProperty]
        private string toggleMenuText;

        #endregion

        #region variables

        /// <summary>
        /// Set only in LoadContent, so key commands do nothing until content is loaded, and nothing
        /// while the device reported offline.
        /// </summary>
        bool UCBAvailable;

        #endregion
        #region constructor

        public UCBConsoleViewModel(iUCBMonitorService ucb, iLanguageService lngSvc, iDeviceService devSvc)
        {
            UCBMonitorService = ucb;
            languageService = lngSvc;
            deviceService = devSvc;

            ConsoleCommand = new RelayCommand<string>(SelectNumber);
            ExitConsoleCommand = new RelayCommand(ExitConsole);
            ToggleMenuCommand = new RelayCommand(ToggleMenu);
            UCBMonitorService.DisplayChanged += UCBMonitorService_DisplayChanged;
        }

        /// <summary>
        /// Queues the update on the Avalonia UI dispatcher before touching the bound property,
        /// trimming the text the same way LoadContent does.
        /// </summary>
        private void UCBMonitorService_DisplayChanged(object? sender, string e)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                UcbDisplay = e.Trim();
            });
        }
        #endregion

        #region methods
        public void LoadContent()
        {
            ExitConsoleText = "Exit Console";
            ToggleMenuText = "Toggle Menu";

            //checks device manager for status of UCB
            if (deviceService.GetDevice<iUCB>().Status())
            {
                UCBAvailable = true;
                // Seeds the display from the service's current text instead of waiting for a
                // DisplayChanged event.
                UcbDisplay = UCBMonitorService.Display.Trim();
            }
            else
            {
                UCBAvailable = false;
                // This placeholder stays until a DisplayChanged event overwrites it, because the
                // handler is subscribed regardless of device status.
                UcbDisplay = "Offline";
            }
        }

        public void UnloadContent()
        {
            
        }

        /// <summary>
        /// Sends a numeric character to UCB.
        /// </summary>
        /// <param name="value">the numeric value to send to ucb</param>
        void SelectNumber(string value)
        {
            if (UCBAvailable)
            {
                // The command parameters "star" and "pound" are translated to the "*" and "#"
                // keys. Any other string, such as "7", is sent unchanged.
                if (value.Equals("star"))
                {
                    UCBMonitorService.Key("*");
                }
                else if (value.Equals("pound"))
                {
                    UCBMonitorService.Key("#");
                }
                else
                {
                    UCBMonitorService.Key(value);
                }
            }
        }

        /// <summary>
        /// Toggle the menu
        /// </summary>
        void ToggleMenu()
        {
            if (UCBAvailable)
            {
                // Sends "~" as the menu toggle key, then shows a wait message until the next
                // DisplayChanged event replaces it.
                UCBMonitorService.Key("~");
                UcbDisplay = "Please wait . . .";
            }
        }

        /// <summary>
        /// exits the console and returns to the operator menu
        /// </summary>
        void ExitConsole()
        {
            // Resolves the operator menu view model from the application's service container and
            // hands it to ChangeView.
            this.ChangeView(App.Current.IoC.GetService<OperatorMenuViewModel>());
        }

        #endregion
    }
}
