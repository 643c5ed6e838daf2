/*
 * Avalonia user control whose constructor builds its visual tree from the matching XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views
{
    public partial class AllProductsView : UserControl
    {

        public AllProductsView()
        {
            // Without this call the control has no content from its markup.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
