/*
 * Reads and sets the brightness of the primary display over the dxva2 physical-monitor API,
 * expressed as a percent of the range the monitor itself reports. Both public methods follow the
 * same path: MonitorFromWindow with a zero window handle picks the primary HMONITOR, the physical
 * monitors behind it are counted and fetched into an array, only the first entry is queried or
 * changed, and the fetched handles are released in a finally block. No state is kept between
 * calls, so each call opens and releases its own handles.
 */
using System;
using System.Runtime.InteropServices;

namespace CydaRio.Core
{
    public static class MonitorBrightnessController
    {
        /// <summary>
        /// Lower bound applied by SetBrightnessPercent, so a request below 10 percent is raised to
        /// 10 percent of the monitor's range.
        /// </summary>
        public const int MinSafetyPercent = 10;

        /// <summary>
        /// Mirrors the native PHYSICAL_MONITOR record; the description is an inline 128-character
        /// buffer, so each array element marshals at the native size and the handles line up.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct PHYSICAL_MONITOR
        {
            public IntPtr hPhysicalMonitor;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPhysicalMonitorDescription;
        }

        /// <summary>
        /// With a zero window handle, this flag makes MonitorFromWindow return the primary monitor.
        /// </summary>
        private const uint MONITOR_DEFAULTTOPRIMARY = 1;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, out uint pdwNumberOfPhysicalMonitors);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint dwPhysicalMonitorArraySize, [Out] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool GetMonitorBrightness(IntPtr hPhysicalMonitor, out uint pdwMinimumBrightness, out uint pdwCurrentBrightness, out uint pdwMaximumBrightness);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool SetMonitorBrightness(IntPtr hPhysicalMonitor, uint dwNewBrightness);

        [DllImport("dxva2.dll", SetLastError = true)]
        private static extern bool DestroyPhysicalMonitor(IntPtr hPhysicalMonitor);

        /// <summary>
        /// Each handle obtained from GetPhysicalMonitorsFromHMONITOR is destroyed here, and entries
        /// left at zero are skipped.
        /// </summary>
        private static void ReleasePhysicalMonitors(PHYSICAL_MONITOR[] monitors)
        {
            foreach (var pm in monitors)
            {
                if (pm.hPhysicalMonitor != IntPtr.Zero)
                {
                    DestroyPhysicalMonitor(pm.hPhysicalMonitor);
                }
            }
        }

        public static int? GetBrightnessPercent()
        {
            IntPtr hMonitor = MonitorFromWindow(IntPtr.Zero, MONITOR_DEFAULTTOPRIMARY);
            if (hMonitor == IntPtr.Zero) return null;

            if (!GetNumberOfPhysicalMonitorsFromHMONITOR(hMonitor, out uint count) || count == 0) return null;

            var physicalMonitors = new PHYSICAL_MONITOR[count];
            if (!GetPhysicalMonitorsFromHMONITOR(hMonitor, count, physicalMonitors)) return null;

            try
            {
                // The raw value is mapped to a percent of the monitor's own range; for example,
                // min 20, max 220 and current 120 give (120 - 20) / 200 * 100 = 50.
                if (GetMonitorBrightness(physicalMonitors[0].hPhysicalMonitor, out uint min, out uint current, out uint max))
                {
                    // A monitor reporting equal bounds would divide by zero, so its raw current
                    // value is returned instead.
                    if (max == min) return (int)current;
                    double percent = (double)(current - min) / (max - min) * 100.0;
                    return (int)Math.Round(percent);
                }
            }
            catch (Exception) { }
            finally
            {
                ReleasePhysicalMonitors(physicalMonitors);
            }
            
            return null;
        }

        public static bool SetBrightnessPercent(int percent)
        {
            // A request of 5 becomes 10 and a request of 150 becomes 100 before it is scaled.
            int safePercent = Math.Clamp(percent, MinSafetyPercent, 100);
            IntPtr hMonitor = MonitorFromWindow(IntPtr.Zero, MONITOR_DEFAULTTOPRIMARY);
            if (hMonitor == IntPtr.Zero) return false;

            if (!GetNumberOfPhysicalMonitorsFromHMONITOR(hMonitor, out uint count) || count == 0) return false;

            var physicalMonitors = new PHYSICAL_MONITOR[count];
            if (!GetPhysicalMonitorsFromHMONITOR(hMonitor, count, physicalMonitors)) return false;

            bool success = false;
            try
            {
                IntPtr mHandle = physicalMonitors[0].hPhysicalMonitor;
                if (GetMonitorBrightness(mHandle, out uint min, out uint _, out uint max))
                {
                    // The clamped percent is scaled back into the device range; with min 20, max
                    // 220 and 10 percent this gives 20 + 200 * 0.1 = 40.
                    uint targetBrightness = (uint)Math.Round(min + (max - min) * (safePercent / 100.0));
                    success = SetMonitorBrightness(mHandle, targetBrightness);
                }
            }
            catch (Exception) { }
            finally
            {
                ReleasePhysicalMonitors(physicalMonitors);
            }

            return success;
        }
    }
}
