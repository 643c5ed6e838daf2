using CommunityToolkit.Mvvm.ComponentModel;
using Bririlix.Database;

namespace Bririlix.Models
{
    public partial class GridProductViewModel : ObservableObject
    {
        [ObservableProperty]
        private Product _product;

        [ObservableProperty]
        private List<PlanogramSlot> slotNumbers;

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
