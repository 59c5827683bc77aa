using System;
using System.Collections.Generic;

namespace ValheimMMO.Events
{
    /// <summary>
    /// A source of calendar entries (GameCalendar.Register): the dated things it knows of that
    /// touch the window from <paramref name="fromUtc"/> to <paramref name="toUtc"/>, as seen at
    /// <paramref name="nowUtc"/>.
    /// </summary>
    public delegate IEnumerable<CalendarEntry> CalendarProvider(DateTime fromUtc, DateTime toUtc, DateTime nowUtc);
}
