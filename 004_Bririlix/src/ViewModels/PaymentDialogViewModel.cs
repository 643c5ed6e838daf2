/*
 * Backs a payment prompt that shows a grand total, a credit total and the available credit, with
 * cash and card options that can each be hidden. SetDialog loads the amounts and shows exactly one
 * of two layouts, an ADA view or a standard view, and UpdateCredit can later refresh the credit
 * alone. LoadContent fills the localized labels and UnloadContent zeroes the amounts. FundsText is
 * rebuilt by hand wherever AvailableCredit is set, because nothing recomputes it automatically.
 */
using System.Windows.Input;
using Bririlix.Database;
using Bririlix.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bririlix.Services;

namespace Bririlix.ViewModels
{
    public partial class PaymentDialogViewModel : ObservableObject, iViewModel
    {
        #region Properties
        [ObservableProperty]
        private bool standardViewVisible;
        [ObservableProperty]
        private bool aDAViewVisible;
        [ObservableProperty]
        private bool cashIconVisible;
        [ObservableProperty]
        private bool cardIconVisible;
        [ObservableProperty]
        private decimal grandTotalValue;
        [ObservableProperty]
        private decimal creditTotalValue;
        [ObservableProperty]
        private decimal availableCredit;
        [ObservableProperty]
        private string title;
        [ObservableProperty]
        private string cashLabel;
        [ObservableProperty]
        private string cardLabel;
        [ObservableProperty]
        private string cancelText;
        [ObservableProperty]
        private string fundsText;
        public ICommand CancelCommand { get; private set; }

#endregion Properties

        private iLanguageService languageService;

        public PaymentDialogViewModel(iLanguageService lngSvc)
        {
            this.languageService = lngSvc;
            StandardViewVisible = false;
            ADAViewVisible = false;
            CashIconVisible = true;
            CardIconVisible = true;
            CreditTotalValue = 0.00m;
            GrandTotalValue = 0.00m;
            AvailableCredit = 0.00m;
            // Joins the localized credit label with the amount in the current culture's currency
            // format, so 0.00m under en-US gives the label followed by ": $0.00".
            FundsText = (languageService.GetValue(LanguageEntry.CREDIT, false) + ": " + AvailableCredit.ToString("c"));
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Setup the dialog box to receive the total and whether or not the visible payment buttons should be shown.
        /// </summary>
        public void SetDialog(bool cashVisible, bool creditVisible, decimal grandTotal, decimal creditTotal, decimal credit, bool ADAMode)
        {
            CashIconVisible = cashVisible;
            CardIconVisible = creditVisible;
            GrandTotalValue = grandTotal;
            CreditTotalValue = creditTotal;
            AvailableCredit = credit;
            // Both flags are cleared before one is set, so the two views are never visible
            // together.
            ADAViewVisible = false;
            StandardViewVisible = false;

            if (ADAMode)
            {
                ADAViewVisible = true;
            }
            else
            {
                StandardViewVisible = true;
            }

            FundsText = (languageService.GetValue(LanguageEntry.CREDIT, false) + ": " + AvailableCredit.ToString("c"));
        }

        /// <summary>
        /// Updates the available credit displayed in the dialog.
        /// </summary>
        /// <param name="credit">Available credit.</param>
        public void UpdateCredit(decimal credit)
        {
            AvailableCredit = credit;
            FundsText = (languageService.GetValue(LanguageEntry.CREDIT, false) + ": " + AvailableCredit.ToString("c"));
        }

        private void Cancel()
        {
            // Only closes the dialog; the amounts are cleared when UnloadContent runs.
            this.CloseDialog();
        }
        #region iViewModel Methods

        public void LoadContent()
        {
            // The title is a fixed English string, unlike the labels, which come from the language
            // service.
            Title = "Insert cash or use credit card to pay.";
            CashLabel = (languageService.GetValue(LanguageEntry.CASH, false) + ":");
            CardLabel = (languageService.GetValue(LanguageEntry.CARD, false) + ":");
            CancelText = (languageService.GetValue(LanguageEntry.CANCEL, false));
        }
        public void UnloadContent()
        {
            // Clear out the values on exit
            AvailableCredit = 0.00m;
            // Only the amounts are zeroed. FundsText and the visibility flags keep their last
            // values until SetDialog or UpdateCredit overwrites them.
            GrandTotalValue = CreditTotalValue = 0.00m;
        }

        #endregion iViewModel Methods
    }
}
