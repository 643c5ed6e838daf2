/*
 * Wraps one cart entry for data binding. The constructor copies the product, quantity and scanned
 * barcode from a cart item, takes slot numbers as a separate argument, and exposes a
 * product-selection command.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bririlix.Database;

namespace Bririlix.Models
{
    public partial class CartItemViewModel : ObservableObject
    {
        [ObservableProperty]
        private Product product;

        [ObservableProperty]
        private int quantity;

        [ObservableProperty]
        private string scannedBarcode;

        [ObservableProperty]
        private Dictionary<int, int> slotNumbers;

        public ICommand SelectProductCommand { get; private set; }

        public CartItemViewModel(ShoppingCartItemModel item, Dictionary<int, int> slotNums)
        {
            Product = item.Product;
            Quantity = item.Quantity;
            ScannedBarcode = item.ScannedBarcode;
            // The slot map comes from the slotNums argument rather than from the item, so the
            // caller decides which map this view model shows.
            SlotNumbers = slotNums;

            SelectProductCommand = new RelayCommand(SelectProduct);
        }

        private void SelectProduct()
        {
        }
    }
}
