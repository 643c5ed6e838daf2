using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace SerialPortTester.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        [ObservableProperty] private ObservableObject _currentView;

        /// <summary>
        /// Shows the main menu, the tester's only screen.
        /// </summary>
        public void LoadContent()
        {
            CurrentView = App.Current.IoC.GetService<MainMenuViewModel>();
        }
    }
}
