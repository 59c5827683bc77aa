/*
 * Test helpers and the small Unity components and state holders used by the automation commands.
 * PutItem places a created item at an exact grid cell of an inventory, and the prefab helpers
 * report whether ObjectDB knows a prefab name. FlyRecHost drives the frame recorder once per
 * rendered frame while recording stays on and its generation still matches. MechTestEngine,
 * PadPresser and PerfFrameSampler each do their work from Unity's per-frame Update. ProbeRow and
 * Sim only hold values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // Creates an item and drops it into a free grid slot of the given inventory.
        private static ItemDrop.ItemData PutItem(Inventory inv, string prefab, int stack, int x, int y, Action<ItemDrop.ItemData> also = null)
        {
            // A null from the codec becomes an ArgumentException naming the prefab, so a mistyped
            // prefab fails right away.
            ItemDrop.ItemData item = ValheimMMO.Loot.ItemCodec.NewItem(prefab, stack, 1) ?? throw new ArgumentException("no item '" + prefab + "'");
            // The callback runs before the cell is checked, so it still changes the item when the
            // cell turns out to be taken.
            if (also != null) also(item);
            // Only the item anchored at (x, y) is looked up, and the call throws rather than
            // moving the new item to another cell.
            if (inv.GetItemAt(x, y) != null)
                throw new InvalidOperationException(string.Format("{0}: {1},{2} is taken", prefab, x, y));
            item.m_gridPos = new Vector2i(x, y);
            // The item goes straight onto the list that GetAllItems returns, so it keeps the exact
            // grid position set above.
            inv.GetAllItems().Add(item);
            return item;
        }

        internal static bool NoItemPrefab(string p)
        {
            // A missing ObjectDB counts as "no prefab", so this can be called before the object
            // database exists.
            return ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(p) == null;
        }

        private static void Check(List<object> checks, string name, bool ok, string detail = null)
        {
            // Each check becomes an anonymous object with name, ok and detail fields, and detail
            // stays null when none is given.
            checks.Add(new { name, ok, detail });
        }

        internal static bool HasItemPrefab(string prefab)
        {
            return ObjectDB.instance.GetItemPrefab(prefab) != null;
        }

        private sealed class FlyRecHost : MonoBehaviour
        {
            /// <summary>
            /// Disabling or destroying the host ends the recording, so recording never stays on
            /// without a loop to drive it.
            /// </summary>
            private void OnDisable() { TestCommands.RecStop("recorder host disabled"); }
            private void OnDestroy() { TestCommands.RecStop("recorder host destroyed"); }
            public System.Collections.IEnumerator Loop(int gen)
            {
                var eof = new WaitForEndOfFrame();
                // The generation number lets a restarted recording retire this loop: once _recGen
                // moves on, this coroutine ends and the new one takes over.
                while (TestCommands._recording && gen == TestCommands._recGen)
                {
                    yield return eof;   // all scene rendering for the frame is in the back buffer by now
                    // This is checked again after the wait because the recording can stop or
                    // restart during the frame.
                    if (!TestCommands._recording || gen != TestCommands._recGen) break;
                    // Any exception is saved as "Type: message" in _recError and stops the
                    // recording, so a failing frame doesn't throw again every frame.
                    try { TestCommands.RecFrameEnd(); }
                    catch (Exception e) { TestCommands._recError = e.GetType().Name + ": " + e.Message; TestCommands.RecStop("error"); }
                }
            }
        }

        private sealed class RealmSignerView
        {
            private readonly ValheimMMO.Server.Identity.RealmSigner _signer;
            private readonly string _id;
            public RealmSignerView(ValheimMMO.Server.Identity.RealmSigner signer, string id)
            {
                _signer = signer; _id = id;
            }
            public ValheimMMO.Server.Identity.RealmProof Make(string nonce, long now)
            {
                var p = new ValheimMMO.Server.Identity.RealmProof
                {
                    Context = "lobby",
                    Realm = "live", Host = "valheim.example.org", Port = 2456,
                    Time = now, Nonce = nonce, Key = _id,
                };
                // Sig is set only after every other field, so the signed message comes from the
                // finished proof. The signature bytes are stored as Base64.
                p.Sig = Convert.ToBase64String(_signer.Sign(p.Message()));
                return p;
            }
        }

        // Runs BossMechanics for a test boss against nearby living players every 0.25 s.
        private class MechTestEngine : MonoBehaviour
        {
            public string Key;
            public Vector3 Home;
            private Character _c;
            private float _next;
            private void Awake() { _c = GetComponent<Character>(); }
            private void Update()
            {
                // Without a Character or a Key the engine does nothing. _next limits the mechanics
                // to one pass every 0.25 s of game time.
                if (_c == null || Key == null || Time.time < _next) return;
                // The next time is set before the owner and death checks, so a non-owner also
                // waits 0.25 s between checks instead of checking every frame.
                _next = Time.time + 0.25f;
                if (!_c.IsOwner() || _c.IsDead()) return;
                // The list is reused and cleared on each pass. The context gets this same list as
                // Engaged, so its contents change on the next pass.
                _near.Clear();
                foreach (Player p in Player.GetAllPlayers())
                    if (p != null && !p.IsDead() && !p.InGhostMode() && Vector3.Distance(p.transform.position, transform.position) < 40f) _near.Add(p);
                // With no one engaged, the mechanics are not run at all.
                if (_near.Count == 0) return;
                ValheimMMO.World.BossMechanics.Run(new ValheimMMO.World.BossContext
                {
                    Key = Key, Boss = _c, Engaged = _near, Home = Home,
                    SpawnAdd = (p, at) => ValheimMMO.World.BossController.SpawnAdd(p, at, 0.2f, 1.0f),
                });
            }
            private readonly List<Player> _near = new List<Player>();
        }

        private class PadPresser : MonoBehaviour
        {
            public static PadPresser Instance;
            public int WatchUntil;   // frameCount cutoff for recording button reads
            public readonly List<KeyValuePair<int, ZInput.ButtonDef>> Releases = new List<KeyValuePair<int, ZInput.ButtonDef>>();
            public readonly Dictionary<string, List<string>> Reads = new Dictionary<string, List<string>>();
            public string[] Watch = new string[0];
            void Update()
            {
                // The loop runs backwards so RemoveAt doesn't skip the next entry. Each button is
                // released on the first frame whose frameCount reaches its stored frame.
                for (int r = Releases.Count - 1; r >= 0; --r)
                    if (Time.frameCount >= Releases[r].Key) { Releases[r].Value.Release(); Releases.RemoveAt(r); }
                // Reads are recorded only while frameCount is at or below WatchUntil. Scheduled
                // releases still run after that.
                if (Time.frameCount > WatchUntil) return;
                foreach (string b in Watch)
                {
                    List<string> l;
                    if (!Reads.TryGetValue(b, out l)) Reads[b] = l = new List<string>();
                    // One entry is added per watched button per frame: "D" for down, "H" for held
                    // and "U" for up, joined together. A frame with "DH" was both pressed and
                    // held, and an empty string means no input.
                    l.Add((ZInput.GetButtonDown(b) ? "D" : "") + (ZInput.GetButton(b) ? "H" : "") + (ZInput.GetButtonUp(b) ? "U" : ""));
                }
            }
            public static PadPresser Get()
            {
                // The instance is created on first use and kept across scene loads. If the
                // instance was destroyed, Unity's null check makes this create a new one.
                if (Instance == null) { var g = new GameObject("ValheimMMO_PadPresser"); DontDestroyOnLoad(g); Instance = g.AddComponent<PadPresser>(); }
                return Instance;
            }
        }

        // Samples real frame time every frame.
        private sealed class PerfFrameSampler : MonoBehaviour
        {
            /// <summary>
            /// Unscaled delta time ignores Time.timeScale. For example, 0.016 s is added as 16 ms.
            /// One value is added every frame while the component is alive.
            /// </summary>
            private void Update() { PerfFrameMs.Add(Time.unscaledDeltaTime * 1000f); }
        }

        private class ProbeRow
        {
            public int I;
            public int V;
            /// <summary>
            /// HasV shows whether V holds a value, since 0 alone cannot tell a missing value from a
            /// real zero.
            /// </summary>
            public bool HasV;
            public float X, Y, Z;
            public int P;
        }

        private class Sim
        {
            public string Prefab;
            public int Level;
            public int PackSize = 1;
            public List<Character> Pack = new List<Character>();
            public List<float> PackStart = new List<float>();
            public List<float> KillTimes = new List<float>();
            /// <summary>
            /// A value of -1 means no death has been recorded yet.
            /// </summary>
            public float DeathAt = -1f;
            public List<bool> PackDead = new List<bool>();
            public bool UseTrinkets = true;
            public Dictionary<string, int> Uses = new Dictionary<string, int>();
            public int Kills;
            public float Distance;
            public float DamageDone;
            public Character Target;
            public float Start;
            public float Until;
            public float NextAbility;
            public float NextTick;
            public float StartHealth;
            public float PlayerStartHealth;
            public float PlayerDamageTaken;
            public float LastPlayerHealth;
            public bool Melee;
            public HashSet<string> Skip;
            public bool Chain;
            public float NextShot;
            public float StarvedSeconds;
            public float HoldUntil;
            /// <summary>
            /// A value of -1 means the first starved moment has not been recorded yet.
            /// </summary>
            public float FirstStarved = -1f;
            public float SwingLock;
            public float TAttack, TCast, TStagger, TStamina, TIdle; // where the time went
            public float Gap, GapUntil, FightSeconds;
            public Vector3 Anchor;
            public bool KeepGear;
            public int Swings;
            public Classes.AbilityDef PendingCast;
            public object Result;
            public World.MobRank Rank;
            public string[] AffixIds;
            public float DamageFactor;
            public bool HealMode;
            public float Healed, AbsorbGiven, LastAbsorb;
            public bool NoRefill;
            public float WaveStart;
            public float PeakHit;
            public bool InGap, Wand;
            public int WandShotsStart;
            public string Power, AdoptZdo;
            public bool PowerStarted;
            public int TrinketUses;
            public int GuardSaves;
            public float GuardOverflow;
        }
    }
}
