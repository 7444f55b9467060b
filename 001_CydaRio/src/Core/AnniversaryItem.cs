using System;

namespace CydaRio.Core
{
    /// <summary>
    /// Fixed is a date every year (Month, Day); Weekday is the WeekNumber-th Weekday of Month.
    /// </summary>
    public enum AnniversaryType
    {
        Fixed,
        Weekday
    }

    /// <summary>
    /// One anniversary of the [Anniversaries] section of calendar.ini.
    /// </summary>
    public class AnniversaryItem
    {
        public AnniversaryType Type { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
        public int WeekNumber { get; set; }
        public DayOfWeek Weekday { get; set; }
        public string Content { get; set; } = string.Empty;
    }
}
