/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views
{
    public partial class PriceChangeDialogView : UserControl
    {
        public PriceChangeDialogView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the matching XAML into this instance at runtime.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
