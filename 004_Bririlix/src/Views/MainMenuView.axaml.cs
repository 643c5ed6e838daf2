/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Bririlix.ViewModels;

namespace Bririlix.Views;

public partial class MainMenuView : UserControl
{
    public MainMenuView()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
