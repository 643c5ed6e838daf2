/*
 * Keeps the cart in memory as an observable collection with one entry per product code. Each entry
 * holds a quantity and a map from unit position (1 to Quantity) to the slot that unit vends from.
 * AddItem and RemoveItem change the quantity one unit at a time and keep that map in step.
 * GetShoppingCartTotal derives money totals from the entries. Stop and EmptyCart both clear the
 * cart.
 */
using System.Collections.ObjectModel;
using NLog;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Models;
using UCBMonitorService;

namespace Bririlix.Services
{
    public class ShoppingCartService : iShoppingCartService, iService
    {
        private const string SERVICE_NAME = "ShoppingCartService";

        private static readonly Logger logger = LogManager.GetLogger("VENTURE");

        #region Public Properties

        /// <summary>
        /// The methods below change each entry's Quantity and SlotNumbers in place rather than
        /// replacing the entry.
        /// </summary>
        public ObservableCollection<ShoppingCartItemModel> ShoppingCart { get; set; }

        #endregion Public Properties

        #region Public Methods & Constructors

        public ShoppingCartService()
        {
            ShoppingCart = new ObservableCollection<ShoppingCartItemModel>();
        }

        /// <summary>
        /// Start service
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// Stops service
        /// </summary>
        public void Stop()
        {
            // Discards the cart the same way EmptyCart does, but without logging.
            ShoppingCart.Clear();
        }

        public void AddItem(Product product, string scannedBarcode, int slotNum = 0)
        {
            // A null product is logged and ignored, leaving the cart unchanged and raising no
            // event.
            if (product == null)
            {
                logger.Error("ShoppingCartService - Attempted to add NULL product to cart");
                return;
            }

            // Entries are matched by product Code, not object identity, so two Product instances
            // with the same code share one entry.
            var cartItem = ShoppingCart.Where(i => i.Product.Code == product.Code)
                           .FirstOrDefault();
            if (cartItem == null)
            {
                // A new entry given no slot takes the first slot from the planogram lookup for the
                // product's code.
                if (slotNum == 0)
                {
                    logger.Info("Missing selection slotNum - adding additional vend from same slot");

                    slotNum = PlanogramExtension.GetProductPlanogram(product.Code).First();
                }

                // Slot keys are unit positions starting at 1, so a fresh entry maps unit 1 to its
                // slot.
                cartItem = new ShoppingCartItemModel
                {
                    Product = product,
                    Quantity = 1,
                    SlotNumbers = new Dictionary<int, int>
                    {
                        { 1, slotNum }
                    }
                };

                ShoppingCart.Add(cartItem);
            }
            else
            {
                // With no slot given, the new unit reuses the slot of the current last unit. For
                // example, Quantity 2 with map {1:14, 2:15} gives slot 15, and unit 3 is added as
                // {3:15}.
                if (slotNum == 0)
                {
                    logger.Info("Missing selection slotNum - attempting to retrieve from product");
                    slotNum = cartItem.SlotNumbers[cartItem.Quantity];
                }

                // Quantity is raised first so the new key equals the new quantity, keeping keys
                // 1..Quantity contiguous. Dictionary.Add throws on a key that already exists.
                cartItem.Quantity++;
                cartItem.SlotNumbers.Add(cartItem.Quantity, slotNum);
            }

            logger.Info(message: $"{SERVICE_NAME} - Added ({product?.Name} x 1) to the cart @ {slotNum}, the current quantity in cart is: {cartItem.Quantity}");
            CartItemChanged?.Invoke(this, null);
        }

        public void RemoveItem(Product product)
        {
            if (product == null)
            {
                logger.Error("ShoppingCartService - Attempted to remove NULL product from cart");
                return;
            }

            var cartItem = ShoppingCart.Where(i => i.Product.Code == product.Code)
                .FirstOrDefault();

            if (cartItem != null)
            {
                // At quantity 1 or less, the whole entry is dropped instead of being decremented
                // to zero.
                if (cartItem.Quantity <= 1)
                {
                    ShoppingCart.Remove(cartItem);
                }
                else
                {
                    // The highest-numbered unit is removed before decrementing, so the remaining
                    // keys stay 1..Quantity.
                    cartItem.SlotNumbers.Remove(cartItem.Quantity);
                    cartItem.Quantity--;
                    CartItemChanged?.Invoke(this, null);
                }
            }

            // This line also logs when no entry matched, in which case the quantity prints as
            // empty.
            logger.Info(message: $"{SERVICE_NAME} - Removed ({product?.Name} x 1) from the cart, the current quantity is {cartItem?.Quantity}");
        }

        /// <summary>
        /// Drops the entry for the product's code in one step, whatever its quantity.
        /// </summary>
        public void RemoveAllItem(Product product)
        {
            var cartItem = ShoppingCart.Where(i => i.Product.Code == product.Code)
                .FirstOrDefault();
            if (cartItem != null)
            {
                ShoppingCart.Remove(cartItem);
                logger.Info(message: $"ShoppingCartService - Removed all quantity of {product?.Name} from the cart");
            }
            else
            {
                logger.Error("ShoppingCartService - Attempted to remove non-existant product from cart");
            }
        }

        public ShoppingCartTotal GetShoppingCartTotal()
        {
            var cartTotal = new ShoppingCartTotal();
            // An empty cart returns a new ShoppingCartTotal with none of its totals set, and only
            // a warning is logged.
            if (ShoppingCart.Any())
            {
                cartTotal.TotalItems = ShoppingCart.Sum(x => x.Quantity);
                // The net unit price is price plus fee minus discount. For example, Price 2.00,
                // Fee 0.10, Discount 0.20 and quantity 3 give 1.90 × 3 = 5.70. Fees and discounts
                // are also summed on their own below, but they are already inside this figure.
                cartTotal.TotalProducts = ShoppingCart.Sum(x => (x.Product.Price + x.Product.Fee - x.Product.Discount) * x.Quantity);
                cartTotal.TotalFees = ShoppingCart.Sum(x => x.Product.Fee * x.Quantity);
                cartTotal.TotalDiscounts = ShoppingCart.Sum(x => x.Product.Discount * x.Quantity);
                cartTotal.TotalDeposits = ShoppingCart.Sum(x => x.Product.Deposit * x.Quantity);
                // Tax applies TaxRate1 to the same net amount: 5.70 at 0.08 gives 0.456.
                cartTotal.TotalTaxes = ShoppingCart.Sum(x => (x.Product.Price + x.Product.Fee - x.Product.Discount)* x.Product.TaxRate1 * x.Quantity);

                // Deposits are added to the total but are not part of the taxed amount.
                cartTotal.Total = cartTotal.TotalProducts + cartTotal.TotalDeposits;

                // Only the tax is rounded, to two places with halves going away from zero, so
                // 0.125 becomes 0.13. The earlier example then totals 5.70 + 0.46 = 6.16.
                cartTotal.TotalTaxes = Math.Round(cartTotal.TotalTaxes, 2, MidpointRounding.AwayFromZero);
                cartTotal.Total += cartTotal.TotalTaxes;
            }
            else
            {
                logger.Warn(message: $"ShoppingCartService - Attempted to get total empty cart");
            }

            return cartTotal;
        }

        public void EmptyCart()
        {
            ShoppingCart.Clear();
            logger.Info(message: $"ShoppingCartService - ShoppingCart has been emptied");
        }

        #endregion Public Methods & Constructors

        #region Public Events

        /// <summary>
        /// Raised with the service as sender and null event args.
        /// </summary>
        public event EventHandler CartItemChanged;

        #endregion Public Events
    }
}
