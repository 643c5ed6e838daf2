/*
 * Hosts the main window and hooks its open, key-release and close events after the XAML is loaded
 * in the constructor. The view model is read from DataContext only when the window opens, so key
 * releases before that are ignored. F8 prints an exit banner and closes the window. Closing then
 * runs the shutdown step, which kills mplayer processes and closes the shared video viewer. A
 * save-dialog helper is available to callers that need a file path.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Microsoft.Extensions.DependencyInjection;
using Bririlix.ViewModels;

namespace Bririlix.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null until Opened fires, and the key handler checks it before use.
    /// </summary>
    private MainWindowViewModel vm;

    public MainWindow()
    {
        InitializeComponent();

        // Closed fires on every close, including the F8 path, so shutdown cleanup always runs.
        Opened  += MainWindow_Opened;
        KeyUp   += MainWindow_KeyUp;
        Closed  += MainWindow_Closed;
    }

    // This will check for our backdoor key to close the application (F8 key)
    // or send the key to the vm, so the vm can parse it.
    private void MainWindow_KeyUp(object? sender, KeyEventArgs e)
    {
        if (vm is not null)
        {
            if (e.Key == Key.F8)
            {
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("*******************************************************************************");
                Console.WriteLine("");
                Console.WriteLine("                      Application Exited Successfully");
                Console.WriteLine("");
                Console.WriteLine("*******************************************************************************");
                for (var i = 0; i < 50; i++)
                {
                    Console.WriteLine("");
                }
                // Close raises Closed, so HandleShutdown still runs on this path.
                Close();
            }
            else
            {
                vm.KeyUpHandler(e.Key);
            }
        }
    }

    /// <summary>
    /// The direct cast throws if DataContext holds some other type; a null DataContext leaves vm
    /// null.
    /// </summary>
    private void MainWindow_Opened(object? sender, EventArgs e)
    {
        // context is what we know as the viewmodel for the view
        vm = (MainWindowViewModel) DataContext;
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        HandleShutdown();
    }

    public async Task<string> OpenSaveFileDialog(string title, string initialName, string ext, string dir)
    {
        var dlg = new SaveFileDialog();
        dlg.Title = title;
        dlg.InitialFileName = initialName;
        dlg.DefaultExtension = ext;
        dlg.Directory = dir;

        // Shows the dialog with this window as its owner and returns the path it yields.
        return await dlg.ShowAsync(this);
    }

    private void HandleShutdown()
    {
        // Matches every process with this name on the machine, not only players started by this
        // app.
        Process[] mplayers = Process.GetProcessesByName("mplayer");
        foreach(Process mplayer in mplayers)
        {
            mplayer.Kill();
        }

        if (Program.VideoViewer is not null)
        {
            Program.VideoViewer.Close();
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
