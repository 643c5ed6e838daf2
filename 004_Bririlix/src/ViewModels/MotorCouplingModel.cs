/*
 * Holds the display state of one motor-selection tile: its selection text, its coupling value,
 * whether a connector is drawn on its left or right side, and whether a coupled or error indicator
 * shows. The view model creates each tile once while loading and calls SetCoupling on it when the
 * user toggles a pair.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceService;
using LibVLCSharp.Shared;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System.Timers;
using System.Net.Http;
using Bririlix.Configuration;
using Bririlix.Extensions;
using Bririlix.Database;
using UCBMonitorService;

namespace Bririlix.ViewModels
{
    public partial class MotorCouplingModel : ObservableObject
    {
        [ObservableProperty]
        private bool isCoupledVisible;

        [ObservableProperty]
        private bool isErrorVisible;

        [ObservableProperty]
        private bool isLeftConnectVisible;

        [ObservableProperty]
        private bool isRightConnectVisible;

        [ObservableProperty]
        private int couplingValue;

        [ObservableProperty]
        private string selection;

        /// <summary>
        /// The starting value picks the indicator: 0 shows neither indicator, 1 shows the coupled
        /// indicator, and any other value (for example 2 or -1) shows the error indicator.
        /// </summary>
        public MotorCouplingModel(string selection, int mode, bool leftConnect = false, bool RightConnect = false)
        {
            Selection = selection;
            CouplingValue = mode;
            IsLeftConnectVisible = leftConnect;
            IsRightConnectVisible = RightConnect;
            if (CouplingValue == 0)
            {
                IsCoupledVisible = false;
                IsErrorVisible = false;
                return;
            }
            if (CouplingValue == 1)
            {
                IsCoupledVisible = true;
                IsErrorVisible = false;
                return;
            }
            IsCoupledVisible = false;
            IsErrorVisible = true;
        }

        /// <summary>
        /// Takes the right flag before the left one, the reverse of the constructor, so callers
        /// should pass these flags by name.
        /// </summary>
        public void SetCoupling(int value, bool rightConnect = false, bool leftConnect = false)
        {
            CouplingValue = value;
            IsRightConnectVisible = rightConnect;
            IsLeftConnectVisible = leftConnect;
        }
    }
}
