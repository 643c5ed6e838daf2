/*
 * Cart service contract: an observable item list with a change event, adding a product by scanned
 * barcode and optional slot (default 0), removing, totalling and emptying.
 */
using System.Collections.ObjectModel;
using Bririlix.Database;
using Bririlix.Models;
using UCBMonitorService;

namespace Bririlix.Services
{
    public interface iShoppingCartService : iService
    {
        ObservableCollection<ShoppingCartItemModel> ShoppingCart { get; set; }

        event EventHandler CartItemChanged;

        void AddItem(Product product, string scannedBarcode, int slotNum = 0);

        void RemoveItem(Product product);

        ShoppingCartTotal GetShoppingCartTotal();

        void EmptyCart();
    }
}
