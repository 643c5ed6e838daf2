/*
 * Avalonia user control code-behind that builds its content solely from the matching XAML markup.
 */
using Avalonia.Controls;

namespace Bririlix.Views
{
    public partial class ScreenSaverView : UserControl
    {
        public ScreenSaverView()
        {
            InitializeComponent();
        }
    }
}
