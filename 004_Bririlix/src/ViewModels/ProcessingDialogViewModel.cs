/*
 * Holds the state of a processing dialog: an upper-cased message, an optional cancel button, an
 * optional progress bar, and a switch between vend and normal layouts. Each SetDialog call resets
 * every flag, so the dialog shows only what the latest call asks for. Cancel disables its own
 * button and broadcasts a cancel request for import/export through the weak-reference messenger
 * instead of calling a handler directly.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Input;
using Bririlix.Models;

namespace Bririlix.ViewModels
{
    public partial class ProcessingDialogViewModel : ObservableObject, iViewModel
    {
        #region Variables
        [ObservableProperty]
        private string message;

        [ObservableProperty]
        private bool cancelButtonVisible;

        [ObservableProperty]
        private bool cancelButtonEnabled;

        [ObservableProperty]
        private bool progressBarVisible;

        [ObservableProperty]
        private double progressValue;

        [ObservableProperty]
        private bool vendModeVisible;

        [ObservableProperty]
        private bool normalModeVisible;
        #endregion
        #region Properties
        public ICommand CancelCommand { get; private set; }
        #endregion

        /// <summary>
        /// Starts with the cancel button and progress bar hidden. The two mode flags keep their
        /// default of false until SetDialog sets one of them.
        /// </summary>
        public ProcessingDialogViewModel()
        {
            this.CancelButtonVisible = false;
            this.CancelButtonEnabled = false;
            this.ProgressBarVisible = false;
            CancelCommand = new RelayCommand(Cancel);
        }
        public void LoadContent()
        {
        }

        public void UnloadContent()
        {
            Message = string.Empty;
        }

        /// <summary>
        /// Uses the layout without a progress bar: it hides the bar and resets its value to zero.
        /// Vend mode and normal mode are always opposite. A null msg would throw on ToUpper.
        /// </summary>
        public void SetDialog(string msg, bool showCancel = false, bool showVending = false)
        {
            Message = msg.ToUpper();
            CancelButtonVisible = showCancel;
            CancelButtonEnabled = showCancel;
            this.ProgressBarVisible = false;
            ProgressValue = 0;
            this.VendModeVisible = showVending;
            this.NormalModeVisible = !showVending;
        }

        /// <summary>
        /// Always shows the progress bar and limits the value to the range 0–100, e.g. 150 shows as
        /// 100 and -5 as 0.
        /// </summary>
        public void SetDialog(string msg, double progress, bool showCancel = false, bool showVending = false)
        {
            Message = msg.ToUpper();
            CancelButtonVisible = showCancel;
            CancelButtonEnabled = showCancel;
            this.ProgressBarVisible = true;
            this.VendModeVisible = showVending;
            this.NormalModeVisible = !showVending;
            if (progress > 100)
                ProgressValue = 100f;
            else if (progress < 0)
                ProgressValue = 0f;
            else
                ProgressValue = progress;
        }

        #region Private Methods
        private void Cancel()
        {
            // Disables the button before sending so that further presses cannot send repeat cancel
            // messages; it stays disabled until the next SetDialog call.
            this.CancelButtonEnabled = false;
            WeakReferenceMessenger.Default.Send(new ImportExportMessage
            {
                Operation = ImportExportOperation.CANCEL
            });
        }
        #endregion
    }
}
