/*
 * Avalonia user control whose constructor loads its paired XAML markup into this instance.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Bririlix.ViewModels;

namespace Bririlix.Views;

public partial class ResolveConflictsView : UserControl
{

    public ResolveConflictsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

}
