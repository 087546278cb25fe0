/*
 * Works out the next daily and monthly reset instants at UTC midnight, then turns a reset instant
 * into a short English phrase using the caller's time zone and culture.
 */
using System.Globalization;

namespace ValneLio.Core.Analysis;

/// <summary>Spoken "resets" time for a rate-limit or subscription message. Pure.</summary>
public static class DailyResetPhrase
{
    public static DateTimeOffset NextDailyReset(DateTimeOffset now)
    {
        var utc = now.ToUniversalTime();
        // This is midnight UTC of the current UTC day, not the local day: at 23:30 local time in
        // UTC-5, it is already 04:30 UTC the next day.
        var today = new DateTimeOffset(utc.Year, utc.Month, utc.Day, 0, 0, 0, TimeSpan.Zero);
        return today.AddDays(1);
    }

    public static DateTimeOffset NextMonthlyReset(DateTimeOffset now)
    {
        var utc = now.ToUniversalTime();
        var firstOfMonth = new DateTimeOffset(utc.Year, utc.Month, 1, 0, 0, 0, TimeSpan.Zero);
        // AddMonths handles the year rollover, so a December instant resets on the first of
        // January.
        return firstOfMonth.AddMonths(1);
    }

    public static string Phrase(
        DateTimeOffset reset,
        UsageWindow window,
        DateTimeOffset now,
        TimeZoneInfo tz,
        CultureInfo culture)
    {
        var resetLocal = TimeZoneInfo.ConvertTime(reset, tz);
        var nowLocal = TimeZoneInfo.ConvertTime(now, tz);
        var resetDate = resetLocal.Date;
        var todayDate = nowLocal.Date;

        // Local calendar dates are compared, so a reset two or more local days ahead fails this
        // test.
        var isRelativeDay = resetDate < todayDate.AddDays(2); // today or tomorrow only
        // Only the Month window gets a date phrase; any other window still falls through to the
        // time phrases.
        if (window == UsageWindow.Month && !isRelativeDay)
        {
            // The culture's month-day pattern with the abbreviated month name.
            var pattern = culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM");
            return "on " + resetLocal.ToString(pattern, culture);
        }

        var timeStr = resetLocal.ToString("t", culture);
        if (resetDate == todayDate) return "at " + timeStr;
        return "tomorrow at " + timeStr;
    }
}
