/*
 * Avalonia user control whose constructor builds its content by loading the matching XAML markup.
 */
namespace Bririlix.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class ManagePlanogramView : UserControl
{
    public ManagePlanogramView()
    {
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
