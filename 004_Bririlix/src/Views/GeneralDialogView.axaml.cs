/*
 * Avalonia user control whose layout is defined in its paired markup.
 */
using Avalonia.Controls;

namespace Bririlix.Views
{
    public partial class GeneralDialogView : UserControl
    {
        public GeneralDialogView()
        {
            // Builds the markup's controls, so it must run before they are used.
            InitializeComponent();
        }
    }
}
