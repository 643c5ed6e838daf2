/*
 * Code-behind for an Avalonia user control; its constructor only loads the paired XAML layout.
 */
using Avalonia.Controls;

namespace Bririlix.Views
{
    public partial class MotorCouplingView : UserControl
    {
        public MotorCouplingView()
        {
            InitializeComponent();
        }
    }
}
