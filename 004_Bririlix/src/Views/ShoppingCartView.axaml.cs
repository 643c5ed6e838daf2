/*
 * Code-behind for an Avalonia user control, loading its layout from the matching XAML file.
 */
using Avalonia.Controls;

namespace Bririlix.Views
{
    public partial class ShoppingCartView : UserControl
    {
        public ShoppingCartView()
        {
            InitializeComponent();
        }
    }
}
