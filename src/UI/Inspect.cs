using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Cosmetics;
using ValheimMMO.Guilds;
using ValheimMMO.Loot;
using ValheimMMO.Party;
using ValheimMMO.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.Social {
  // Look at another player and see their gear, level, class and guild.
  //
  // The request is routed to the machine that owns the inspected player's ZDO; that machine
  // answers with a package of its own player's details and worn items, which the asker unpacks
  // into throwaway ItemData objects for the window.
  public static class Inspect {
    const string RequestRpc = "ValheimMMO_InspectReq";
    /// <summary>
    /// The request carries no data. The answer carries the package built by Pack.
    /// </summary>
    const string AnswerRpc = "ValheimMMO_InspectAns";
    // How close the player must be to inspect.
    public const float Range = 30f;

    public static ConfigEntry<KeyCode> Key;

    public class Result {
      public string Name;
      public int Level;
      public string ClassId;
      public string Guild;
      public float ItemLevel;
      public readonly Dictionary<GearSlot, ItemDrop.ItemData> Gear = new Dictionary<GearSlot, ItemDrop.ItemData>();
    }
    public static Result Last { get; private set; }
    // What the last attempt said.
    public static string LastMessage { get; private set; }

    // The slots that are sent.
    public static readonly GearSlot[] Slots = {
      GearSlot.Head, GearSlot.Neck, GearSlot.Back, GearSlot.Chest, GearSlot.Legs,
      GearSlot.Belt, GearSlot.Utility, GearSlot.Ring1, GearSlot.Ring2,
      GearSlot.Trinket1, GearSlot.Trinket2, GearSlot.Set1Main, GearSlot.Set1Off,
      GearSlot.Set2Main, GearSlot.Set2Off, GearSlot.Wand, GearSlot.Quiver, GearSlot.Shoulders,
      GearSlot.Feet, GearSlot.Hands, GearSlot.Wrists, GearSlot.Shirt, GearSlot.Tabard
    };

    static ZRoutedRpc _registeredOn;
    /// <summary>
    /// Starts far enough back that the first ask is never throttled.
    /// </summary>
    static float _askedAt = -10f;
    // The peer asked last; only its answer is accepted.
    static long _askedPeer;
    /// <summary>
    /// Cleared outright once it holds more than 200 askers, to keep its size bounded.
    /// </summary>
    static readonly Dictionary<long, float> LastAnswered = new Dictionary<long, float>();

    public static void Bind(ConfigFile config) {
      Key = config.Bind("Keys", "Inspect", KeyCode.None,
        "Inspect the player you are looking at, else your target (their gear, level and class); also the right-click menu on a frame, or /inspect <name>");
    }

    // The hovered player is inspected, else the current target.
    public static void Tick() {
      if (ZRoutedRpc.instance == null) {
        _registeredOn = null;
        return;
      }
      if (_registeredOn != ZRoutedRpc.instance) {
        _registeredOn = ZRoutedRpc.instance;
        // Every machine can both ask and be asked, so both handlers are registered everywhere.
        _registeredOn.Register(RequestRpc, new Action<long>(RPC_Request));
        _registeredOn.Register<ZPackage>(AnswerRpc, RPC_Answer);
      }
      var me = Player.m_localPlayer;
      if (me == null || Key == null || Key.Value == KeyCode.None || UiKit.Typing || SettingsPanel.Capturing || !FeatureSwitches.Inspect || !ZInput.GetKeyDown(Key.Value)) {
        return;
      }
      // While chat, the console, a text input or the menu is open, the key is not ours.
      if (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) {
        return;
      }
      // The hovered creature is a private field, read through Traverse. The local player is never
      // inspected.
      if (Traverse.Create(me).Field<Character>("m_hoveringCreature").Value is Player aimed && aimed != me) {
        Ask(aimed);
      } else if (TargetTracker.Current(me) is Player foe && foe != me) {
        Ask(foe);
      }
    }

    public static void RegisterCommands() {
      new Terminal.ConsoleCommand("inspect", "<name> - see a nearby player's gear", args => {
        // ArgsAll keeps the whole text after the command, so a name with spaces matches. Names
        // compare case-insensitively.
        string name = args.Length >= 2 ? args.ArgsAll.Trim() : "";
        var who = Player.GetAllPlayers().FirstOrDefault(p => p != Player.m_localPlayer && string.Equals(p.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));
        if (name.Length == 0) {
          Say("Usage: inspect <name>, or right-click a party frame or your target" + (Key.Value != KeyCode.None ? " / press " + Key.Value : "") + ".");
        } else if (who == null) {
          Say(name + " is not nearby.");
        } else {
          Ask(who);
        }
      });
    }

    // Ask the player's owner; the answer comes back by RPC. Returns whether one is on the way.
    public static bool Ask(Player target) {
      var me = Player.m_localPlayer;
      var view = target != null ? target.GetComponent<ZNetView>() : null;
      if (me == null || view == null || !view.IsValid() || ZRoutedRpc.instance == null) {
        return false;
      }
      if (!FeatureSwitches.Inspect) {
        Say(FeatureSwitches.Off("Inspecting"));
        return false;
      }
      if (Vector3.Distance(me.transform.position, target.transform.position) > Range) {
        Say(target.GetPlayerName() + " is too far away to inspect.");
        return false;
      }
      // At most one ask a second.
      if (Time.time - _askedAt < 1f) {
        // The throttle only counts asks that were sent; refusals above do not reset it.
        return false;
      }
      // The owner of the target's ZDO is the machine running that player.
      _askedPeer = view.GetZDO().GetOwner();
      _askedAt = Time.time;
      LastMessage = null;
      ZRoutedRpc.instance.InvokeRoutedRPC(_askedPeer, RequestRpc);
      return true;
    }

    static void RPC_Request(long sender) {
      var me = Player.m_localPlayer;
      // Requests from this machine itself are ignored.
      if (me == null || sender == ZNet.GetUID() || !FeatureSwitches.Inspect) {
        return;
      }
      // One answer a second per asker.
      if (LastAnswered.TryGetValue(sender, out float when) && Time.time - when < 1f) {
        return;
      }
      // The asker's own player must be near.
      var asked = Player.GetAllPlayers().FirstOrDefault(p => p.GetComponent<ZNetView>()?.GetZDO()?.GetOwner() == sender);
      // 10 m of slack (40 m in all) beyond Range covers movement between the ask and the answer.
      if (asked == null || Vector3.Distance(asked.transform.position, me.transform.position) > Range + 10f) {
        return;
      }
      LastAnswered[sender] = Time.time;
      if (LastAnswered.Count > 200) {
        LastAnswered.Clear();
      }
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, Pack(me));
    }

    public static ZPackage Pack(Player p) {
      var data = ProgressionData.Get(p);
      var pkg = new ZPackage();
      // Unpack reads these fields in this exact order and refuses any other version.
      pkg.Write(1);
      pkg.Write(p.GetPlayerName());
      pkg.Write(data.Level);
      pkg.Write(data.ClassId ?? "");
      pkg.Write(GuildClient.State?.Name ?? "");
      pkg.Write(CharacterMenu.AverageItemLevel(p));
      // Hidden cosmetic slots are not sent.
      var gear = Slots.Where(s => !CosmeticSlots.Hidden(s)).Select(s => new KeyValuePair<GearSlot, ItemDrop.ItemData>(s, CharacterMenu.ItemIn(p, s))).Where(kv => kv.Value?.m_dropPrefab != null).ToList();
      pkg.Write(gear.Count);
      foreach (var kv in gear) {
        pkg.Write((int)kv.Key);
        pkg.Write(ItemCodec.Pack(kv.Value));
      }
      return pkg;
    }

    const int Version = 1;
    const int MaxPayload = 32768;
    /// <summary>
    /// Slots has 23 entries, so a full answer always fits under this limit.
    /// </summary>
    const int MaxPieces = 24;

    static void RPC_Answer(long sender, ZPackage pkg) {
      // Only the peer asked is answered, and only within 10 seconds and 32768 bytes.
      if (sender != _askedPeer || Time.time - _askedAt > 10f || pkg == null || pkg.Size() > MaxPayload) {
        return;
      }
      // Cleared so a second answer from the same peer is dropped.
      _askedPeer = 0;
      try {
        var result = Unpack(pkg);
        if (result == null) {
          return;
        }
        Last = result;
        InspectWindow.Show(result);
      } catch (Exception e) {
        // A malformed package throws while reading; nothing is shown.
        Plugin.Log.LogDebug("Inspect answer ignored: " + e.Message);
      }
    }

    // Every field bounded; returns null when the version or the shape is not one this build speaks.
    public static Result Unpack(ZPackage pkg) {
      if (pkg.ReadInt() != Version) {
        return null;
      }
      var result = new Result {
        Name = Clip(pkg.ReadString(), 40),
        Level = Mathf.Clamp(pkg.ReadInt(), 1, 999),
        ClassId = Clip(pkg.ReadString(), 24),
        Guild = Clip(pkg.ReadString(), 40),
        ItemLevel = Mathf.Clamp(pkg.ReadSingle(), 0f, 9999f)
      };
      int count = pkg.ReadInt();
      // A negative count or more than 24 pieces refuses the whole answer.
      if (count < 0 || count > MaxPieces) {
        return null;
      }
      for (int i = 0; i < count; i++) {
        // Unknown slots are still read, so the rest of the package stays aligned.
        var slot = (GearSlot)pkg.ReadInt();
        var item = ItemCodec.Unpack(pkg.ReadPackage());
        // Only known slots and a bounded amount of custom data; the item is cleaned to a single
        // worn piece at full durability.
        if (item != null && Slots.Contains(slot) && item.m_customData.Count <= 64) {
          item.m_stack = 1;
          // Quality is kept between 1 and the item's maximum, at least 1.
          item.m_quality = Mathf.Clamp(item.m_quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
          item.m_durability = item.GetMaxDurability();
          result.Gear[slot] = item;
        }
      }
      return result;
    }

    static string Clip(string s, int max) {
      // Rich-text tags are stripped before clipping, so "<b>Bob</b>" becomes "Bob". Null gives "".
      var plain = Regex.Replace(s ?? "", @"<[^>]*>", "");
      return plain.Length <= max ? plain : plain.Substring(0, max);
    }

    static void Say(string text) {
      LastMessage = text;
      PartyChat.Show(null, text, "#c8b48a", "Inspect");
    }
  }
}
