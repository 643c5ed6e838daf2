using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views
{
    /// <summary>
    /// Each site stacks three borders in one cell, shown or hidden by sensor-connection and
    /// in-range bindings.
    /// </summary>
    public class TemperatureManagerView : UserControl
    {
        public TemperatureManagerView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
