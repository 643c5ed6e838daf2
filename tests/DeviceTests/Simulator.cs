// Test helper (not product code): starts the board stand-in stubs/UCBSimulator behind a socat pty
// pair in a folder of its own, sends it test inputs and stops it. The kiosk side opens Port
// (UCB_PORT). Needs socat, and the simulator built beside the tests: reference
// stubs/UCBSimulator/UCBSimulator.csproj and link this file with
// <Compile Include="../DeviceTests/Simulator.cs"/>.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

public sealed class Simulator : IDisposable
{
    private Process socat;
    private Process simulator;

    public string Folder { get; }

    /// <summary>
    /// The serial port the kiosk opens (UCB_PORT).
    /// </summary>
    public string Port => Path.Combine(Folder, "ucb");

    public Simulator()
    {
        Folder = Directory.CreateTempSubdirectory("ucbsim-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
        Start();
    }

    public void Start()
    {
        var simPath = Path.Combine(Folder, "sim");
        var dll = Path.Combine(AppContext.BaseDirectory, "UCBSimulator.dll");
        if (!File.Exists(dll))
            throw new FileNotFoundException("UCB simulator not built beside the tests", dll);
        socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={simPath}") { UseShellExecute = false });
        for (int i = 0; i < 50 && !(File.Exists(Port) && File.Exists(simPath)); i++)
            Thread.Sleep(100);

        simulator = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" \"{simPath}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        if (ReadLine() != "READY")
        {
            Stop();
            throw new InvalidOperationException("UCB simulator did not start (" + dll + ")");
        }
    }

    /// <summary>
    /// One test input (e.g. "coin 25", "door open", "price 101 175"); returns the simulator's answer.
    /// </summary>
    public string Send(string input)
    {
        simulator.StandardInput.WriteLine(input);
        simulator.StandardInput.Flush();
        return ReadLine();
    }

    private string ReadLine()
    {
        var line = simulator.StandardOutput.ReadLineAsync();
        return line.Wait(10000) ? line.Result : null;
    }

    /// <summary>
    /// Stops the simulator and socat (the board goes away); Start brings them back.
    /// </summary>
    public void Stop()
    {
        foreach (var process in new[] { simulator, socat })
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
            process?.Dispose();
        }
        simulator = socat = null;
    }

    public void Dispose()
    {
        Stop();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
