/*
 * Plain Avalonia control code-behind with no logic besides loading markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views
{
    public partial class SettingsDialogView : UserControl
    {
        public SettingsDialogView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the XAML declared for this type into this instance.
        /// </summary>
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
