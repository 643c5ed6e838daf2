/*
 * Avalonia user control; construction loads the paired XAML layout and adds no further behaviour.
 */
using Avalonia.Controls;

namespace Bririlix.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
