/*
 * Code-behind for the drop sensor view that only loads its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views;

public partial class DropSensorView : UserControl
{
    public DropSensorView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
