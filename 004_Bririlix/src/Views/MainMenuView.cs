/*
 * Code-behind for the main menu view; it only loads the view's XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Bririlix.ViewModels;

namespace Bririlix.Views;

public partial class MainMenuView : UserControl
{
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
