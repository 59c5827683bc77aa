/*
 * Registers a "mount" console command each time the terminal initialises. The argument chooses
 * between listing owned mounts, dismounting, or toggling a mount, which defaults to the last
 * summoned and then the first owned.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.World;

namespace ValheimMMO.Mounts
{
    /// <summary>
    /// /mount in the game console: /mount (last used or first owned), /mount name,
    /// /mount list, /mount off. Summons through the same utility cast as the hotkey.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class MountCommands
    {
        [HarmonyPostfix]
        private static void Register()
        {
            new Terminal.ConsoleCommand("mount", "[name|list|off] - summon or dismiss a mount you own", args =>
            {
                // A null argument string counts as empty, and both keywords match without regard
                // to case.
                string arg = (args.ArgsAll ?? "").Trim();
                if (arg.Equals("list", StringComparison.OrdinalIgnoreCase))
                {
                    // Unknown ids fall back to the raw id so the list never drops an entry.
                    args.Context?.AddString(MountClient.Owned.Count == 0
                        ? "You own no mounts. Riding trainers sell them."
                        : "Your mounts: " + string.Join(", ", MountClient.Owned.Select(id => MountCatalog.Get(id)?.Name ?? id).ToArray())
                          + ". Riding: " + (MountCatalog.Tier(MountClient.Tier)?.Name ?? "none") + ".");
                    return;
                }

                if (arg.Equals("off", StringComparison.OrdinalIgnoreCase)) { MountClient.Dismount(""); return; }

                // A named mount goes through Find (id, exact name, then substring) without an
                // ownership check; Toggle's CanSummon refuses unowned ones.
                MountDef def = arg.Length > 0
                    ? MountCatalog.Find(arg)
                    : (MountCatalog.Get(MountClient.Last) ?? MountCatalog.All.FirstOrDefault(m => MountClient.Owns(m.Id)));
                if (def == null) { args.Context?.AddString(arg.Length == 0 ? "You own no mounts. Riding trainers sell them." : "No mount called '" + arg + "'."); return; }

                MountClient.Toggle(def);
            });
        }
    }

}
