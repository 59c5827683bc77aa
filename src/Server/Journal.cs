/*
 * Plain data classes for character journals: a store maps string keys to records, and each record
 * holds entries plus a title list. An entry has kind, id, title, zone, a time, and a position
 * valid only when HasPos is set.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>One entry in a character's journal.</summary>
    public class JournalEntry
    {
        public string Kind;
        public string Id;
        public string Title;
        public string Zone;
        public float X, Z;    // position, when HasPos
        public bool HasPos;
        public long At;
    }

    public class JournalRecord
    {
        public List<JournalEntry> Entries = new List<JournalEntry>();
        public List<string> Titles = new List<string>();
    }

    public class JournalStore
    {
        public Dictionary<string, JournalRecord> Characters = new Dictionary<string, JournalRecord>();
    }
}
