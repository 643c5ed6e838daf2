using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using NLog;

namespace SerialPortTester;

class Program
{
    public static Window MainWin { get; set; }

    private static readonly Logger logger = LogManager.GetLogger("SerialPortTester");

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    public static void Main(string[] args)
    {
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Serial port tester encountered an error{Environment.NewLine}{ex.Message}");
            logger.Error(ex, "Avalonia UI runtime error");
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI();
}
