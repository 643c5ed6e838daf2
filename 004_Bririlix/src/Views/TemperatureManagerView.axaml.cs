using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views
{
    /// <summary>
    /// The board temperature, its set point and the health-lockout exemptions; panels open over
    /// the screen by visibility bindings.
    /// </summary>
    public partial class TemperatureManagerView : UserControl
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
