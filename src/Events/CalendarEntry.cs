/*
 * A data record for one calendar row: text, flags and an optional UTC span, plus helpers telling
 * whether it repeats or runs at a given instant.
 */
namespace ValheimMMO.Events;

using System;

public class CalendarEntry
{
    public string Id, Title, Detail, Category;
    public bool AllDay, Always, Forced;
    public string Camp, Guild;
    public string ColourHex;
    public string Kind, CampName;
    public int EventId, Interested;
    public bool Mine, CanCancel;
    public string Repeat = "";
    public bool Regular { get { return Always || !string.IsNullOrEmpty(Repeat); } }
    /// <summary>
    /// MinValue means no span, so RunningAt never matches unless Always is set.
    /// </summary>
    public DateTime Start = DateTime.MinValue, End = DateTime.MinValue;
    /// <summary>True for always-on entries, or while the instant falls inside the entry's span.</summary>
    public bool RunningAt(DateTime utc) { return Always || (Start != DateTime.MinValue && utc >= Start && utc < End); }
}
