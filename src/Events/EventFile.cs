namespace ValheimMMO.Events;

using System;
using System.Collections.Generic;
using ValheimMMO.Quests;

// The seasonal events config: the events and the cosmetics they award.
[Serializable]
public class EventFile
{
    public List<EventDef> events = new List<EventDef>();
    public List<EventCosmetic> cosmetics = new List<EventCosmetic>();
}

[Serializable]
public class EventDef
{
    public string id;
    public string name;
    public string holiday;
    public string start;
    public string end;
    /// <summary>
    /// This is "easter", "table" or "nthdow:MONTH:N:DOW". When it is set, start and end are ignored
    /// and offset and days shape the window.
    /// </summary>
    public string rule;
    public int offset;
    /// <summary>
    /// Keyed by year, for example "2025", with "MM-DD" values.
    /// </summary>
    public Dictionary<string, string> table;
    public List<string> whispers;
    public string fx;
    public string announce;
    public string npc;
    public string cosmetic;
    public string achievement;
    /// <summary>
    /// Window length for rule-based events. Values below 1 count as 1.
    /// </summary>
    public int days = 1;
    public List<VendorItem> vendor = new List<VendorItem>();
    public List<QuestDef> quests = new List<QuestDef>();
    public List<EventDecor> decorations = new List<EventDecor>();
}

// A decoration: a prefab, its offset and yaw, placed relative to a building, an NPC spot or the camp's origin.
[Serializable]
public class EventDecor
{
    public string p;
    public float x;
    public float y;
    public float z;
    public float yaw;
    public string building;
    public string npc;
    /// <summary>
    /// An empty value also means the starter camp. See EventDecorations.Applies.
    /// </summary>
    public string camp = "starter";
}

[Serializable]
public class EventCosmetic
{
    public string id;
    public string name;
    public string description;
    public string icon;
    public string colorA;
    public string colorB;
    /// <summary>
    /// Used when the config omits a kind.
    /// </summary>
    public string kind = "Aura";
}
