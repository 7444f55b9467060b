using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CydaRio.Core
{
    /// <summary>
    /// What a click on a notification starts: the LaunchPath of the [Settings] section in
    /// calendar.ini.
    /// </summary>
    public static class NotificationToggle
    {
        private static readonly string IniPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            @"Plugins\Calendar-Plugin\calendar.ini"
        );

        /// <summary>
        /// Runs the launch path through the shell; a relative path is taken from the program's
        /// folder. Nothing happens when none is set, and a launch that fails is dropped.
        /// </summary>
        public static void ExecuteLaunchPath()
        {
            try
            {
                if (!File.Exists(IniPath)) return;
                string launchPath = IniScheduleLoader.ReadSection(IniPath, "Settings")
                    .LastOrDefault(e => e.Key.Equals("LaunchPath", StringComparison.OrdinalIgnoreCase)).Value?.Trim() ?? "";
                if (launchPath.Length == 0) return;

                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, launchPath),
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
