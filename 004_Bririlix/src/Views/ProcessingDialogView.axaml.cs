/*
 * Code-behind that only loads this Avalonia control's XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views
{
    public partial class ProcessingDialogView : UserControl
    {
        public ProcessingDialogView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills this instance with the controls declared in its matching XAML.
        /// </summary>
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
