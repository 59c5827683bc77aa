using BepInEx.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ValheimMMO.Building;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Social {
  // Notable moments of the players: Epic and Legendary loot, achievements earned and level
  // milestones reached. Each character gets at most one entry per achievement or milestone.
  //
  // Staff characters and StreamerMode names are never recorded. The ring is kept per world in a
  // file under config/ValheimMMO/, written through Core.AtomicFile.
  //
  // Everything here is server authoritative: a client's report only leads to an entry once the
  // server's own record of the character bears it out.
  public static class Highlights {
    /// <summary>
    /// Client reports and the server handler share this RPC name, so both sides must use the same
    /// string.
    /// </summary>
    const string ReportRpc = "ValheimMMO_Highlight";
    // The most recent entries kept.
    public const int Kept = 200;
    // The level marks worth recording.
    public static readonly int[] Milestones = new int[] { 10, 20, 30, 40, 50, 60 };

    static ConfigEntry<bool> _enabled;
    static ConfigEntry<bool> _items;
    static ConfigEntry<bool> _achievements;
    static ConfigEntry<bool> _levels;

    /// <summary>
    /// The RPC manager this handler was registered on; a new manager after a reconnect needs its
    /// own registration.
    /// </summary>
    static ZRoutedRpc _registeredOn;
    static Store _store;
    static string _world;
    static bool _dirty;
    static float _nextSave;
    static float _nextCheck;

    /// <summary>
    /// True until Bind has run, so recording is on by default.
    /// </summary>
    public static bool Enabled => _enabled == null || _enabled.Value;

    public static void Bind(ConfigFile config) {
      _enabled = ServerConfig.Bind(config, "Highlights", "Enabled", true,
        "Record highlights (rare finds, achievements, level milestones) for the Admin API and the Discord bot's hall of heroes");
      _items = ServerConfig.Bind(config, "Highlights", "Items", true,
        "Record Epic and Legendary items players loot");
      _achievements = ServerConfig.Bind(config, "Highlights", "Achievements", true,
        "Record achievements players earn");
      _levels = ServerConfig.Bind(config, "Highlights", "Levels", true,
        "Record characters reaching level 10, 20, 30, 40, 50 and 60");
    }

    /// <summary>
    /// Empty names, staff names and StreamerMode names are never recorded.
    /// </summary>
    public static bool MayName(string name) {
      return !string.IsNullOrEmpty(name) && !CharacterServer.IsGmName(name) && !StreamerMode.Is(name);
    }

    // --- Recording ----------------------------------------------------------------------

    // key (a:<id>, l:<level>) marks the thing as done for that character, for good.
    static bool Add(string key, Entry e) {
      if (_store == null || !Enabled || !MayName(e.Name)) {
        return false;
      }
      // Done ignores case, so "Bjorn|a:x" and "bjorn|a:x" are one mark. A null key (loot) is never
      // checked, so every find makes its own entry.
      if (key != null && !_store.Done.Add(e.Name + "|" + key)) {
        return false;
      }
      var rec = CharacterServer.ByName(e.Name);
      e.ClassId = rec?.ClassId ?? "";
      e.Class = ClassRegistry.Get(e.ClassId)?.Name ?? "";
      // Only filled when the caller gave no level; level entries and OnLegendary bring their own.
      if (e.Level <= 0) {
        e.Level = rec != null ? rec.Level : 0;
      }
      e.Realm = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
      e.At = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      // Strictly increasing ids, even when the clock stands still.
      e.Id = Math.Max(_store.LastId + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
      // LastId is saved with the store, so ids keep increasing across restarts. If the last id was
      // 5000 and the clock reads 4990 ms, this id is 5001.
      _store.LastId = e.Id;
      _store.Ring.Add(e);
      // The oldest entry drops out, so at most Kept (200) are held. Its Done mark stays, so the
      // same achievement or milestone can never be recorded again.
      if (_store.Ring.Count > Kept) {
        _store.Ring.RemoveAt(0);
      }
      _dirty = true;
      Plugin.Log.LogInfo("Highlight: " + e.Kind + " " + e.Name + " " + (e.Item ?? e.Title ?? e.Milestone.ToString()));
      return true;
    }

    // Epic and Legendary loot.
    public static void OnItem(string name, ItemDrop.ItemData item, string place) {
      if (item == null || (_items != null && !_items.Value) || !LootRoller.HasRarity(item)) {
        return;
      }
      var r = LootRoller.GetRarity(item);
      // Relies on the Rarity order: only Epic and anything above it is recorded.
      if (r < Rarity.Epic) {
        return;
      }
      Add(null, new Entry {
        Kind = "item", Name = name, Item = ItemName(item), Rarity = r.ToString(),
        Color = LootRoller.RarityColor(r), Place = Clean(place)
      });
    }

    // A Legendary find known only by its name, place and level.
    public static void OnLegendary(string name, string itemName, string place, int level) {
      if (_items != null && !_items.Value) {
        return;
      }
      // Rarity is not checked here; the caller vouches for Legendary.
      Add(null, new Entry {
        Kind = "item", Name = name, Item = itemName, Rarity = Rarity.Legendary.ToString(),
        Color = LootRoller.RarityColor(Rarity.Legendary), Place = Clean(place), Level = level
      });
    }

    static string ItemName(ItemDrop.ItemData item) {
      // A blueprint title wins over the item's localized name.
      string name = Blueprints.Title(item) ?? Localization.instance.Localize(item.m_shared.m_name);
      // Quality 1 is left unmarked.
      return item.m_quality > 1 ? name + " ★" + item.m_quality : name;
    }

    static string Clean(string s) {
      if (string.IsNullOrWhiteSpace(s)) {
        return "";
      }
      // Whitespace runs become one space and the text is cut to 80 characters, e.g. "  Black
      // Forest " becomes "Black Forest".
      s = Regex.Replace(s.Trim(), @"\s+", " ");
      return s.Substring(0, Math.Min(80, s.Length));
    }

    // --- Reading ------------------------------------------------------------------------

    // The newest entries after a given id, oldest first.
    public static IEnumerable<Entry> After(long after, int limit) {
      if (_store == null) {
        return Enumerable.Empty<Entry>();
      }
      // Ring is in insertion order, so ids rise from front to back.
      var list = _store.Ring.Where(e => e.Id > after).ToList();
      // Keeps the newest `limit` of the matches, clamped to 1..Kept. With 50 matches and a limit
      // of 20, the first 30 are skipped.
      return list.Skip(Math.Max(0, list.Count - UnityEngine.Mathf.Clamp(limit, 1, Kept)));
    }

    // --- Achievements and milestones, reported by the client ----------------------------

    // Sent from the player's own machine; the server checks it against its own record.
    public static void ReportAchievement(string id) {
      if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(id)) {
        return;
      }
      var pkg = new ZPackage();
      pkg.Write("a");
      pkg.Write(id);
      ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, pkg);
    }

    // Every mark passed by a level-up (one level-up can pass several).
    public static void ReportLevels(int from, int to) {
      if (ZRoutedRpc.instance == null) {
        return;
      }
      // Going from 18 to 31 reports 20 and 30.
      foreach (int m in Milestones) {
        if (m > from && m <= to) {
          var pkg = new ZPackage();
          pkg.Write("l");
          pkg.Write(m.ToString());
          ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, pkg);
        }
      }
    }

    // At most one achievement report every 0.2 seconds per sender.
    static readonly Dictionary<long, float> LastFrom = new Dictionary<long, float>();

    static void RPC_Report(long sender, ZPackage pkg) {
      if (!Enabled || _store == null) {
        return;
      }
      // The name comes from the server's mapping of the sender, never from the package, so nobody
      // can claim for another character.
      if (!(CharacterServer.CharacterOf(sender) is string name) || name.Length == 0) {
        return;
      }
      // "a" carries an achievement id and "l" a milestone as decimal text. Any other kind is
      // ignored.
      string kind = pkg.ReadString();
      string value = pkg.ReadString();
      // Milestone reports are bounded by Milestones, and one level-up may send several at once.
      if (kind != "l") {
        if (LastFrom.TryGetValue(sender, out float last) && UnityEngine.Time.realtimeSinceStartup - last < 0.2f) {
          return;
        }
        LastFrom[sender] = UnityEngine.Time.realtimeSinceStartup;
      }
      if (kind == "a") {
        Achievement(name, value);
      } else if (kind == "l" && int.TryParse(value, out var milestone)) {
        Level(name, milestone);
      }
    }

    /// <summary>
    /// Claims waiting for the server's record. They are dropped when the connection goes away.
    /// </summary>
    static readonly List<Claim> Pending = new List<Claim>();

    // An achievement becomes an entry once the character's save summary carries it; until then
    // the claim waits, and after 30 minutes it is let go. `verified` is the server's own
    // certainty and is recorded at once. Hidden achievements, and those whose visibility is
    // "earned" or in a zone not yet open, are never recorded.
    public static bool Achievement(string name, string id, bool verified = false) {
      if (_achievements != null && !_achievements.Value) {
        return false;
      }
      if (!MayName(name)) {
        return false;
      }
      var a = Achievements.Get(id);
      if (a == null || !Achievements.Enabled || a.hidden) {
        return false;
      }
      string visibility = Achievements.VisibilityOf(a);
      if (visibility == "earned") {
        return false;
      }
      // An achievement tied to a zone that is not open yet is not recorded.
      if (visibility.StartsWith("zone:", StringComparison.Ordinal) && int.TryParse(visibility.Substring(5), out var achTier)) {
        // "zone:3" looks up the zone with tier 3. If no zone has that tier, the achievement is not
        // held back.
        var zone = Zones.All.FirstOrDefault(z => z.Tier == achTier);
        if (zone != null && !OpenZones.IsOpen(zone)) {
          return false;
        }
      }
      // Server-certain achievements skip the wait. Add still refuses a repeat through Done.
      if (verified) {
        return Add("a:" + a.id, Of(a, name));
      }
      // Refused if already recorded, if the same claim is pending, or if the character already has
      // 10 claims waiting.
      if (_store == null || _store.Done.Contains(name + "|a:" + a.id) || Pending.Count(c => c.Name == name) >= 10 ||
          Pending.Any(c => c.Name == name && c.Achievement == a.id)) {
        return false;
      }
      Pending.Add(new Claim { Name = name, Achievement = a.id, At = UnityEngine.Time.realtimeSinceStartup });
      // Settling at once records the claim right away when the summary already carries it.
      Settle();
      return true;
    }

    static Entry Of(Achievements.Def a, string name) {
      return new Entry { Kind = "achievement", Name = name, Title = a.name, Description = a.description, Points = a.points };
    }

    // A level milestone becomes an entry once the server's record of the character has reached it.
    public static bool Level(string name, int milestone) {
      // The milestone must be one of Milestones and not above the level cap. With a cap of 40, 50
      // and 60 are refused.
      if (_store == null || (_levels != null && !_levels.Value) || !MayName(name) || Array.IndexOf(Milestones, milestone) < 0 ||
          milestone > OpenZones.LevelCap) {
        return false;
      }
      if (_store.Done.Contains(name + "|l:" + milestone) || Pending.Any(c => c.Name == name && c.Milestone == milestone)) {
        return false;
      }
      Pending.Add(new Claim { Name = name, Milestone = milestone, At = UnityEngine.Time.realtimeSinceStartup });
      Settle();
      return true;
    }

    static void Settle() {
      // Walks backwards so RemoveAt does not skip the next claim.
      for (int i = Pending.Count - 1; i >= 0; i--) {
        var c = Pending[i];
        if (c.Achievement != null) {
          var s = CharacterServer.SummaryOf(c.Name);
          var a = Achievements.Get(c.Achievement);
          if (a != null && s != null && s.AchEarned.ContainsKey(a.id)) {
            Pending.RemoveAt(i);
            Add("a:" + a.id, Of(a, c.Name));
          } else if (a == null || UnityEngine.Time.realtimeSinceStartup - c.At > 1800) {
            Pending.RemoveAt(i);
          }
        } else {
          var rec = CharacterServer.ByName(c.Name);
          // Level is recorded as the milestone itself, not the character's current level.
          if (rec != null && rec.Level >= c.Milestone) {
            Pending.RemoveAt(i);
            Add("l:" + c.Milestone, new Entry {
              Kind = "level", Name = c.Name, Milestone = c.Milestone, Level = c.Milestone
            });
          } else if (UnityEngine.Time.realtimeSinceStartup - c.At > 900) {
            Pending.RemoveAt(i);
          }
        }
      }
    }

    // --- Persistence --------------------------------------------------------------------

    static string PathFor(string world) {
      // Every character outside letters, digits, '_' and '-' becomes '_', so "My World!" gives
      // highlights_My_World_.json.
      return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "highlights_" +
        Regex.Replace(world, @"[^A-Za-z0-9_\-]", "_") + ".json");
    }

    // Called every frame: register against the current manager, follow world switches, save.
    public static void Tick() {
      // Connection gone: unsaved entries are flushed, then the world and claims are forgotten so
      // the next world loads fresh.
      if (ZRoutedRpc.instance == null || ZNet.instance == null) {
        _registeredOn = null;
        if (_dirty) {
          Save();
        }
        _store = null;
        _world = null;
        Pending.Clear();
        return;
      }
      if (_registeredOn != ZRoutedRpc.instance) {
        _registeredOn = ZRoutedRpc.instance;
        // Registered on every machine, but only the server acts on a report.
        ZRoutedRpc.instance.Register<ZPackage>(ReportRpc, (sender, pkg) => {
          if (ZNet.instance != null && ZNet.instance.IsServer()) {
            RPC_Report(sender, pkg);
          }
        });
      }
      // Clients never hold a store.
      if (!ZNet.instance.IsServer()) {
        return;
      }
      string world = ZNet.instance.GetWorldName();
      // An empty world name leaves the store unloaded until the name is known.
      if (!string.IsNullOrEmpty(world) && world != _world) {
        Load(world);
      }
      if (UnityEngine.Time.time >= _nextCheck) {
        _nextCheck = UnityEngine.Time.time + 5f;
        if (Pending.Count > 0) {
          Settle();
        }
      }
      // Saves at most every 30 seconds. _nextSave starts at 0, so the first save is immediate.
      if (_dirty && UnityEngine.Time.time >= _nextSave) {
        _nextSave = UnityEngine.Time.time + 30f;
        Save();
      }
    }

    static void Load(string world) {
      _world = world;
      try {
        // An unreadable or empty file gives an empty store, and the next save replaces the file.
        _store = AtomicFile.Load(PathFor(world), "Highlights",
          s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store();
      } catch (Exception ex) {
        Plugin.Log.LogWarning("Highlights: could not read the file: " + ex.Message);
        _store = new Store();
      }
      _store.Ring = _store.Ring ?? new List<Entry>();
      // Rebuilt so the marks always compare case-insensitively and are never null, whatever the
      // file held.
      _store.Done = new HashSet<string>(_store.Done ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase);
    }

    static void Save() {
      _dirty = false;
      if (_store == null || _world == null) {
        return;
      }
      AtomicFile.WriteAllText(PathFor(_world), JsonConvert.SerializeObject(_store));
    }

    // Testing only: puts one entry through the rules above. "level" uses number as the
    // milestone, "item" as the rarity 3 (Epic) or 4 (Legendary); an achievement is treated as
    // verified.
    public static bool TestAdd(string kind, string name, string text, int number) {
      if (kind == "level") {
        // The mark is removed so the same test can run again. It still waits for the server's
        // record to reach the level.
        _store?.Done.Remove(name + "|l:" + number);
        return Level(name, number);
      }
      if (kind == "achievement") {
        return Achievement(name, text, true);
      }
      // Any number below 4 gives Epic.
      var r = number >= 4 ? Rarity.Legendary : Rarity.Epic;
      return Add(null, new Entry { Kind = "item", Name = name, Item = text, Rarity = r.ToString(), Color = LootRoller.RarityColor(r), Place = "Test" });
    }

    // Realm is the world the entry happened on, Level the character's level at that moment.
    public class Entry {
      public long Id;
      public long At;
      public string Kind;
      public string Name;
      public string ClassId;
      public string Class;
      public string Realm;
      public int Level;
      public string Item;
      public string Rarity;
      public string Color;
      public string Place;
      public string Title;
      public string Description;
      public int Points;
      public int Milestone;
    }

    class Store {
      public long LastId;
      public List<Entry> Ring = new List<Entry>();
      public HashSet<string> Done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Holds either an Achievement or a Milestone. Settle tells them apart by Achievement being
    /// null.
    /// </summary>
    class Claim {
      public string Name;
      public int Milestone;
      public string Achievement;
      public float At;
    }
  }
}
