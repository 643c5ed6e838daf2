using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Templates;
using Avalonia.ReactiveUI;

using CommunityToolkit.Mvvm.ComponentModel;

using NLog;

using Bririlix.Views;

namespace Bririlix
{
    class Program
    {
        public static MainWindow WindowMain { get; set; }

        public static Control CurrentControl { get; set; }

        public static Bririlix.Views.VideoViewer VideoViewer { get; set; }

        private static readonly NLog.Logger logger = LogManager.GetLogger("VENTURE");
        
        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        public static void Main(string[] args)
        {
            try
            {
                // Blocks until the application exits. Exceptions that escape the UI runtime while
                // it runs end up in the catch below.
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

                // The window has closed (HandleShutdown): stop the services before exiting.
                App.Current.StopServices();
            }
            catch(Exception ex)
            {
                Console.WriteLine($"Application encountered an error while loading the UI{Environment.NewLine}exiting to service menu . . .{Environment.NewLine}{Environment.NewLine}{ex.Message}");

                // Unable to load a service, log error
                logger.Error(ex, "Avalonia UI runtime error");

                // Close the window
                WindowMain?.Close();
            }
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI();

        public static bool IsRunningInLinux() => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
    }

    public class ViewLocator : IDataTemplate
    {
        public bool SupportsRecycling => false;

        /// <summary>
        /// Maps a view model type name to a view type name by replacing every "ViewModel" with
        /// "View". For example, Bririlix.ViewModels.MainMenuViewModel becomes
        /// Bririlix.Views.MainMenuView. Type.GetType with a bare name only searches the calling
        /// assembly and the core library.
        /// </summary>
        public Control Build(object data)
        {
            string name = data.GetType().FullName!.Replace("ViewModel", "View");
            Type type = System.Type.GetType(name);

            if (type != null)
            {
                var control = (Control)Activator.CreateInstance(type);
                // The control just built is recorded as the current one for other code to reach.
                Program.CurrentControl = control;

                return control;
            }
            else
            {
                return new TextBlock { Text = "Not Found: " + name };
            }
        }

        /// <summary>
        /// Any ObservableObject counts as a match, so every toolkit view model goes through Build.
        /// Types with no matching view show a "Not Found" text instead.
        /// </summary>
        public bool Match(object data)
        {
            return data is ObservableObject;
        }
    }
}
