/*
 * Reports current GPU load as the busiest 3D engine's utilization, read from the Windows
 * performance counters of the "GPU Engine" object. RebuildQuery opens a PDH query, expands the
 * wildcard path to every engine instance, keeps only the 3D instances as counters and takes a
 * first sample. GetGpuUsage rebuilds this query when it is over a minute old or empty; otherwise
 * it takes a new sample, sums each engine's per-process values and returns the maximum. The query
 * handle, the counter list and the last result are shared between these methods, and Dispose
 * closes the query.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace CydaRio.Core
{
    public class PdhGpuMonitor : IDisposable
    {
        /// <summary>
        /// Asks PDH for the formatted values as doubles, matching the doubleValue field read from
        /// each item.
        /// </summary>
        const uint PDH_FMT_DOUBLE = 0x00000200;
        const int ERROR_SUCCESS = 0;
        const uint PDH_MORE_DATA = 0x800007d2;

        [DllImport("pdh.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int PdhOpenQuery(IntPtr pSource, IntPtr dwUserData, out IntPtr phQuery);

        [DllImport("pdh.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int PdhAddEnglishCounter(IntPtr hQuery, string szFullCounterPath, IntPtr dwUserData, out IntPtr phCounter);

        [DllImport("pdh.dll", SetLastError = true)]
        static extern int PdhCollectQueryData(IntPtr hQuery);

        [DllImport("pdh.dll", SetLastError = true)]
        static extern int PdhGetFormattedCounterArray(IntPtr hCounter, uint dwFormat, ref uint pdhBufferSize, out uint pdhItemCount, IntPtr pValueBuffer);

        [DllImport("pdh.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int PdhExpandWildCardPath(IntPtr szPdhDataSource, string szWildCardPath, IntPtr mszExpandedPathList, ref uint pcchPathListLength, uint dwFlags);

        [DllImport("pdh.dll", SetLastError = true)]
        static extern int PdhCloseQuery(IntPtr hQuery);

        /// <summary>
        /// One entry of the array filled by PdhGetFormattedCounterArray: a pointer to the instance
        /// name, that instance's status and its value, with Marshal.SizeOf of this struct used as
        /// the step between entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PDH_FMT_COUNTERVALUE_ITEM
        {
            public IntPtr szName;
            public uint CStatus;
            public double doubleValue;
        }

        /// <summary>
        /// Open PDH query, or zero when none is open or PdhOpenQuery failed.
        /// </summary>
        IntPtr _hQuery = IntPtr.Zero;
        /// <summary>
        /// One counter per expanded 3D engine path; these belong to _hQuery and are cleared
        /// whenever it is closed.
        /// </summary>
        readonly List<IntPtr> _hCounters = new List<IntPtr>();
        /// <summary>
        /// UTC time of the last rebuild, which drives the 60-second refresh in GetGpuUsage.
        /// </summary>
        DateTime _lastRefreshTime = DateTime.MinValue;
        /// <summary>
        /// The last computed usage, returned on calls that only rebuild the query.
        /// </summary>
        float _lastUsage;

        public PdhGpuMonitor()
        {
            RebuildQuery();
        }

        private void RebuildQuery()
        {
            Cleanup();
            // If the query cannot be opened, _hQuery and the counter list stay empty, so the next
            // GetGpuUsage call tries again.
            if (PdhOpenQuery(IntPtr.Zero, IntPtr.Zero, out _hQuery) != ERROR_SUCCESS) return;

            string objectName = "GPU Engine";
            string counterName = "Utilization Percentage";
            string wildCardPath = $"\\{objectName}(*)\\{counterName}";

            uint pcchPathListLength = 0;
            // The first call passes no buffer and only fills in the needed length in characters.
            PdhExpandWildCardPath(IntPtr.Zero, wildCardPath, IntPtr.Zero, ref pcchPathListLength, 0);

            if (pcchPathListLength == 0) return;

            // The length is in UTF-16 characters, so twice that many bytes are allocated.
            IntPtr mszExpandedPathList = Marshal.AllocHGlobal((int)pcchPathListLength * 2);
            try
            {
                if (PdhExpandWildCardPath(IntPtr.Zero, wildCardPath, mszExpandedPathList, ref pcchPathListLength, 0) == ERROR_SUCCESS)
                {
                    string rawPaths = Marshal.PtrToStringUni(mszExpandedPathList, (int)pcchPathListLength);
                    // The expanded list is a run of null-terminated paths ending in an extra null;
                    // splitting on nulls and dropping empty entries yields just the paths.
                    string[] paths = rawPaths.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string path in paths)
                    {
                        // Only instances whose path contains "engtype_3D" become counters, so the
                        // other engine types never count toward the result.
                        if (path.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (PdhAddEnglishCounter(_hQuery, path, IntPtr.Zero, out IntPtr hCounter) == ERROR_SUCCESS)
                            {
                                _hCounters.Add(hCounter);
                            }
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(mszExpandedPathList);
            }

            if (_hCounters.Count > 0)
            {
                // Utilization is a rate that needs two samples, so this first collection gives the
                // next GetGpuUsage call a baseline.
                PdhCollectQueryData(_hQuery);
            }
            _lastRefreshTime = DateTime.UtcNow;
        }

        public float GetGpuUsage()
        {
            // Rebuilding every minute, or whenever no counters exist, picks up engine instances
            // that appeared after the last build, such as those of newly started processes. The
            // rebuilt query holds only its priming sample, so this call gives the last reading.
            if ((DateTime.UtcNow - _lastRefreshTime).TotalSeconds > 60 || _hCounters.Count == 0)
            {
                RebuildQuery();
                return _lastUsage;
            }

            // Reached when the rebuild did not produce an open query with counters.
            if (_hQuery == IntPtr.Zero || _hCounters.Count == 0) return 0f;

            float maxUsage = 0f;
            var engineUsage = new Dictionary<string, double>();
            try
            {
                int collectResult = PdhCollectQueryData(_hQuery);
                // A failed sample returns 0 and leaves _lastUsage as it was.
                if (collectResult != ERROR_SUCCESS) return maxUsage;

                foreach (var hCounter in _hCounters)
                {
                    uint bufferSize = 0;
                    uint itemCount = 0;
                    // Called without a buffer to learn the required byte size; a counter that
                    // reports size zero is skipped.
                    PdhGetFormattedCounterArray(hCounter, PDH_FMT_DOUBLE, ref bufferSize, out itemCount, IntPtr.Zero);

                    if (bufferSize == 0) continue;

                    IntPtr buffer = Marshal.AllocHGlobal((int)bufferSize);
                    try
                    {
                        if (PdhGetFormattedCounterArray(hCounter, PDH_FMT_DOUBLE, ref bufferSize, out itemCount, buffer) == ERROR_SUCCESS)
                        {
                            int itemSize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();
                            for (int i = 0; i < itemCount; i++)
                            {
                                // Entries sit back to back in the buffer, so entry i starts i *
                                // itemSize bytes after the start.
                                IntPtr itemPtr = new IntPtr(buffer.ToInt64() + (i * itemSize));
                                PDH_FMT_COUNTERVALUE_ITEM item = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM>(itemPtr);
                                // Each process has its own instance, "pid_N_luid_..."; the shares
                                // of one engine are summed, and the busiest engine is reported.
                                if (item.CStatus == ERROR_SUCCESS)
                                {
                                    string instance = Marshal.PtrToStringUni(item.szName) ?? "";
                                    int luid = instance.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
                                    // Cutting the name at "luid_" merges processes sharing an
                                    // engine: 30 and 25 on one engine sum to 55, and a second
                                    // engine at 80 makes the result 80.
                                    string engine = luid >= 0 ? instance.Substring(luid) : instance;
                                    engineUsage[engine] = engineUsage.GetValueOrDefault(engine) + item.doubleValue;
                                    // Each engine's total is capped at 100 before it is compared
                                    // with the running maximum.
                                    maxUsage = Math.Max(maxUsage, (float)Math.Min(100, engineUsage[engine]));
                                }
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
            catch
            {
            }

            // The result is stored for the calls that rebuild the query and return the previous
            // value.
            return _lastUsage = maxUsage;
        }

        /// <summary>
        /// Closing the query also ends its counters in PDH, so the list is only cleared here;
        /// RebuildQuery and Dispose both go through this method.
        /// </summary>
        private void Cleanup()
        {
            _hCounters.Clear();
            if (_hQuery != IntPtr.Zero)
            {
                PdhCloseQuery(_hQuery);
                _hQuery = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Cleanup();
            GC.SuppressFinalize(this);
        }
    }
}
