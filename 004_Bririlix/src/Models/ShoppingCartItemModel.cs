/*
 * A cart line item that tells bound views when its quantity changes. The other properties are
 * plain and raise no change events.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Bririlix.Database;

namespace Bririlix.Models
{
    public class ShoppingCartItemModel : INotifyPropertyChanged
    {
        private int _quantity = 0;
        public event PropertyChangedEventHandler? PropertyChanged;
        
        public void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// null! only silences the nullable warning, so the creator must assign Product,
        /// ScannedBarcode and SlotNumbers before they are read.
        /// </summary>
        public Product Product { get; set; } = null!;
        public int Quantity
        {
            get => _quantity;
            // PropertyChanged is raised on every set, even when the new value equals the old one.
            set
            {
                _quantity = value;
                OnPropertyChanged(nameof(Quantity));
            }
        }
        
        public string ScannedBarcode { get; set; } = null!;
        public Dictionary<int, int> SlotNumbers { get; set; } = null!;
    }
}
