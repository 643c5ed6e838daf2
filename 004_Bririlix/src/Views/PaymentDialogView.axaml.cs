/*
 * Code-behind for the payment dialog view, which only loads its Avalonia XAML markup on
 * construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Bririlix.Models;
using Bririlix.ViewModels;
using Bririlix.Configuration;

namespace Bririlix.Views
{
    public partial class PaymentDialogView : UserControl
    {
        public PaymentDialogView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
