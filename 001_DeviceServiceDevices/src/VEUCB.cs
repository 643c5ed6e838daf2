/*
 * Drives the control board over a serial port: Start opens it, SubmitCommand writes one command
 * and reads until the reply is complete or the timeout runs out, and Stop closes it. commandLock
 * guards the port across all three, so Stop waits for a running command and two commands never
 * interleave their bytes. Available follows the outcome of the last command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using DeviceService.DataClasses;

namespace DeviceService.Devices
{
    /// <summary>
    /// The control board on a serial port (9600 8N1). Commands come from the monitor's poll and from
    /// the screens on several threads, so one command at a time holds the port until its reply is
    /// complete or its timeout passes.
    /// </summary>
    public class VEUCB : iUCB
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("UCB");

        private readonly object commandLock = new object();

        private readonly string portName;

        private SerialPort port;

        public bool Available { get; private set; }

        public VEUCB(string portName)
        {
            this.portName = portName;
        }

        public void Start()
        {
            lock (commandLock)
            {
                // A failed open leaves port null, so every later command times out until Start
                // succeeds.
                if (port != null && port.IsOpen)
                    return;
                try
                {
                    port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One) { WriteTimeout = 2000 };
                    port.Open();
                    logger.Info("UCB port " + portName + " opened");
                }
                catch (Exception ex)
                {
                    logger.Warn("Unable to open UCB port " + portName + " - " + ex.Message);
                    port = null;
                }
            }
        }

        public void Stop()
        {
            lock (commandLock)
            {
                var closing = port;
                // The field is cleared before closing so no later command writes to a half-closed
                // port.
                port = null;
                Available = false;
                // Closing a port whose device went away can block, so it is given 2 s.
                if (closing != null && !Task.Run(closing.Close).Wait(2000))
                    logger.Warn("UCB port " + portName + " did not close");
            }
        }

        public bool Status()
        {
            // True only when the reply parsed as a status; a timeout, or a reply for another
            // command, gives null.
            return SubmitCommand(new Status()) is StatusResult;
        }

        public iUCBResponse SubmitCommand(iUCBCommand command)
        {
            lock (commandLock)
            {
                // Reset so a command object submitted again does not keep an earlier outcome.
                command.Completed = false;
                command.TimedOut = false;
                if (port != null && port.IsOpen)
                {
                    try
                    {
                        // Drops bytes still waiting, such as a late reply to a command that timed
                        // out, so they are not read as this reply.
                        port.DiscardInBuffer();
                        port.Write(command.GetCommand() + UcbWire.CR);

                        var reply = new List<byte>();
                        var buffer = new byte[4096];
                        var watch = Stopwatch.StartNew();
                        int left;
                        // Each Read waits only for what is left of the timeout: with 2000 ms and
                        // 1500 ms gone, it waits at most 500 ms and then throws TimeoutException.
                        while (!command.Completed && (left = command.GetTimeout() - (int)watch.ElapsedMilliseconds) > 0)
                        {
                            port.ReadTimeout = left;
                            int count = port.Read(buffer, 0, buffer.Length);
                            reply.AddRange(buffer.Take(count));
                            // The whole reply so far is passed because the ETX may arrive in a
                            // later read.
                            command.SetResponse(reply.ToArray());
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"UCB command {command.Name} failed - {ex.Message}");
                    }
                }
                command.TimedOut = !command.Completed;
                Available = command.Completed;
                if (command.TimedOut)
                    logger.Warn($"UCB command {command.Name} timed out");
                return command.GetResult();
            }
        }
    }
}
