/*
 * Avalonia user control whose constructor just loads its XAML-defined layout, adding no logic.
 */
using Avalonia.Controls;

namespace Bririlix.Views
{
    public partial class OperatorMenuView : UserControl
    {
        public OperatorMenuView()
        {
            InitializeComponent();
        }
    }
}
