using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;
using Bririlix.Database;
using Bririlix.Extensions;

namespace Bririlix.Models
{
    public partial class GridProductViewModel : ObservableObject
    {
        [ObservableProperty]
        private Product _product;

        [ObservableProperty]
        private List<PlanogramSlot> slotNumbers;

        /// <summary>
        /// The product's planogram thumbnail for its tile, or null when it has none.
        /// </summary>
        public Bitmap Image => ProductImageExtension.GetProductImageSource(ProductImageExtension.GetProductImage(Product.Code, ImageTypes.Thumbnail.ToString()));

        /// <summary>
        /// The slot list is held by reference, so caller changes to it show here.
        /// </summary>
        public GridProductViewModel(Product p, List<PlanogramSlot> slots)
        {
            Product = p;
            SlotNumbers = slots;
        }
    }
}
