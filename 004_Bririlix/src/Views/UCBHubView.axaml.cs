/*
 * Avalonia user control whose constructor builds its visual content from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views
{
    public partial class UCBHubView : UserControl
    {
        public UCBHubView()
        {
            // Loads the markup at construction so child controls exist before use.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
