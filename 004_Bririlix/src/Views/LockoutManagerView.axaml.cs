/*
 * Code-behind for the lockout manager view; it only loads the view's XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bririlix.Views;

public partial class LockoutManagerView : UserControl
{
    public LockoutManagerView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
