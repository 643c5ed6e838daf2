using System;
using System.Diagnostics;

namespace DeviceService
{
    /// <summary>
    /// Runs shell command lines for the kiosk (mounts, file copies, system queries).
    /// </summary>
    public static class ShellHelper
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs the text with /bin/bash -c, waits for it and returns what it printed on standard
        /// output ("" when nothing); a non-zero exit is not an error.
        /// </summary>
        public static string Bash(string cmd)
        {
            try
            {
                var startInfo = new ProcessStartInfo("/bin/bash")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add(cmd);

                using var process = Process.Start(startInfo);
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Shell command failed: " + cmd);
                return string.Empty;
            }
        }
    }
}
