using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CydaRio.Core
{
    /// <summary>
    /// Reads the [Schedules] section of calendar.ini in the form ScheduleWindow.SaveSchedulesToIni
    /// writes it: "0001=yyyy/MM/dd HH:mm|content|Y", with line breaks in content written as \n.
    /// </summary>
    public static class IniScheduleLoader
    {
        public static List<ScheduleItem> LoadSchedules(string path)
        {
            var schedules = new List<ScheduleItem>();
            foreach (var (_, value) in ReadSection(path, "Schedules"))
            {
                // The time runs to the first '|' and the notified flag follows the last one, so
                // the content between them may itself hold '|'.
                int first = value.IndexOf('|');
                int last = value.LastIndexOf('|');
                // The writer formats the time with the current culture's separators, so it is read
                // back the same way. A line that doesn't fit is skipped.
                if (first < 0 || last == first
                    || !DateTime.TryParseExact(value.Substring(0, first), "yyyy/MM/dd HH:mm", CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime time))
                {
                    continue;
                }

                schedules.Add(new ScheduleItem
                {
                    ScheduledTime = time,
                    Content = UnescapeContent(value.Substring(first + 1, last - first - 1)),
                    IsNotified = value.Substring(last + 1).Trim() == "Y"
                });
            }
            return schedules;
        }

        /// <summary>
        /// The key=value lines of one section, read as UTF-8 (a BOM is skipped). The key ends at
        /// the first '='.
        /// </summary>
        internal static List<(string Key, string Value)> ReadSection(string path, string section)
        {
            var entries = new List<(string Key, string Value)>();
            bool inSection = false;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    inSection = trimmed.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                int equals = line.IndexOf('=');
                if (inSection && equals > 0)
                {
                    entries.Add((line.Substring(0, equals).Trim(), line.Substring(equals + 1)));
                }
            }
            return entries;
        }

        /// <summary>
        /// Turns the \n that the save wrote back into line breaks.
        /// </summary>
        internal static string UnescapeContent(string content)
        {
            return content.Replace("\\n", Environment.NewLine);
        }
    }
}
