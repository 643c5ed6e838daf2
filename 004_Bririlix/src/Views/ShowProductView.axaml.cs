/*
 * Avalonia user control whose constructor builds its visual tree from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views
{
    public partial class ShowProductView : UserControl
    {
        public ShowProductView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Loads the XAML associated with this class into this instance.
        /// </summary>
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
