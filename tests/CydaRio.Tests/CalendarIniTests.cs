/*
 * Checks IniScheduleLoader and AnniversaryIniLoader against an ini file written as UTF-8 with a
 * byte order mark into a fresh temporary folder. xUnit builds a new instance for each test, so
 * every test gets its own folder, and Dispose deletes it.
 */
using System.Text;
using CydaRio.Core;
using Xunit;

namespace CydaRio.Tests;

public sealed class CalendarIniTests : IDisposable
{
    private readonly string _iniPath = Path.Combine(Directory.CreateTempSubdirectory("cydario-tests").FullName, "calendar.ini");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_iniPath)!, true);

    private void WriteIni(params string[] lines) => File.WriteAllLines(_iniPath, lines, new UTF8Encoding(true));

    [Fact]
    public void Schedules_load_back_in_the_form_they_are_saved()
    {
        // The doubled backslash puts a literal backslash-n in the file, which the loader must turn
        // into Environment.NewLine. The middle fields are joined back with "|", a trailing "Y"
        // marks the item notified, the unparseable time is dropped and the [Anniversaries] line is
        // ignored.
        WriteIni(
            "[Settings]",
            "LaunchPath=notes.txt",
            "[Schedules]",
            "0001=2026/12/24 18:30|会議|資料\\n持参|Y",
            "0002=not a time|skipped|",
            "0003=2027/01/05 09:00|初詣|",
            "[Anniversaries]",
            "0001=F|12/25|クリスマス");

        List<ScheduleItem> schedules = IniScheduleLoader.LoadSchedules(_iniPath);

        Assert.Equal(2, schedules.Count);
        Assert.Equal(new DateTime(2026, 12, 24, 18, 30, 0), schedules[0].ScheduledTime);
        Assert.Equal("会議|資料" + Environment.NewLine + "持参", schedules[0].Content);
        Assert.True(schedules[0].IsNotified);
        Assert.Equal("初詣", schedules[1].Content);
        Assert.False(schedules[1].IsNotified);
    }

    [Fact]
    public void Anniversaries_of_both_kinds_load_and_escaped_line_breaks_come_back()
    {
        // "F" lines give month/day and content. "W" lines give month, week number, a weekday
        // number where 0 is Sunday, and content. The line whose week number is "x" is dropped, and
        // the [Other] section is never read.
        WriteIni(
            "[Anniversaries]",
            "0001=F|03/05|誕生日|ケーキ\\n予約",
            "0002=W|5|2|0|母の日",
            "0003=W|5|x|0|broken",
            "[Other]",
            "0001=F|01/01|not an anniversary");

        List<AnniversaryItem> anniversaries = AnniversaryIniLoader.LoadAnniversaries(_iniPath);

        Assert.Equal(2, anniversaries.Count);
        AnniversaryItem birthday = anniversaries[0];
        Assert.Equal((AnniversaryType.Fixed, 3, 5), (birthday.Type, birthday.Month, birthday.Day));
        Assert.Equal("誕生日|ケーキ" + Environment.NewLine + "予約", birthday.Content);
        AnniversaryItem mothersDay = anniversaries[1];
        Assert.Equal((AnniversaryType.Weekday, 5, 2, DayOfWeek.Sunday, "母の日"),
            (mothersDay.Type, mothersDay.Month, mothersDay.WeekNumber, mothersDay.Weekday, mothersDay.Content));
        // CRLF, a lone LF and a lone CR each become one literal backslash-n, so "a\r\nb\nc\rd"
        // gives four parts.
        Assert.Equal("a\\nb\\nc\\nd", AnniversaryIniLoader.EscapeContent("a\r\nb\nc\rd"));
    }
}
