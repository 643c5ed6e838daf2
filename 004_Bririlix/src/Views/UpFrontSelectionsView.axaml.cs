/*
 * Defines a user control whose visual tree is built from its paired XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;

namespace Bririlix.Views;

public partial class UpFrontSelectionsView : UserControl
{
    public UpFrontSelectionsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
