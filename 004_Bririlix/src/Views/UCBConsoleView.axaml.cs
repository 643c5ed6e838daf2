/*
 * Avalonia user control that builds its layout from XAML when constructed.
 */
namespace Bririlix.Views
{
    public partial class UCBConsoleView : Avalonia.Controls.UserControl
    {
        // Constructor
        public UCBConsoleView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the control's paired XAML markup into this instance at runtime.
        /// </summary>
        private void InitializeComponent()
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }

    }
}
