/*
 * Avalonia window whose constructor loads its layout through AvaloniaXamlLoader, which reads the
 * window's XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SerialPortTester.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
