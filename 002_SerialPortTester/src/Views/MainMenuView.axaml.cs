/*
 * Keeps the svLogging scroll viewer at its end: a second after construction it finds that control
 * and subscribes to the view model's ScrollViewer event, whose handler scrolls it to the bottom.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using SerialPortTester.ViewModels;
using System;
using System.Threading.Tasks;

namespace SerialPortTester.Views
{
    public partial class MainMenuView : UserControl
    {
        private ScrollViewer sv;
        private MainMenuViewModel vm;

        public MainMenuView()
        {
            InitializeComponent();
            AttachControlsAndVM();
        }

        private async void AttachControlsAndVM()
        {
            // The control lookup and DataContext read happen one second after the constructor
            // returns.
            await Task.Delay(1000);

            sv = this.FindControl<ScrollViewer>("svLogging");
            vm = (MainMenuViewModel)DataContext;
            // If DataContext is still null then, nothing subscribes and the log never
            // auto-scrolls.
            if (vm is not null)
            {
                vm.ScrollViewer += Vm_ScrollViewer;
            }
        }

        private void Vm_ScrollViewer(object sender, EventArgs e)
        {
            sv.ScrollToEnd();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
