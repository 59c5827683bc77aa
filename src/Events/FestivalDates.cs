namespace ValheimMMO.Events;

using System;
using System.Collections.Generic;
using System.Globalization;

// Festival date rules: fixed month-day windows, Easter, a per-year table, or the nth weekday of a month ("nthdow:MONTH:N:DOW"). All dates are UTC midnights.
public static class FestivalDates
{
    // Gregorian Easter Sunday.
    public static DateTime Easter(int y)
    {
        int golden = y % 19;
        int century = y / 100;
        int yearInCentury = y % 100;
        int centuryLeaps = century / 4;
        int centuryRest = century % 4;
        int lunarShift = (century + 8) / 25;
        int lunarCorrection = (century - lunarShift + 1) / 3;
        int epact = (19 * golden + century - centuryLeaps - lunarCorrection + 15) % 30;
        int yearLeaps = yearInCentury / 4;
        int yearRest = yearInCentury % 4;
        // Adding 32 keeps the sum non-negative before % 7, since C# % keeps the dividend's sign.
        // The smallest case is 32 - 29 - 3 = 0.
        int weekday = (32 + 2 * centuryRest + 2 * yearLeaps - epact - yearRest) % 7;
        int correction = (golden + 11 * epact + 22 * weekday) / 451;
        int total = epact + weekday - 7 * correction + 114;
        // The month is total / 31 and the day is the remainder plus one. For 2024, total is 123,
        // which gives March 31.
        return new DateTime(y, total / 31, total % 31 + 1, 0, 0, 0, DateTimeKind.Utc);
    }

    // The nth given weekday of the month; past the month's end it falls back to the last one.
    public static DateTime NthWeekday(int year, int month, int n, DayOfWeek dow)
    {
        DateTime first = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        // Days from the 1st to the first wanted weekday, 0 to 6. Adding 7 avoids a negative
        // remainder.
        int shift = ((int)dow - (int)first.DayOfWeek + 7) % 7;
        // An n below 1 counts as 1.
        DateTime date = first.AddDays(shift + 7 * (Math.Max(1, n) - 1));
        // Steps back a week at a time, so n = 5 in a month with four such days lands on the
        // fourth.
        while (date.Month != month) { date = date.AddDays(-7); }
        return date;
    }

    // "MM-DD"; February 29 is accepted.
    public static bool TryMonthDay(string s, out int month, out int day)
    {
        month = day = 0;
        if (string.IsNullOrEmpty(s)) { return false; }
        string[] parts = s.Split('-');
        // The day is checked against 2024, a leap year, so "02-29" passes. NumberStyles.None
        // rejects signs and spaces.
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out month)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out day)
            && month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(2024, month);
    }

    // February 29 becomes the 28th outside leap years.
    private static DateTime Day(int year, int month, int day)
    {
        if (month == 2 && day == 29 && !DateTime.IsLeapYear(year)) { day = 28; }
        return new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
    }

    public static bool TryAnchor(string rule, IDictionary<string, string> table, int year, out DateTime anchor)
    {
        anchor = DateTime.MinValue;
        // Years outside 1583 to 9990 give no date. The upper bound keeps year + 1 and small
        // offsets below DateTime's year 9999 limit.
        if (string.IsNullOrEmpty(rule) || year < 1583 || year > 9990) { return false; }
        if (rule == "easter") { anchor = Easter(year); return true; }
        if (rule == "table")
        {
            string date;
            int month, day;
            if (table == null || !table.TryGetValue(year.ToString(CultureInfo.InvariantCulture), out date) || !TryMonthDay(date, out month, out day)) { return false; }
            anchor = Day(year, month, day);
            return true;
        }
        if (rule.StartsWith("nthdow:", StringComparison.Ordinal))
        {
            string[] parts = rule.Split(':');
            int month, n, dow;
            // The day of week uses DayOfWeek numbering, 0 for Sunday to 6 for Saturday. n is not
            // range-checked here because NthWeekday clamps it.
            if (parts.Length != 4 || !int.TryParse(parts[1], out month) || !int.TryParse(parts[2], out n) || !int.TryParse(parts[3], out dow) || month < 1 || month > 12 || dow < 0 || dow > 6) { return false; }
            anchor = NthWeekday(year, month, n, (DayOfWeek)dow);
            return true;
        }
        return false;
    }

    // The event's window in the given year: from the rule's anchor plus offset for days, or from start to end (an end before the start runs into the next year), end exclusive.
    public static bool TryWindow(string start, string end, string rule, IDictionary<string, string> table, int offset, int days, int year, out DateTime first, out DateTime endExclusive)
    {
        first = endExclusive = DateTime.MinValue;
        if (year < 1583 || year > 9990) { return false; }
        if (!string.IsNullOrEmpty(rule))
        {
            DateTime anchor;
            if (!TryAnchor(rule, table, year, out anchor)) { return false; }
            // A negative offset moves the window before the anchor.
            first = anchor.AddDays(offset);
            endExclusive = first.AddDays(Math.Max(1, days));
            return true;
        }
        int startMonth, startDay, endMonth, endDay;
        if (!TryMonthDay(start, out startMonth, out startDay) || !TryMonthDay(end, out endMonth, out endDay)) { return false; }
        first = Day(year, startMonth, startDay);
        // Dates are compared as MMDD numbers. With "12-20" to "01-05", 105 < 1220, so the end
        // falls in the next year.
        bool wraps = endMonth * 100 + endDay < startMonth * 100 + startDay;
        // Adding a day makes the end exclusive, so that window in 2024 runs from Dec 20 2024 up to
        // Jan 6 2025.
        endExclusive = Day(wraps ? year + 1 : year, endMonth, endDay).AddDays(1);
        return true;
    }
}
