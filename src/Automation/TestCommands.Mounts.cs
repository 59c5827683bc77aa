/*
 * Routes the mount test commands: reading state, granting and resetting mounts, learning and
 * buying, summoning, riding, damage probes, the action bar and the trainer dialog.
 * `TryHandleMounts` matches the command name and reads arguments from the JSON object, returning
 * false for names it does not handle. Admin commands need an active `MountServer` and find their
 * target through `FirstPlayerName`, which prefers the host's own character and then the first
 * connected peer. The other commands act on the local player through `MountClient`, `ActionBar`,
 * `RidingTrainerDialog` or `HitData` built here.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using ValheimMMO.Classes;
using ValheimMMO.Mounts;
using ValheimMMO.Npcs;
using ValheimMMO.Quests;
using ValheimMMO.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.Automation;

// Mounts: the riding trainers, the mounts they sell, and the rider's test hooks.
public static partial class TestCommands
{
    private static bool TryHandleMounts(string cmd, JObject args, out object result)
    {
        result = null;
        switch (cmd)
        {
            case "mounts_state":
            {
                // Without a client, return the SERVER's own tables: what an admin reads once no client
                // ever joins a dedicated / test server.
                bool client = Player.m_localPlayer != null || !TestBridge.IsServer;
                // On a client, the server's state is added only when a `MountServer` is active in
                // the same process, as on a host. Gold is 0 without a local player, and `casting`
                // is null when nothing is being cast.
                result = client
                    ? new
                    {
                        state = MountClient.State(),
                        gold = Player.m_localPlayer != null ? Currency.Gold.Get(Player.m_localPlayer) : 0L,
                        casting = AbilityRunner.Casting?.Ability.Name,                   // the riding tricks
                        dialog = RidingTrainerDialog.IsOpen,
                        server = MountServer.Active ? MountServer.State() : null,
                    }
                    : (object)MountServer.State();
                return true;
            }

            case "mount_grant":
            {
                if (!MountServer.Active) throw new System.InvalidOperationException("mounts: run this on the server (or the host)");
                // Without a name, the target is the host's own character or the first peer. A
                // missing tier is passed as -1, and a revoke happens only for an explicit true.
                string who = (string)args["name"] ?? FirstPlayerName();
                result = MountServer.AdminGrant(who, args["tier"]?.Value<int>() ?? -1,
                                                (string)args["mount"], args["revoke"]?.Value<bool>() == true);
                return true;
            }

            case "mount_reset":
            {
                if (!MountServer.Active) throw new System.InvalidOperationException("mounts: run this on the server (or the host)");
                string who = (string)args["name"] ?? FirstPlayerName();
                // Revoke every mount first, then set the riding tier back to 0.
                foreach (MountDef m in MountCatalog.All)
                    MountServer.AdminGrant(who, -1, m.Id, revoke: true);
                // The returned result comes only from this last call; the results of the per-mount
                // revokes are dropped.
                result = MountServer.AdminGrant(who, 0, null, revoke: false);
                return true;
            }

            case "mount_learn":
            {
                // The tier defaults to 1, and a number the catalog has no tier for throws before
                // any gold is touched.
                RidingTier t = MountCatalog.Tier(args["tier"]?.Value<int>() ?? 1)
                               ?? throw new System.ArgumentException("tier 1-3");
                result = new { ok = MountClient.Learn(Me, t), gold = Currency.Gold.Get(Me) };
                return true;
            }

            case "mount_buy":
            {
                // An unknown or missing mount id throws before `Buy` is called.
                MountDef m = MountCatalog.Find((string)args["mount"]) ?? throw new System.ArgumentException("mount");
                result = new { ok = MountClient.Buy(Me, m), gold = Currency.Gold.Get(Me) };
                return true;
            }

            case "mount_raw_learn":
            {
                // Negative probe: a stale claim, no claim at all.
                Player p = Me;
                // Defaults are tier 1, price 0 and pay true. The values go to `RawLearn`
                // unchecked, so a probe can send any tier or price.
                int tier = args["tier"]?.Value<int>() ?? 1;
                long price = args["price"]?.Value<long>() ?? 0;
                bool pay = args["pay"]?.Value<bool>() ?? true;
                MountClient.RawLearn(p, tier, price, pay);
                result = new { ok = true, gold = Currency.Gold.Get(Me) };
                return true;
            }

            case "mount_raw_buy":
            {
                Player p = Me;
                string id = (string)args["mount"];
                long price = args["price"]?.Value<long>() ?? 0;
                bool pay = args["pay"]?.Value<bool>() ?? true;
                // Same as the raw learn: the mount id, price and pay flag go through to `RawBuy`
                // as given.
                MountClient.RawBuy(p, id, price, pay);
                result = new { ok = true, gold = Currency.Gold.Get(Me) };
                return true;
            }

            case "mount_can":
            {
                // Unlike summon, an unknown id is not rejected here; `Find`'s result, null
                // included, goes straight to `CanSummon`.
                MountDef m = MountCatalog.Find((string)args["mount"]);
                result = new { refusal = MountClient.CanSummon(Me, m) };
                return true;
            }

            case "mount_summon":
            {
                MountDef m = MountCatalog.Find((string)args["mount"]) ?? throw new System.ArgumentException("mount");
                if (args["cast"]?.Value<bool>() == true) MountClient.Toggle(m);   // cast bar + hold rule
                else MountClient.SummonNow(m);                                    // instant, for the conditions
                // `casting` is read right after the call, so it is set only when the cast path
                // started a cast bar.
                result = new { slot = m.Id, casting = AbilityRunner.Casting?.Ability.Name };
                return true;
            }

            case "mount_dismiss":
                // A missing reason is passed as an empty string, never null.
                MountClient.Dismount(why: (string)args["why"] ?? "");
                result = new { riding = MountClient.Riding };
                return true;

            case "mount_drive":
                // The ride lasts 3 seconds when no time is given.
                MountClient.TestDrive(args["seconds"]?.Value<float>() ?? 3f);    // simulate the stick
                result = new { riding = MountClient.Riding };
                return true;

            case "mount_hurt":
            {
                // Damage the RIDER: the dismount-on-hurt path takes the player off.
                var hit = new HitData();
                // The generic damage field is set, with 1 point by default, aimed at the player's
                // centre.
                hit.m_damage.m_damage = args["damage"]?.Value<float>() ?? 1f;
                hit.m_point = Me.GetCenterPoint();
                Me.Damage(hit);
                result = new { health = Me.GetHealth() };
                return true;
            }

            case "mount_strike":
            {
                // Damage the MOUNT.
                var mount = MountClient.Mount ?? throw new System.InvalidOperationException("not riding");
                // Health is read before the hit so a driver can compare it with the mount's health
                // afterwards; the default hit is 5 blunt.
                float before = mount.GetHealth();
                var hit = new HitData();
                hit.m_damage.m_blunt = args["damage"]?.Value<float>() ?? 5f;
                hit.m_point = mount.GetCenterPoint();
                mount.Damage(hit);
                result = new { before };
                return true;
            }

            case "mount_bar":
            {
                // The action bar slot holding the mount's summon; clear empties every slot that holds it.
                string id = (string)args["mount"] ?? "lox";
                // Slots 0 to 39 are scanned. Every slot whose raw value is "M:" plus the id is
                // emptied, not just the first.
                if (args["clear"]?.Value<bool>() == true)
                {
                    for (int i = 0; i < 40; i++)
                        if (ActionBar.SlotRaw(Me, i) == "M:" + id) ActionBar.SetSlotRaw(Me, i, "");
                    result = new { mount = id };
                    return true;
                }
                {
                    bool moved = ActionBar.PlaceMount(Me, id);
                    // `FirstOrDefault` gives 0 when no slot matches, so slot 0 is ambiguous; `raw`
                    // shows whether slot 0 really holds the mount.
                    int slot = Enumerable.Range(0, 40).FirstOrDefault(i => ActionBar.SlotRaw(Me, i) == "M:" + id);
                    result = new { moved, slot, raw = ActionBar.SlotRaw(Me, slot) };
                    return true;
                }
            }

            case "mount_dialog":
            {
                if (args["close"]?.Value<bool>() == true) { RidingTrainerDialog.Close(); result = new { open = false }; return true; }
                // Picks the nearest loaded NPC whose def has role "riding". With none loaded, the
                // result reports the dialog closed.
                var npc = UnityEngine.Object.FindObjectsByType<QuestNpc>(UnityEngine.FindObjectsSortMode.None)
                              .Where(n => n.Def != null && n.Def.role == "riding")
                              .OrderBy(n => UnityEngine.Vector3.Distance(n.transform.position, Me.transform.position)).FirstOrDefault();
                if (npc == null) { result = new { open = false, far = false }; return true; }
                // The dialog opens only within 5 units; farther away the result still carries the
                // trainer's id and position.
                if (UnityEngine.Vector3.Distance(npc.transform.position, Me.transform.position) <= 5f)
                    RidingTrainerDialog.Open(npc);   // out of arm's reach there is no dialog to assert
                result = new { open = RidingTrainerDialog.IsOpen, far = true, id = npc.Def.id, title = npc.Def.title,
                               teaches = RidingTrainerDialog.IsOpen && RidingTrainerDialog.Teaches,
                               x = npc.transform.position.x, z = npc.transform.position.z };
                return true;
            }

            // The home trainer id is fixed here, and each def's `home` flag compares its id with
            // the same constant.
            case "mount_trainers":
                // Every riding trainer in the quest database, with the home trainer and the team camp.
                result = new
                {
                    home = "arnbjorn", team = "plains",
                    defs = QuestManager.Db.npcs.Where(n => n.role == "riding")
                               .Select(n => (object)new
                               {
                                   id = n.id, name = n.name, title = n.title, camp = n.camp ?? "starter",
                                   home = n.id == "arnbjorn",
                               }).ToArray(),
                };
                return true;

            default:
                return false;
        }
    }

    // The player an admin command acts on: the host's own character when there is one.
    private static string FirstPlayerName()
    {
        // On a host with a character, that character's name is used. Otherwise the name comes from
        // the first peer's uid, and with no peers the method throws.
        if (Player.m_localPlayer != null && !ZNet.instance.IsDedicated()) return Player.m_localPlayer.GetPlayerName();
        ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault()
                        ?? throw new System.ArgumentException("no player online");
        return Pets.PetServer.NameOfPeer(peer.m_uid);
    }
}
