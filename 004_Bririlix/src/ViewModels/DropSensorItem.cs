/*
 * Represents one selectable drop sensor entry: it holds a mode number, a label and the brush for
 * its indicator circle. Mode 0 shows dark gray and any other mode shows white. Its command passes
 * the item to the DropSensorViewModel taken from the app's service container, and Reset puts back
 * the constructor's mode and color.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceService;
using DeviceService.DataClasses;
using Microsoft.Extensions.DependencyInjection;
using MiddlewareService;
using System.Windows.Input;

namespace Bririlix.ViewModels
{
    #region DROP SENSOR ITEMS
    public partial class DropSensorItem : ObservableObject
    {
        #region PROPERTIES
        /// <summary>
        /// The generated DropSensorMode property raises change notifications, so bound views update
        /// when Reset writes to it.
        /// </summary>
        [ObservableProperty]
        private int dropSensorMode;
        [ObservableProperty]
        private string selection;
        [ObservableProperty]
        private IBrush circleColor;
        public ICommand ChangeModeCommand { get; private set; }
        /// <summary>
        /// This is the mode given to the constructor, kept so Reset can restore it.
        /// </summary>
        public int OriginalState { get; private set; }
        #endregion
        #region CONSTRUCTOR
        public DropSensorItem(int mode, string sel)
        {
            ChangeModeCommand = new RelayCommand(ChangeMode);
            OriginalState = mode;
            DropSensorMode = mode;
            Selection = sel;
            if (mode == 0)
            {
                CircleColor = App.DarkGray;
            }
            else
            {
                CircleColor = new SolidColorBrush(Avalonia.Media.Colors.White, 1.0);
            }
        }
        #endregion
        #region FUNCTIONS
        /// <summary>
        /// This changes only the brush, so color and mode can disagree until Reset runs.
        /// </summary>
        public void SetColor(IBrush color)
        {
            CircleColor = color;
        }
        public void Reset()
        {
            DropSensorMode = OriginalState;
            if (DropSensorMode == 0)
            {
                CircleColor = App.DarkGray;
            }
            else
            {
                CircleColor = new SolidColorBrush(Avalonia.Media.Colors.White, 1.0);
            }
        }
        #endregion
        #region COMMANDS
        /// <summary>
        /// This leaves DropSensorMode unchanged and lets the view model handle the selection.
        /// </summary>
        private void ChangeMode()
        {
            var viewModel = App.Current.IoC.GetService<DropSensorViewModel>();
            viewModel.SetCurrentSelection(this);
        }
        #endregion
    }
    #endregion
}
