/*
 * Drives a keypad dialog for setting a new price, built as cents that shift left one digit per
 * key, and passes it on to the planogram view model on submit. LoadContent resets every label and
 * the price. SetDialog then fills in the selection, tray and current price, so it needs to come
 * after LoadContent or its text is overwritten. Keypad input only changes actualPrice and its
 * currency string. Submit accepts only multiples of $0.05: it maps PriceMode to a price level,
 * closes the dialog and then calls SetPrice.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows.Input;
using Bririlix.Extensions;

namespace Bririlix.ViewModels
{
    public partial class PriceChangeDialogViewModel : ObservableObject, iViewModel
    {
        #region Variables
        [ObservableProperty]
        private string setPriceForText;

        /// <summary>
        /// Scope of the price change: 0 is one selection, 1 is the whole tray, 2 is the entire
        /// machine. Submit maps these values to SetPriceLevel.
        /// </summary>
        [ObservableProperty]
        private int priceMode;

        [ObservableProperty]
        private string currentPrice;

        [ObservableProperty]
        private string setSelectionText;

        [ObservableProperty]
        private string setTrayText;

        [ObservableProperty]
        private string setMachineText;

        [ObservableProperty]
        private string clearText;

        [ObservableProperty]
        private string cancelText;

        [ObservableProperty]
        private string submitText;
        #endregion
        #region Fields
        /// <summary>
        /// Selection number passed to SetPrice on submit; the tray number given to SetDialog is
        /// used only in display text.
        /// </summary>
        private int currentSelection;
        /// <summary>
        /// Numeric price being keyed in. CurrentPrice holds its displayed form and must be
        /// refreshed after every change.
        /// </summary>
        private decimal actualPrice;

        ManagePlanogramViewModel mpogVM;
        #endregion
        #region Properties
        public ICommand SetPriceModeCommand { get; private set; }
        public ICommand KeypadEntryCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand SubmitCommand { get; private set; }
        #endregion

        public PriceChangeDialogViewModel()
        {
            SetPriceModeCommand = new RelayCommand<string>(SetPriceMode);
            KeypadEntryCommand = new RelayCommand<string>(KeypadEntry);
            CancelCommand = new RelayCommand(Cancel);
            SubmitCommand = new RelayCommand(Submit);
        }

        public void LoadContent()
        {
            SetDefaults();
        }

        public void UnloadContent()
        {
        }

        public void SetDialog(int selection, int tray, decimal price)
        {
            // The old price appears only in this prompt; editing starts from zero rather than from
            // the current price.
            SetPriceForText = "THE CURRENT PRICE IS " + price.ToString("c") + System.Environment.NewLine + "SET A NEW PRICE FOR";
            currentSelection = selection;
            actualPrice = 0;
            SetSelectionText = $"SELECTION {currentSelection}";
            SetTrayText = $"ALL OF TRAY {tray}";
            CurrentPrice = actualPrice.ToString("c");
        }

        private void SetDefaults()
        {
            SetPriceForText = "SET PRICE";
            PriceMode = 0;
            SetSelectionText = "SELECTION XXX";
            SetTrayText = "ALL OF TRAY X";
            SetMachineText = "ENTIRE MACHINE";
            ClearText = "CLEAR";
            CancelText = "CANCEL";
            SubmitText = "SUBMIT";
            currentSelection = 0;
            actualPrice = 0;
            CurrentPrice = "$0.00";
        }

        /// <summary>
        /// A non-numeric mode falls back to selection mode, while a numeric mode outside 0–2 is
        /// ignored and the current mode stays.
        /// </summary>
        private void SetPriceMode(string mode)
        {
            if (int.TryParse(mode, out int modeInt))
            {
                if (modeInt >= 0 && modeInt <= 2)
                {
                    PriceMode = modeInt;
                }
            }
            else
            {
                PriceMode = 0;
            }
        }

        /// <summary>
        /// Any key other than CLEAR or DELETE is treated as a digit; AddToPrice ignores keys that
        /// do not parse as integers.
        /// </summary>
        private void KeypadEntry(string value)
        {
            switch (value)
            {
                case "CLEAR":
                    Clear();
                    break;
                case "DELETE":
                    Delete();
                    break;
                default:
                    AddToPrice(value);
                    break;
            }
        }

        private void AddToPrice(string number)
        {
            int value;
            bool ok = int.TryParse(number, out value);
            // Have to handle this a bit differently because it's number cents not just an append to another decimal
            if (ok)
            {
                // Shifts the existing amount one place left and adds the digit as cents, e.g. 1.23
                // then "5" gives 12.3 + 0.05 = 12.35.
                if (actualPrice > 0)
                {
                    decimal tempPrice = (actualPrice * 10) + (decimal)value / 100;
                    // Worked overflow case: 9999.99 then "1" gives 99999.91, trim is 9, and the
                    // result becomes 9999.91.
                    if (tempPrice >= 10000.00m)
                    {
                        // Keep the price below 10000.00 by dropping the leading digit that overflows
                        int trim = (int)decimal.Round(tempPrice / 10000, 0, MidpointRounding.ToZero);
                        if (trim > 0)
                        {
                            tempPrice = tempPrice - (trim * 10000);
                        }
                    }

                    actualPrice = decimal.Round(tempPrice, 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // The first digit becomes cents, e.g. "7" gives $0.07. A "0" at zero leaves
                    // the price at zero.
                    actualPrice = (decimal)value / 100;
                }

                CurrentPrice = actualPrice.ToString("c");
            }
        }

        private void Clear()
        {
            actualPrice = 0;
            CurrentPrice = actualPrice.ToString("c");
        }

        /// <summary>
        /// Removes the last cent digit by shifting right and truncating, e.g. 12.35 becomes 1.235
        /// and then 1.23.
        /// </summary>
        private void Delete()
        {
            if (actualPrice > 0)
            {
                decimal tempAmt = actualPrice / 10;
                actualPrice = decimal.Round(tempAmt, 2, MidpointRounding.ToZero);
            }
            else
            {
                actualPrice = 0;
            }
            CurrentPrice = actualPrice.ToString("c");
        }

        private void Cancel()
        {
            this.CloseDialog();
        }

        private void Submit()
        {
            // Only whole multiples of five cents pass, e.g. 1.25 passes and 1.23 does not; a zero
            // price also passes.
            if (actualPrice % .05m == 0)
            {
                SetPriceLevel priceLevel = SetPriceLevel.SELECTION;
                switch (PriceMode)
                {
                    case 1:
                        priceLevel = SetPriceLevel.TRAY;
                        break;
                    case 2:
                        priceLevel = SetPriceLevel.MACHINE;
                        break;
                    default:
                        break;
                }

                mpogVM = App.Current.IoC.GetService<ManagePlanogramViewModel>();
                // The dialog is closed before SetPrice runs, so anything SetPrice shows opens
                // after this dialog has closed.
                this.CloseDialog();
                mpogVM.SetPrice(actualPrice, currentSelection, priceLevel);
            }
            else
            {
                ShowPriceError();
            }
        }

        /// <summary>
        /// Shows the error in the price display for two seconds and then restores it from
        /// actualPrice as it stands at that moment, so digits keyed during the wait are shown.
        /// </summary>
        private async void ShowPriceError()
        {
            CurrentPrice = "!! PRICE MUST BE WITHIN $0.05 !!";
            await System.Threading.Tasks.Task.Delay(2000);
            CurrentPrice = actualPrice.ToString("c");
        }
    }
}
