/*
 * Small sealed helper classes that each hold a few values in public fields and expose predicates,
 * distance keys or projections that take one game object at a time. A caller fills the fields,
 * then hands the methods to LINQ calls such as Where, OrderBy or Select. Most projections build
 * anonymous objects that snapshot live game state, such as characters, camps, nameplates, ocean
 * finds and armor definitions, as flat values. The fields are the only state a helper holds, so
 * they must be set before any method runs. Several methods also read the static Me player or query
 * game managers directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Bank;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Humans;
using ValheimMMO.Loot;
using ValheimMMO.Map;
using ValheimMMO.MiniGames;
using ValheimMMO.Npcs;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Sailing;
using ValheimMMO.Server;
using ValheimMMO.Server.Identity;
using ValheimMMO.World;
using ValheimMMO.WowHud;
using Object = UnityEngine.Object;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Re-reads the guild argument from args on every call, so changing args between calls
        /// changes the result; the comparison ignores case.
        /// </summary>
        private sealed class GuildNameFilter
        {
            public JObject args;
            internal bool Matches(ValheimMMO.Guilds.Guild x) =>
                                        string.Equals(x.Name, (string)args["guild"], StringComparison.OrdinalIgnoreCase);
        }
        private sealed class IdExclusion
        {
            public string id;
            /// <summary>
            /// Keeps every string that differs from id; the comparison is ordinal and
            /// case-sensitive.
            /// </summary>
            internal bool IsOther(string x) => x != id;
        }
        /// <summary>
        /// Distances here are measured on the XZ plane, so height differences are ignored.
        /// </summary>
        private sealed class NearbyHumans
        {
            public Player p;
            public float r;
            /// <summary>
            /// A character counts only when it is non-null, its prefab is listed by HumanRoster,
            /// and it is strictly closer than r, so one at exactly r is excluded.
            /// </summary>
            internal bool InRange(Character c) => c != null && HumanRoster.IsHuman(Utils.GetPrefabName(c.gameObject)) &&
                                    Utils.DistanceXZ(c.transform.position, p.transform.position) < r;
            internal float DistanceTo(Character c) => Utils.DistanceXZ(c.transform.position, p.transform.position);
            /// <summary>
            /// Each component and the ZDO may be absent, and every field that reads them falls back
            /// to 0, null or -1 rather than throwing.
            /// </summary>
            internal object Describe(Character c)
            {
                var he = c.GetComponent<HumanEnemy>();
                var h = c as Humanoid;
                var nv = c.GetComponent<ZNetView>();
                // The ZDO is read only through a valid view; otherwise z stays null and the
                // ZDO-backed fields take their fallbacks.
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                var ai = c.GetComponent<MonsterAI>();
                var ve = c.GetComponent<VisEquipment>();
                var an = c.GetComponentInChildren<Animator>();
                // dist is rounded to one decimal and hp to whole numbers. modelIndex is -1 with no
                // ZDO but 0 when the ZDO lacks the key, so the two cases stay distinct; chest2 and
                // right give 0 in both. enemyArmed and alerted are null, not false, when the
                // component is missing.
                return new
                {
                    id = c.gameObject.GetInstanceID(), prefab = Utils.GetPrefabName(c.gameObject), name = c.m_name,
                    type = c.GetType().Name, faction = c.m_faction.ToString(), group = c.m_group,
                    tamed = c.GetComponent<Tameable>() != null,
                    dist = Math.Round(Utils.DistanceXZ(c.transform.position, p.transform.position), 1),
                    hp = Math.Round(c.GetHealth()), maxHp = Math.Round(c.GetMaxHealth()),
                    level = MobLevels.EffectiveLevel(c), rank = MobLevels.GetRank(c).ToString(), dead = c.IsDead(),
                    ownerId = z != null ? z.GetOwner() : 0L,
                    owned = nv != null && nv.IsOwner(),
                    camp = z?.GetString("ValheimMMO.BanditCamp", ""),
                    enemySeed = he != null ? he.Seed : 0,
                    enemyArmed = he != null ? (bool?)he.Armed : null,
                    look = he?.Look == null ? null : new
                    {
                        model = he.Look.Model, hair = he.Look.Hair, beard = he.Look.Beard,
                        helmet = he.Look.Helmet, chest = he.Look.Chest, legs = he.Look.Legs, cape = he.Look.Cape,
                        weapon = he.Look.Weapon, shield = he.Look.Shield, backup = he.Look.Backup,
                        skin = new[] { Math.Round(he.Look.Skin.x, 2), Math.Round(he.Look.Skin.y, 2), Math.Round(he.Look.Skin.z, 2) }
                    },
                    modelIndex = z?.GetInt(ZDOVars.s_modelIndex, 0) ?? -1,
                    chest2 = z?.GetInt(ZDOVars.s_chestItem, 0) ?? 0,
                    right = z?.GetInt(ZDOVars.s_rightItem, 0) ?? 0,
                    rightPrefab = h?.RightItem?.m_dropPrefab?.name,
                    leftPrefab = h?.LeftItem?.m_dropPrefab?.name,
                    invCount = h != null ? h.GetInventory().GetAllItems().Select(i => new {
                        prefab = i.m_dropPrefab?.name ?? "?", equipped = i.m_equipped, dmg = Math.Round(HumanGear.Total(i.GetDamage())),
                        attackRange = i.m_shared.m_aiAttackRange, attackRangeMin = i.m_shared.m_aiAttackRangeMin,
                        ammo = i.m_shared.m_ammoType, projectile = i.m_shared.m_attack?.m_attackProjectile?.name, anim = i.m_shared.m_attack?.m_attackAnimation
                    }).ToArray() : null,
                    alerted = ai != null ? ai.IsAlerted() : (bool?)null,
                    target = ai != null && TestCommands.AiTarget.Invoke(ai) is Character t ? t.GetHoverName() : null,
                    inAttack = c.InAttack(), animController = an != null ? an.runtimeAnimatorController?.name : null, hasVisEquipment = ve != null,
                    hover = c.GetHoverName(),
                };
            }
        }
        private sealed class LobbyCheck
        {
            public string host, expectedHost, realm;
            public int lobby, port;
            /// <summary>
            /// Forwards the captured fields to VerifyLobby in the order host, lobby, expectedHost,
            /// port, realm; the argument plays no part in the call.
            /// </summary>
            internal void Verify(object a) => RealmIdentityClient.VerifyLobby(host, lobby, expectedHost, port, realm);
        }
        private sealed class AccountByName
        {
            public string name;
            /// <summary>
            /// Case-insensitive exact match; unlike AccountFilter, a null name matches only
            /// accounts whose name is also null.
            /// </summary>
            internal bool Matches(BankAccount x) => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase);
        }
        private sealed class AccountFilter
        {
            public string name;
            /// <summary>
            /// A null name turns the filter off, so every account matches.
            /// </summary>
            internal bool Matches(BankAccount a) => name == null || string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase);
        }
        private sealed class SameAccount
        {
            public CharacterServer.Record r;
            /// <summary>
            /// Playable records share the account and are neither GM nor legacy.
            /// </summary>
            internal bool IsPlayable(CharacterServer.Record x) => x.Account == r.Account && !x.Gm && !x.Legacy;
            internal bool IsOnAccount(CharacterServer.Record x) => x.Account == r.Account; // any name on this account, legacy included
        }
        private sealed class ZdoEntryMatch
        {
            public ZDO zdo;
            /// <summary>
            /// Compares the dictionary key with the captured ZDO's id; the string value is not
            /// looked at.
            /// </summary>
            internal bool Matches(KeyValuePair<ZDOID, string> kv) => kv.Key == zdo.m_uid;
        }
        private sealed class ZdosInRadius
        {
            public Vector3 at;
            public float r;
            /// <summary>
            /// Null ZDOs are dropped; the XZ test is inclusive, so a ZDO exactly r away is kept.
            /// </summary>
            internal bool InRange(ZDO z) => z != null && Utils.DistanceXZ(z.GetPosition(), at) <= r;
        }
        private sealed class LegendaryFilter
        {
            public string id;
            /// <summary>
            /// IsLegendary is checked first, so DefOf is reached only for legendary items; a null
            /// id accepts any legendary.
            /// </summary>
            internal bool Matches(ItemDrop.ItemData i) => Legendaries.IsLegendary(i) &&
                                    (id == null || Legendaries.DefOf(i).Id == id);
        }
        private sealed class JewelrySlotFilter
        {
            public string js;
            /// <summary>
            /// Items without a JewelrySlot entry in their custom data never match; a present entry
            /// must equal js exactly.
            /// </summary>
            internal bool InSlot(ItemDrop.ItemData i) => i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out var s) && s == js;
        }
        private sealed class KillXpTable
        {
            public JObject args;
            public ProgressionData data;
            /// <summary>
            /// Prices a synthetic Greydwarf kill at level l for Me at Me's position, with maximum
            /// health from args["health"] or 300 when absent and a multiplier of 1. band uses the
            /// level gap, e.g. data.Level 10 and l 13 give BandFor(3).
            /// </summary>
            internal object RowFor(int l) => new
            {
                level = l,
                xp = LevelSync.KillXp(Me, new KillInfo
                {
                    Prefab = "Greydwarf", Name = "$enemy_greydwarf", Level = l,
                    MaxHealth = (float?)args["health"] ?? 300f, XpMultiplier = 1f,
                    Position = Me.transform.position
                }),
                band = Leveling.BandFor(l - data.Level).Name
            };
        }
        private sealed class TargetFilter
        {
            public string prefab;
            public Player p;
            public float range;
            /// <summary>
            /// Excludes players, dead and tamed characters; a null prefab accepts any prefab.
            /// Distance is full 3D and inclusive, so height counts, unlike the XZ helpers.
            /// </summary>
            internal bool IsCandidate(Character x) =>
                                    x != null && !x.IsPlayer() && !x.IsDead() && !x.IsTamed() &&
                                    (prefab == null || Utils.GetPrefabName(x.gameObject) == prefab) &&
                                    Vector3.Distance(x.transform.position, p.transform.position) <= range;
            internal float DistanceTo(Character x) => Vector3.Distance(x.transform.position, p.transform.position);
        }
        private sealed class AnimatorParameterReader
        {
            public Animator a;
            /// <summary>
            /// Bool and Float use their own getters; any other type, Int or Trigger, goes through
            /// GetInteger.
            /// </summary>
            internal object ValueOf(AnimatorControllerParameter p) =>
                                    p.type == AnimatorControllerParameterType.Bool ? (object)a.GetBool(p.name) :
                                    p.type == AnimatorControllerParameterType.Float ? (object)a.GetFloat(p.name) :
                                    (object)a.GetInteger(p.name);
        }
        private sealed class CampListing
        {
            public Player me;
            /// <summary>
            /// dist is -1 when me is null, so a missing player still gives a row.
            /// </summary>
            internal object Describe(Camps.Camp c) => new
            {
                id = c.Id, name = c.Name, x = c.Position.x, z = c.Position.z,
                radius = Camps.WardRadiusOf(c),
                dist = me != null ? Utils.DistanceXZ(c.Position, me.transform.position) : -1f
            };
        }
        private sealed class MinimapButtonSpots
        {
            /// <summary>
            /// s is the minimap size and button the button size, both in the units ButtonSpot
            /// returns.
            /// </summary>
            public float s, button;
            internal sealed class Spot
            {
                public float angle;
                public double x, y;
            }
            /// <summary>
            /// Coordinates are rounded to one decimal before FitsInside sees them.
            /// </summary>
            internal Spot SpotAt(float a)
                {
                    var v = RoundMinimap.ButtonSpot(s, a);
                    return new Spot { angle = a, x = Math.Round(v.x, 1), y = Math.Round(v.y, 1) };
                }
            /// <summary>
            /// Coordinates are measured from the centre, so the button's half-size is added to each
            /// absolute offset and checked against half the minimap with a 0.01 margin. With s 200
            /// and button 30, x 84.9 gives 99.9 and fits; x 85.1 gives 100.1 and fails.
            /// </summary>
            internal bool FitsInside(Spot v) =>
                        Math.Abs(v.x) + (double)button / 2 <= s / 2 + 0.01 &&
                        Math.Abs(v.y) + (double)button / 2 <= s / 2 + 0.01;
        }
        private sealed class OnlineByName
        {
            public string name;
            /// <summary>
            /// Names are compared with DungeonServer.Same, not with ==.
            /// </summary>
            internal bool Matches(DungeonServer.Online x) => DungeonServer.Same(x.Name, name);
        }
        private sealed class MatchById
        {
            public long id;
            internal bool Matches(Match x) => x.Id == id;
        }
        private sealed class MacroSlots
        {
            public string id;
            /// <summary>
            /// A slot holds the macro only when its raw text equals "M:" followed by the id
            /// exactly.
            /// </summary>
            internal bool HoldsMacro(int i) => ActionBar.SlotRaw(Me, i) == "M:" + id;
        }
        private sealed class NamedItemFilter
        {
            public string id;
            /// <summary>
            /// Same shape as LegendaryFilter: IsNamed guards DefOf, and a null id accepts any named
            /// item.
            /// </summary>
            internal bool Matches(ItemDrop.ItemData i) => NamedItems.IsNamed(i) && (id == null || NamedItems.DefOf(i).Id == id);
        }
        private sealed class RewardChances
        {
            public string type, id;
            /// <summary>
            /// Each reward def is reported by its Id with the chance for the captured type and id.
            /// </summary>
            internal object Describe(QuestRewards.Def d) => new { name = d.Id, chance = NamedItems.ChanceOf(d, type, id) };
        }
        private sealed class ChoiceRates
        {
            public int[] counts;
            public int n;
            /// <summary>
            /// Rate is counts[i] divided by n in float math, e.g. counts {30, 70} and n 100 give
            /// 0.3 and 0.7. An n of 0 does not throw and gives Infinity, or NaN when the count is
            /// also 0; i must be a valid index into counts.
            /// </summary>
            internal object RateOf(string s, int i) => new { choice = s, rate = (float)counts[i] / n };
        }
        private sealed class QuestChoiceCheck
        {
            public QuestDef q;
            internal bool IsValid(string c) => QuestManager.ValidChoice(Me, q, c);
        }
        private sealed class NameplateListing
        {
            public Camera cam;
            /// <summary>
            /// Projects the plate's character to screen space; without a camera the point is zero,
            /// so inView is false because it needs a positive depth, meaning in front of the
            /// camera.
            /// </summary>
            internal object Describe(Nameplates.Plate p)
            {
                var sp = cam != null ? cam.WorldToScreenPoint(p.Who.transform.position) : Vector3.zero;
                // Players show their player name, other characters their localized m_name. Health
                // is rounded up, so 0.2 HP shows as 1.
                return new
                {
                    name = p.Who is Player pl ? pl.GetPlayerName() : Localization.instance.Localize(p.Who.m_name),
                    level = p.Level, @class = p.ClassName, line = p.NameLine, player = p.Who is Player,
                    hp = Mathf.CeilToInt(p.Who.GetHealth()), maxHp = Mathf.CeilToInt(p.Who.GetMaxHealth()),
                    goal = p.Goal, dist = p.Distance, target = p.IsTarget, friendly = p.Friendly, hpLine = p.HpLine,
                    alpha = p.Group.alpha, sx = sp.x, sy = sp.y, inView = sp.z > 0f
                };
            }
        }
        /// <summary>
        /// Three separate predicates over the same fields; a null field matches everything.
        /// </summary>
        private sealed class QuestNpcFilter
        {
            public string id, camp;
            internal bool MatchesId(QuestNpc n) => id == null || n.Def.id == id;
            internal bool MatchesCamp(QuestNpc n) => camp == null || CampOf(n.Def) == camp;
            internal bool DefMatchesCamp(NpcDef d) => camp == null || CampOf(d) == camp;
        }
        private sealed class QuestNpcMatch
        {
            public string id;
            public string camp;
            /// <summary>
            /// Combines the id and camp tests of QuestNpcFilter into one predicate.
            /// </summary>
            internal bool Matches(QuestNpc n) => (id == null || n.Def.id == id) && (camp == null || CampOf(n.Def) == camp);
        }
        private sealed class NotSelfHit
        {
            public Player p;
            /// <summary>
            /// Drops ray hits whose rigidbody belongs to the player's own GameObject; hits on
            /// colliders without a rigidbody are kept.
            /// </summary>
            internal bool Keep(RaycastHit h) => h.collider.attachedRigidbody == null ||
                                    h.collider.attachedRigidbody.gameObject != p.gameObject;
        }
        private sealed class DropsInRadius
        {
            public Vector3 at;
            public float r;
            /// <summary>
            /// Null drops are skipped; the XZ test is inclusive at r.
            /// </summary>
            internal bool InRange(ItemDrop d) => d != null && Utils.DistanceXZ(d.transform.position, at) <= r;
        }
        private sealed class ItemPrefabMatch
        {
            public string prefab;
            /// <summary>
            /// Exact, case-sensitive prefab name; items without a drop prefab never match.
            /// </summary>
            internal bool Matches(ItemDrop.ItemData it) => it.m_dropPrefab != null && it.m_dropPrefab.name == prefab;
        }
        private sealed class NameContains
        {
            public string match;
            /// <summary>
            /// Case-insensitive substring test on the GameObject name; null objects are skipped.
            /// </summary>
            internal bool Matches(GameObject go) => go != null && go.name.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private sealed class DemisterOfForceField
        {
            public ParticleSystemForceField ff;
            /// <summary>
            /// Matches the Demister on the same GameObject as the force field. With no force field
            /// it compares against null, so no live Demister matches.
            /// </summary>
            internal bool Matches(Demister x) => x != null && x.gameObject == (ff != null ? ff.gameObject : null);
        }
        private sealed class OceanFindListing
        {
            public Player p;
            /// <summary>
            /// Unbuilt views report an empty kind, null gaps and 0 crates. made counts only
            /// non-null objects, dist is rounded to whole units or -1 with no player, and hover
            /// gathers text from made objects that carry an OceanCrate.
            /// </summary>
            internal object Describe(OceanFindView v) => new
            {
                built     = v.Built,
                kind      = v.Built ? OceanFinds.Name(v.Kind) : "",
                made      = v.Made.Count(g => g != null),
                gaps      = v.Built ? v.TestSeaGaps() : null,
                crates    = v.Built ? v.Layout.Crates.Count : 0,
                reportId  = v.Zdo?.GetString("ValheimMMO.OF.Id", ""),
                dist      = p != null ? Mathf.Round(Utils.DistanceXZ(p.transform.position, v.transform.position)) : -1f,
                hover     = v.Made.Where(g => g != null).Select(g => g.GetComponent<OceanCrate>()).Where(c => c != null)
                                  .Select(c => c.GetHoverText()).ToArray(),
            };
        }
        private sealed class KeyboardBindingFilter
        {
            public HashSet<string> paths;
            /// <summary>
            /// Only mouse-and-keyboard button defs are kept, and only those with at least one
            /// binding whose effective path is in the set.
            /// </summary>
            internal bool UsesPaths(ZInput.ButtonDef d) => d.Source == ZInput.InputSource.MouseKeyboard &&
                                    d.ButtonAction.bindings.Any(x => paths.Contains(x.effectivePath));
        }
        private sealed class InventoryPrefabMatch
        {
            public string prefab;
            /// <summary>
            /// Same rule as ItemPrefabMatch: exact name, and items without a drop prefab are
            /// skipped.
            /// </summary>
            internal bool Matches(ItemDrop.ItemData i) => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab;
        }
        private sealed class KnownAbilities
        {
            public Player pl;
            /// <summary>
            /// Delegates to Spellbook for the captured player.
            /// </summary>
            internal bool Knows(AbilityDef a) => Spellbook.Knows(pl, a);
        }
        private sealed class RadialElementByName
        {
            public string name;
            /// <summary>
            /// Exact, case-sensitive element name.
            /// </summary>
            internal bool Matches(Valheim.UI.RadialMenuElement e) => e.Name == name;
        }
        private sealed class ArgPrefabMatch
        {
            public JObject args;
            /// <summary>
            /// Reads args["prefab"] on every call and compares it exactly with the item's drop
            /// prefab name.
            /// </summary>
            internal bool Matches(ItemDrop.ItemData i) => i.m_dropPrefab != null && i.m_dropPrefab.name == (string)args["prefab"];
        }
        private sealed class CampVisits
        {
            public HashSet<string> visited;
            /// <summary>
            /// Reports per camp whether its id is in the visited set and whether Me's quests reveal
            /// it.
            /// </summary>
            internal object Describe(Camps.Camp c) => new
            {
                id = c.Id,
                visited = visited.Contains(c.Id),
                reveals = QuestManager.RevealsCamp(Me, c.Id)
            };
        }
        private sealed class GameObjectByName
        {
            public string name;
            /// <summary>
            /// Exact name match, unlike NameContains; null objects are skipped.
            /// </summary>
            internal bool Matches(GameObject x) => x != null && x.name == name;
        }
        private sealed class CookingNearby
        {
            public Vector3 at;
            public CookingStation cs;
            /// <summary>
            /// Measured from at on the XZ plane.
            /// </summary>
            internal float StationDistance(CookingStation x) => Utils.DistanceXZ(x.transform.position, at);
            /// <summary>
            /// Measured from the station cs, not from at, so cs must be set before this or
            /// BurnsNearStation is used.
            /// </summary>
            internal float FireDistance(Fireplace x) => Utils.DistanceXZ(x.transform.position, cs.transform.position);
            /// <summary>
            /// Needs the Burning flag bit and a full 3D distance under 4 from the station.
            /// </summary>
            internal bool BurnsNearStation(EffectArea e) => (e.m_type & EffectArea.Type.Burning) != 0
                                    && Vector3.Distance(e.transform.position, cs.transform.position) < 4f;
        }
        private sealed class PlantsNear
        {
            public Vector3 at;
            /// <summary>
            /// Strictly under 3 units on the XZ plane.
            /// </summary>
            internal bool InRange(Plant pl) => Utils.DistanceXZ(pl.transform.position, at) < 3f;
            internal float DistanceTo(Plant pl) => Utils.DistanceXZ(pl.transform.position, at);
        }
        private sealed class BirdDistance
        {
            public Player p;
            /// <summary>
            /// Full 3D distance, height included.
            /// </summary>
            internal float DistanceTo(RandomFlyingBird b) =>
                            Vector3.Distance(b.transform.position, p.transform.position);
        }
        private sealed class Percentiles
        {
            public float[] f;
            /// <summary>
            /// Takes the element at index floor(length × q), capped at the last index, and rounds
            /// it to two decimals; empty input gives 0. It gives the q-quantile only when f is
            /// already sorted ascending. With 10 values, q 0.5 picks index 5, q 0.95 picks 9, and q
            /// 1 gives 10, capped to 9.
            /// </summary>
            internal double At(double q) =>
                            f.Length == 0 ? 0d : Math.Round(f[Math.Min(f.Length - 1, (int)(f.Length * q))], 2);
        }
        private sealed class RoomsNear
        {
            public Vector3 at;
            /// <summary>
            /// Fixed 200-unit radius on the XZ plane, inclusive.
            /// </summary>
            internal bool InRange(Room r) => Utils.DistanceXZ(r.transform.position, at) <= 200f;
        }
        private sealed class DungeonRecords
        {
            public string name;
            /// <summary>
            /// All three lookups are keyed by the captured character name plus the dungeon.
            /// </summary>
            internal int MythicBest(DungeonDef d) => DungeonServer.Lockouts.MythicBest(this.name, d.id);
            internal int MythicUnlocked(DungeonDef d) => Mythic.Unlocked(this.name, d);
            internal int Completions(DungeonDef d) => DungeonServer.Lockouts.Completions(this.name, d.id);
        }
        private sealed partial class ArmorPieceAudit
        {
            public ObjectDB db;
            /// <summary>
            /// With a null db, prefab, item data and recipe are all null, so exists and recipe are
            /// false and requiredLevel is -1.
            /// </summary>
            internal object Describe(ArmorPieces.Def d)
                                    {
                                        var prefab = db?.GetItemPrefab(d.Prefab);
                                        var ii     = prefab?.GetComponent<ItemDrop>()?.m_itemData;
                                        // Takes the first recipe whose item GameObject name equals
                                        // the def's prefab; any later recipe for it is ignored.
                                        var r      = db?.m_recipes.FirstOrDefault(x => x.m_item != null &&
                                                         x.m_item.gameObject.name == d.Prefab);
                                        // cost pairs each requirement's item name with its amount
                                        // as "Woodx4". trade tries ProfessionOfGear first and
                                        // falls back to GateOf only when that returns null;
                                        // tradeLevel holds tl from whichever call ran last.
                                        return new
                                        {
                                            prefab  = d.Prefab,
                                            slot    = d.Slot.ToString(),
                                            tier    = d.Tier,
                                            weight  = d.Weight.ToString(),
                                            armor   = d.Armor,
                                            exists  = prefab != null,
                                            itemType = ii?.m_shared.m_itemType.ToString(),
                                            baseArmor = ii?.m_shared.m_armor,
                                            gearKind = ii != null ? Jewelry.KindOf(ii).ToString() : null,
                                            recipe  = r != null,
                                            station = r?.m_craftingStation?.m_name,
                                            stationLevel = r?.m_minStationLevel,
                                            cost    = r?.m_resources.Select(req => req.m_resItem.gameObject.name + "x" + req.m_amount).ToArray(),
                                            trade      = Professions.Crafting.ProfessionOfGear(d.Prefab, out var tl)
                                                      ?? Professions.Crafting.GateOf(d.Prefab, out tl),
                                            tradeLevel = tl,
                                            hasModel = PieceModels.HasModel(d),
                                            hasIcon = PieceModels.Icon(d.Set, d.Prefab) != null,
                                            inTier = LootRoller.TierPrefabs(d.Tier).Contains(d.Prefab),
                                            weightClass = ArmorWeights.Lookup(d.Prefab)?.ToString(),
                                            requiredLevel = ii != null ? ProgressionGuard.RequiredLevel(ii) : -1,
                                            gated   = ii != null ? (ProgressionGuard.ClosedZone(ii)?.Name) : null,
                                        };
                                    }
        }
    }
}
