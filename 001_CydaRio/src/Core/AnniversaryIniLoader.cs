using System;
using System.Collections.Generic;

namespace CydaRio.Core
{
    /// <summary>
    /// Reads the [Anniversaries] section of calendar.ini in the form
    /// ScheduleWindow.SaveAnniversariesToIni writes it: "F|MM/dd|content" for a fixed date and
    /// "W|month|week|dayOfWeek|content" for a weekday, with Sunday as 0.
    /// </summary>
    public static class AnniversaryIniLoader
    {
        public static List<AnniversaryItem> LoadAnniversaries(string path)
        {
            var anniversaries = new List<AnniversaryItem>();
            foreach (var (_, value) in IniScheduleLoader.ReadSection(path, "Anniversaries"))
            {
                // The content is the last field, so it may itself hold '|'. A line that doesn't fit
                // is skipped.
                string[] fixedParts = value.Split('|', 3);
                string[] weekdayParts = value.Split('|', 5);
                string[] monthDay = fixedParts.Length == 3 ? fixedParts[1].Split('/') : Array.Empty<string>();
                if (fixedParts[0] == "F" && monthDay.Length == 2
                    && int.TryParse(monthDay[0], out int month) && int.TryParse(monthDay[1], out int day))
                {
                    anniversaries.Add(new AnniversaryItem
                    {
                        Type = AnniversaryType.Fixed,
                        Month = month,
                        Day = day,
                        Content = IniScheduleLoader.UnescapeContent(fixedParts[2])
                    });
                }
                else if (weekdayParts[0] == "W" && weekdayParts.Length == 5
                    && int.TryParse(weekdayParts[1], out month) && int.TryParse(weekdayParts[2], out int week)
                    && int.TryParse(weekdayParts[3], out int dayOfWeek) && dayOfWeek >= 0 && dayOfWeek <= 6)
                {
                    anniversaries.Add(new AnniversaryItem
                    {
                        Type = AnniversaryType.Weekday,
                        Month = month,
                        WeekNumber = week,
                        Weekday = (DayOfWeek)dayOfWeek,
                        Content = IniScheduleLoader.UnescapeContent(weekdayParts[4])
                    });
                }
            }
            return anniversaries;
        }

        /// <summary>
        /// Writes every kind of line break as \n, as the schedules are saved.
        /// </summary>
        public static string EscapeContent(string content)
        {
            return content.Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        }
    }
}
