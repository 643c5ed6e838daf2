/*
 * Holds the view-bound state for comparing a slot's current planogram selection with a pending
 * one: text, images, layout sizes and flags that a view reads through observable properties.
 * Callers assign CurrentSelection and PendingSelection, then call Fillable to refresh the par
 * text, the fill-date text and whether the fill column shows. Accept or Reject records a decision.
 * SetPrice and PriceChangeCommand handle price edits, using GetLocation to turn a slot number into
 * machine, row and column. Fill stamps the fill date in the database and on the in-memory slot,
 * then broadcasts a ParRefillMessage.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Services;
using Bririlix.ViewModels;

namespace Bririlix.Models
{
    public partial class SelectionModel : ObservableObject, iViewModel
    {
		[ObservableProperty]
		private PlanogramSlot currentSelection;

		[ObservableProperty]
		private Product currentProduct;

		[ObservableProperty]
		private Bitmap currentProductImage;

		[ObservableProperty]
        private bool currentImageAvailable;

		[ObservableProperty]
		private bool displayCurrentProductName;

        [ObservableProperty]
        private bool fillVisible;

        [ObservableProperty]
        private GridLength parColumnWidth;

		[ObservableProperty]
        private string currentSelectionID;

        [ObservableProperty]
        private string currentSelectionPrice;

		[ObservableProperty]
		private string currentSelectionParFillText;

		[ObservableProperty]
		private string currentSelectionParText;

        [ObservableProperty]
		private PlanogramSlot pendingSelection;

		[ObservableProperty]
		private Product pendingProduct;

		[ObservableProperty]
		private Bitmap pendingProductImage;

		[ObservableProperty]
		private bool pendingImageAvailable;

		[ObservableProperty]
		private bool displayPendingProductName;

        [ObservableProperty]
        private string pendingSelectionID;

        [ObservableProperty]
        private string pendingSelectionPrice;

		[ObservableProperty]
		private string pendingSelectionParText;

		[ObservableProperty]
		private bool accepted;

		[ObservableProperty]
		private int toFillValue;

		[ObservableProperty]
		private string fillText;

		[ObservableProperty]
        private string filledText;

        [ObservableProperty]
        private string filledDateText;

        [ObservableProperty]
        private bool selectionOnlyEnabled;

        [ObservableProperty]
        private bool priceChanged;

        [ObservableProperty]
        private GridLength setPriceRowSpan;

        [ObservableProperty]
        private int setPriceColumnSpan;

        private iLanguageService languageService;
        /// <summary>
        /// Prefix for the par-fill label; it is joined with a count, as in "To Fill 3".
        /// </summary>
        private string toFillText = "To Fill";

		private PriceChangeDialogViewModel pcvm;

        public ICommand PriceChangeCommand { get; private set; }

        public SelectionModel(iLanguageService lngSvc)
        {
            languageService = lngSvc;
            PriceChangeCommand = new RelayCommand(ChangePrice);
            Accepted = false;
			toFillText = "To Fill";
            FillText = "Fill";
            // A zero star width hides the par column until Fillable finds something to fill.
            ParColumnWidth = new GridLength(0, GridUnitType.Star);
            FillVisible = false;
            CurrentSelectionParFillText = toFillText + " 0";
            PriceChanged = false;
            SetPriceColumnSpan = 2;
            SetPriceRowSpan = new GridLength(1, GridUnitType.Star);
        }

		/// <summary>
		/// Checks to see of we may need to fill this selection. 
		/// </summary>
		/// <returns>
		/// True: Fill needed.
		/// False: No fill needed.
		/// </returns>
		public bool Fillable()
        {
            bool retVal = false;
            // These resets run on every call, so a slot with no par or nothing to fill never keeps
            // the previous slot's fill state.
            ToFillValue = 0;
            ParColumnWidth = new GridLength(0, GridUnitType.Star);
			FillVisible = false;

			// Update par.
			var curParStr = CurrentSelection == null ? "N/A" : CurrentSelection.Par.ToString();
			var pendParStr = PendingSelection == null ? "N/A" : PendingSelection.Par.ToString();

			CurrentSelectionParText = "PAR: " + curParStr;
			PendingSelectionParText = "PAR: " + pendParStr;
			CurrentSelectionParFillText = toFillText + " 0";
			FilledText = "Date Filled";
            // FillDate is formatted with the current culture's short date and time and is not
            // converted, so a value written by Fill appears in UTC.
            FilledDateText = CurrentSelection == null ? "N/A" : CurrentSelection.FillDate.ToShortDateString() + " " + CurrentSelection.FillDate.ToShortTimeString();

            // A null selection makes the comparison false, so a missing slot and a par of zero
            // both skip the inventory check and return false.
            if (CurrentSelection?.Par > 0)
			{
				ToFillValue = CurrentSelection.CheckInventory(false).ToFillValue;
				if(ToFillValue > 0)
				{
					FillVisible = true;
					ParColumnWidth = new GridLength(1, GridUnitType.Star);
					retVal = true;

					// Only the label is capped at par: with par 8 and ToFillValue 12 it reads "To
					// Fill 8", while ToFillValue stays 12; with ToFillValue 5 it reads "To Fill
					// 5".
					if(ToFillValue > CurrentSelection.Par)
					{
						CurrentSelectionParFillText = $"{toFillText} {CurrentSelection.Par}";
					}
					else
					{
						CurrentSelectionParFillText = $"{toFillText} {ToFillValue}";
					}
				}
			}
            return retVal;
        }

        public void SetPrice(decimal price)
        {
            // Without a product the price is ignored and PriceChanged keeps its old value.
            if(CurrentProduct != null) 
            {
                CurrentProduct.Price = price;
                // The "c" format uses the current culture's currency symbol and decimals.
                CurrentSelectionPrice = "PRICE: " + price.ToString("c");
                PriceChanged = true;
            }
        }

        public void SetSelectionOnly(bool state)
        {
            SelectionOnlyEnabled = state;
            // Selection-only mode gives the set-price control two star rows and one column,
            // instead of one row and two columns.
            SetPriceRowSpan = SelectionOnlyEnabled ? new GridLength(2, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
            SetPriceColumnSpan = SelectionOnlyEnabled ? 1 : 2;
        }

        private void ChangePrice()
        {
			// Only slot numbers above 100 can be turned into a machine row, so other slots, and a
			// tile with no selection or no product, get an error message instead of the dialog.
			if (CurrentSelection?.SlotNum > 100 && CurrentProduct != null)
            {
                MachineRowCol location = GetLocation();
				// The dialog view model is resolved from the app's service container on each call
				// and kept in pcvm.
				pcvm = App.Current.IoC.GetService<PriceChangeDialogViewModel>();
				ViewModelExtension.ShowDialog(this, pcvm, 120000);
                // The dialog receives the raw slot number, the row from GetLocation and the
                // product's current price.
                pcvm.SetDialog(CurrentSelection.SlotNum, location.Row, CurrentProduct.Price);
            } else
            {
				ViewModelExtension.ShowDialog(this, "Unable to set price." + Environment.NewLine + "There was an issue looking up the selection.", 3000, MessageIcon.Error, null, null);
			}
		}

        public MachineRowCol GetLocation()
        {
			MachineRowCol loc = new MachineRowCol();

			// Slots at 100 or below return a MachineRowCol with default field values.
			if (CurrentSelection.SlotNum > 100)
			{
				loc.Machine = 1;
				// Tracing slot 123 gives column 3, row 2, machine 1. Tracing slot 235 gives column
				// 5 and row 13, and the loop then moves it to machine 2, row 3.
				loc.Column = CurrentSelection.SlotNum % 10;
				loc.Row = CurrentSelection.SlotNum / 10 - 10;

				if (loc.Row > 10)
				{
					while (loc.Row > 10)
					{
						loc.Machine++;
						loc.Row = loc.Row - 10;

						if (loc.Row < 0)
							break;
					}
				}
			}
            return loc;
		}

        public void Accept()
        {
            // With no pending slot the current one is kept, but Accepted is still set to true.
            if(PendingSelection != null)
				CurrentSelection = PendingSelection;

            Accepted = true;
        }

        public void Reject()
        {
            // Accepted marks that a decision was made, not which one; dropping the pending slot
            // keeps the current one when the changes are saved.
            PendingSelection = null;
            Accepted = true;
        }

        private async void DoFill()
        {
			// Waits half a second before writing the fill date.
			await Task.Delay(500);
			Fill();
		}

        public void Fill()
        {
			// A new context is opened for each fill and disposed once the save completes.
			using (EFDBContext db = new EFDBContext())
			{
				// Every row with a matching Id gets the new date; if none match, SaveChanges
				// writes nothing, yet the in-memory slot below is still updated.
				db.PlanogramSlots.Where(x => x.Id == CurrentSelection.Id).ToList().ForEach(x =>
				{
					x.FillDate = DateTime.UtcNow;
				});

				db.SaveChanges();
			}

            // DateTime.UtcNow is read a second time here, so this value can differ slightly from
            // the one saved to the database.
            CurrentSelection.FillDate = DateTime.UtcNow;
			// The message carries no data; it only tells listeners that a refill happened.
			WeakReferenceMessenger.Default.Send(new ParRefillMessage());
		}

        /// <summary>
        /// No setup or teardown runs when the model is loaded or unloaded.
        /// </summary>
        public void LoadContent()
        {
        }

        public void UnloadContent()
        {
        }
    }
}
