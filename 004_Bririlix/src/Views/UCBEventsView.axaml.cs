/*
 * Avalonia control code-behind with no behavior of its own beyond loading its layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views
{
    /// <summary>
    /// Interaction logic for UCBEventsView.axaml
    /// </summary>
    public partial class UCBEventsView : UserControl
    {
        public UCBEventsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Applies the markup to this control during construction.
        /// </summary>
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
