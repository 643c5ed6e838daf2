/*
 * Code-behind for the language change view. Its constructor only loads the matching Avalonia XAML
 * markup through AvaloniaXamlLoader; any other behaviour must come from the markup or its data
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bririlix.Extensions;
using Bririlix.Models;
using Bririlix.ViewModels;
using NLog;
using MiddlewareService;
using System.Net.NetworkInformation;
using Bririlix.Configuration;
using Avalonia.Threading;

namespace Bririlix.Views
{
    public partial class ChangeLanguageView : UserControl
    {
        public ChangeLanguageView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the markup at runtime from the .axaml file paired with this class.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
