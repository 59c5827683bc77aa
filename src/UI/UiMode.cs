using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    // Which UI yields when ValheimMMO's UI and the optional SeneaL UI mod are both loaded and
    // overlap (minimap, map filters, game menu, nameplates, bag layout, crafting tabs).
    // The choice is settled once by Freeze; a changed setting takes effect on the next launch.
    public static class UiMode
    {
        public enum Kind { MMO, SeneaL }

        static ConfigEntry<Kind> _mode;
        static bool _installed;
        static string _foundBy = "";
        static bool _frozen, _frozenSeneal, _noticed;
        static readonly List<string> _stoodAside = new List<string>();

        public const string Warning =
            "SeneaL UI is installed: both UIs may overlap. Choose a UI mode in Settings.";

        public static void Bind(ConfigFile config)
        {
            _mode = config.Bind("UI", "Mode", Kind.MMO,
                "Which UI to use where ValheimMMO and the optional SeneaL UI mod overlap " +
                "(minimap, map filters, game menu, nameplates, bag layout, crafting extras...). " +
                "MMO: ours. SeneaL: ours step aside. Applies after a restart; " +
                "only has an effect when SeneaL UI is installed");
        }

        public static bool SenealInstalled
        {
            get
            {
                // Until the state is frozen, each read retries detection while nothing has been
                // found. After Freeze, the answer no longer changes.
                if (!_installed && !_frozen) Detect();
                return _installed;
            }
        }

        public static string FoundBy => _foundBy;

        public static Kind Chosen => _mode == null ? Kind.MMO : _mode.Value;

        static void Detect()
        {
            try
            {
                // The first plugin whose GUID or name contains "seneal", in any case, wins.
                foreach (var kv in Chainloader.PluginInfos)
                {
                    var guid = kv.Key ?? "";
                    var name = kv.Value?.Metadata?.Name ?? "";
                    if (guid.IndexOf("seneal", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _installed = true;
                        _foundBy = "plugin GUID " + guid;
                        return;
                    }
                    if (name.IndexOf("seneal", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _installed = true;
                        _foundBy = "plugin name " + name;
                        return;
                    }
                }
                // Fallback: an assembly name
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var an = a.GetName().Name ?? "";
                    if (an.IndexOf("seneal", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _installed = true;
                        _foundBy = "assembly " + an;
                        return;
                    }
                }
            }
            catch (Exception ex) { Plugin.Log?.LogDebug("UiMode.Detect: " + ex.Message); }
        }

        // Settle the choice once; later changes take effect on the next launch
        public static void Freeze()
        {
            if (_frozen) return;
            Detect();
            _frozen = true;
            // Snapshot: Seneal and Owns follow this value, not the live setting, until the next
            // launch.
            _frozenSeneal = _installed && Chosen == Kind.SeneaL;
            Plugin.Log.LogInfo(_installed
                ? $"SeneaL UI found ({_foundBy}); UI mode: " +
                  (_frozenSeneal ? "SeneaL (overlapping ValheimMMO UI steps aside)" : "MMO")
                : "SeneaL UI not installed; UI mode: MMO");
            if (_installed && !_frozenSeneal)
                Plugin.Log.LogWarning(Warning);
        }

        // Announce in the in-game chat, once, when play starts with both UIs overlapping
        public static void Tick()
        {
            // Waits for a local player so the notice lands in chat once play starts. It only fires
            // in MMO mode with SeneaL UI installed.
            if (_noticed || !_frozen || !_installed || _frozenSeneal || Player.m_localPlayer == null) return;
            // Set before the call so a failing Notice is not retried every tick.
            _noticed = true;
            try { ChatClient.Notice(Warning); }
            catch (Exception ex) { Plugin.Log.LogDebug("UiMode notice: " + ex.Message); }
        }

        // Snapshot of the current UI mode state
        public static object State() => new
        {
            senealInstalled = SenealInstalled,
            foundBy = _foundBy,
            chosen = Chosen.ToString(),
            seneal = Seneal,
            pendingRestart = _frozen && (_installed && Chosen == Kind.SeneaL) != _frozenSeneal,
            steppedAside = SteppedAside,
            features = Enum.GetNames(typeof(Feature))
        };

        // Active only when SeneaL UI is installed AND chosen
        public static bool Seneal => _frozen && _frozenSeneal;

        // Ownership check for an overlapping feature: true = run ours; false = SeneaL's
        // turn, so the owner must stand aside. Stepped-aside names are collected.
        public static bool Owns(Feature f)
        {
            // Before Freeze this is false, so every feature runs ours.
            if (!_frozenSeneal) return true;
            string name = f.ToString();
            // Each feature name is recorded once, on its first denied check.
            if (!_stoodAside.Contains(name)) _stoodAside.Add(name);
            return false;
        }

        /// <summary>
        /// A copy, so callers cannot alter the recorded list.
        /// </summary>
        public static IList<string> SteppedAside => _stoodAside.ToList();

        /// <summary>
        /// Ignored before Bind; a change applies only after a restart.
        /// </summary>
        public static void SetChosen(Kind k) { if (_mode != null) _mode.Value = k; }
    }
}
