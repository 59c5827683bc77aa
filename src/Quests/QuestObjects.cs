using ValheimMMO.Core;
using ValheimMMO.UI;
using ValheimMMO.World;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ValheimMMO.Quests
{
    /// <summary>
    /// Hunt/investigate spots. A marker object per open spot of an uncompleted objective,
    /// spawned when the player comes within range and removed when they move away or
    /// complete it. Each marker carries one soft glow.
    /// </summary>
    public static class QuestObjects
    {
        /// <summary>
        /// Markers spawn within 90 m but are kept until 130 m, so a player hovering near 90 m does
        /// not make them flicker.
        /// </summary>
        public const float ShowRange = 90f;
        public const float HideRange = 130f;
        /// <summary>
        /// A channel breaks once the player is more than 0.8 m from the start point, measured on
        /// XZ.
        /// </summary>
        private const float MoveTolerance = 0.8f;
        private static float _next;

        /// <summary>Live spots keyed by questId|objective|spot - spawn once, despawn on move-away or completion.</summary>
        private static readonly Dictionary<string, QuestObject> Spawned =
            new Dictionary<string, QuestObject>();
        /// <summary>
        /// Count includes entries whose object Unity has already destroyed. Objects filters them
        /// out through Unity's null check.
        /// </summary>
        public static int Count => Spawned.Count;
        public static IEnumerable<QuestObject> Objects => Spawned.Values.Where(o => o != null);

        public static void Tick()
        {
            // The channel ticks every frame. The spawn scan below runs at most every 0.5 s.
            TickChannel();
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            Player p = Player.m_localPlayer;
            // Without a player or world systems, every marker is dropped and any running channel
            // is cancelled.
            if (p == null || ZoneSystem.instance == null || ZNetScene.instance == null) { Clear(); return; }

            var want = new HashSet<string>();
            Vector3 at = p.transform.position;
            QuestState st = QuestState.Get(p);
            foreach (KeyValuePair<string, int[]> pair in st.Active)
            {
                QuestDef q = QuestManager.Get(pair.Key);
                if (q == null) continue;
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    ObjectiveDef o = q.objectives[i];
                    // Objectives without markers and those already at their count are skipped.
                    if (!QuestAreas.HasObjects(o) || QuestManager.Progress(p, q, i) >= o.count) continue;
                    QuestAreas.Area area = QuestAreas.Get(q, i);
                    // The test is against the area's edge, not its centre. With radius 50, an area
                    // is skipped once its centre is more than 180 m away.
                    if (area == null || Utils.DistanceXZ(at, area.Center) > area.Radius + HideRange) continue;
                    // An empty candidate pool would leave the objective with nowhere to go,
                    // so forget the used spots and reroll.
                    if (!QuestAreas.OpenSpots(p, q, i, area).Any())
                    {
                        st.ForgetUsed(q.id, i);
                        // Saved, so the cleared used spots persist.
                        st.Save(p);
                    }
                    // OpenSpots is queried again, because the pool may have just been reset.
                    foreach (int s in QuestAreas.OpenSpots(p, q, i, area))
                    {
                        string key = QuestState.UsedKey(q.id, i, s);
                        float d = Utils.DistanceXZ(at, area.Spots[s]);
                        // A marker destroyed outside this class counts as absent and is spawned
                        // again.
                        bool existing = Spawned.TryGetValue(key, out QuestObject alive) && alive != null;
                        // An existing marker stays until it is past 130 m. A new one needs 90 m
                        // and a loaded zone.
                        if (existing ? d > HideRange : d > ShowRange || !ZoneSystem.instance.IsZoneLoaded(area.Spots[s])) continue;
                        // Any key not added to want is despawned below, whether it went out of
                        // range or its spot closed.
                        want.Add(key);
                        if (!existing)
                            Spawn(key, q, i, s, area.Spots[s]);
                    }
                }
            }
            // Despawn anything no longer wanted.
            foreach (string key in Spawned.Keys.Where(k => !want.Contains(k)).ToList())
            {
                // The entry is removed even when the object is already gone.
                if (Spawned[key] != null) UnityEngine.Object.Destroy(Spawned[key].gameObject);
                Spawned.Remove(key);
            }
        }

        private static void Spawn(string key, QuestDef q, int index, int spot, Vector3 at)
        {
            ObjectiveDef o = q.objectives[index];
            Vector3 pos = at;
            // Ground height is used where the zone has it, otherwise the generator's terrain
            // height.
            pos.y = ZoneSystem.instance.GetGroundHeight(at, out float gh) ? gh : WorldGenerator.instance.GetHeight(at.x, at.z);
            // The yaw comes from the key, so a spot respawns with the same rotation every time.
            float yaw = QuestAreas.Hash(key) % 360;
            GameObject go = null;
            string used = null;
            // "piece_chest_wood|piece_chest". First one that exists wins; the next is the fallback.
            foreach (string entry in (o.prefab ?? "piece_chest_wood").Split('|'))
            {
                // Entries are trimmed, so "a | b" works.
                go = LocalPrefab.Spawn(entry.Trim(), pos, Quaternion.Euler(0, yaw, 0));
                if (go != null) { used = entry.Trim(); break; }
            }
            if (go == null)
            {
                Plugin.Log.LogWarning($"Quest {q.id}: none of the prefabs '{o.prefab}' exist; using a chest");
                go = LocalPrefab.Spawn("piece_chest_wood", pos, Quaternion.Euler(0f, yaw, 0f));
                // When even the chest fails, nothing enters Spawned, so the next scan tries again.
                if (go == null) return;
            }
            go.name = "ValheimMMO_QuestObject_" + key;
            // Give anything without a collider an invisible box on its root, so it can be clicked.
            if (go.GetComponentInChildren<Collider>() == null)
            {
                // The centre is 0.6 m up with a size of 1.2 m, so the box spans 0 to 1.2 m above
                // the root.
                var col = go.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, 0.6f, 0f);
                col.size = new Vector3(1.2f, 1.2f, 1.2f);
            }
            var marker = go.AddComponent<QuestObject>();
            marker.QuestId = q.id;
            marker.Objective = index;
            marker.Spot = spot;
            marker.Def = o;
            marker.Prefab = used ?? "piece_chest_wood";
            // This overwrites any entry whose object was destroyed.
            Spawned[key] = marker;
        }

        /// <summary>
        /// Destroys one spot's marker, so a completed spot is no longer clickable.
        /// </summary>
        public static void Remove(string questId, int objective, int spot)
        {
            // The key format matches Tick, so the same entry is found.
            string key = QuestState.UsedKey(questId, objective, spot);
            if (Spawned.TryGetValue(key, out QuestObject obj) && obj != null) UnityEngine.Object.Destroy(obj.gameObject);
            Spawned.Remove(key);
        }

        public static void Clear()
        {
            // Cancel(null) ends a running channel without a message.
            Cancel(null);
            foreach (QuestObject o in Spawned.Values)
                if (o != null) UnityEngine.Object.Destroy(o.gameObject);
            Spawned.Clear();
        }

        // --- channelled interactions -------------------------------------------------
        // A hold-E with a progress bar, cancelled by moving, taking damage, or dropping the key.
        // Not special-cased per quest - an objective carries its own "action", "item" and
        // "hold", and any object it marks is interacted with the same way.

        /// <summary>True while a channel is running.</summary>
        public static bool Channeling => _done != null;
        /// <summary>
        /// A single static callback means only one channel runs at a time. Null means idle.
        /// </summary>
        private static Action _done;
        private static float _started, _duration;
        /// <summary>The marker a running channel is on (null for a hold that is not on a marker).</summary>
        private static QuestObject _on;

        /// <summary>Seconds left of the channel running on this marker, 0 when none is.</summary>
        public static float TimeLeft(QuestObject o)
            => Channeling && o != null && _on == o ? Mathf.Max(0f, _duration - (Time.time - _started)) : 0f;

        private static Core.HealthMark _lastHealth;
        private static Vector3 _startPos;
        private static ProgressBar _bar;
        private static GameObject _barRoot;

        /// <summary>Starts a channel on a quest marker.</summary>
        public static void Begin(QuestObject target)
        {
            Player p = Player.m_localPlayer;
            if (p == null || target == null) return;
            // A "use" objective needs the quest item before the channel can start.
            if (target.Def.type == "use" && !QuestItems.Has(p, target.QuestId))
            {
                p.Message(MessageHud.MessageType.Center,
                    $"You need the {QuestItems.NameOf(target.Def.item)} ({QuestManager.NpcName(QuestManager.Get(target.QuestId)?.npc)} gives it out)");
                return;
            }
            if (BeginHold(target.Def.action ?? target.Def.label, target.Def.hold,
                      () => { Finish(target); })) _on = target;
        }

        /// <summary>
        /// Any hold-to-do-X, for things that are not quest markers. One bar per player, one
        /// rule set: move 0.8m, take damage, enter combat, or stop holding, and it cancels.
        /// </summary>
        public static bool BeginHold(string text, float hold, Action done)
        {
            Player p = Player.m_localPlayer;
            // A second hold is refused while one runs, so it cannot replace the first callback.
            if (p == null || done == null || Channeling) return false;
            if (LogoutGuard.InCombat(p, out string why, GuardGround.RealHunter(p)))
            {
                p.Message(MessageHud.MessageType.Center, $"You can't do that in combat ({why})");
                return false;
            }
            _done = done;
            _on = null;
            _started = Time.time;
            // The floor also guards the division in TickChannel. A hold of 0 or below becomes 0.5
            // s.
            _duration = Mathf.Max(0.5f, hold);
            _startPos = p.transform.position;
            _lastHealth = Core.HealthMark.Of(p);
            ShowBar(text);
            return true;
        }

        /// <summary>
        /// Test entry: performs the completion outright, skipping the channel.
        /// </summary>
        public static bool TestFinish(QuestObject target) { return Finish(target); }

        private static void TickChannel()
        {
            if (_done == null) return;
            Player p = Player.m_localPlayer;
            string broken = null;
            // An empty reason cancels silently, because Cancel skips empty messages. The first
            // matching check wins.
            if (p == null || p.IsDead()) broken = "";
            else if (!ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse")) broken = "Interrupted";
            else if (Utils.DistanceXZ(p.transform.position, _startPos) > MoveTolerance) broken = "Interrupted: you moved";
            else if (_lastHealth.Hurt(p, 0.1f)) broken = "Interrupted: you took damage";
            else if (GuardGround.RealHunter(p)) broken = "Interrupted: you are in combat";
            if (broken != null) { Cancel(broken); return; }
            // The health mark is renewed every frame, so Hurt compares against the previous frame.
            _lastHealth = Core.HealthMark.Of(p);

            // With a 3 s hold, 1.5 s in gives 0.5.
            float frac = (Time.time - _started) / _duration;
            _bar?.Set(frac, null);
            if (frac >= 1f)
            {
                // The channel is cleared before done runs, so the callback may start a new
                // channel. BeginHold would refuse while Channeling.
                Action done = _done;
                Cancel(null);
                done();
            }
        }

        private static bool Finish(QuestObject target)
        {
            Player p = Player.m_localPlayer;
            QuestDef q = QuestManager.Get(target.QuestId);
            if (p == null || q == null) return false;
            // "use" completion is handed to QuestRunClient, and the marker is not removed here.
            if (target.Def.type == "use") return QuestRunClient.UseObject(p, q, target.Objective, target.Spot);
            if (!QuestManager.CompleteInteract(p, q, target.Objective, target.Spot)) return false;
            if (target.Def.action != null) p.Message(MessageHud.MessageType.TopLeft, target.Def.action + ": done");
            // The marker is removed only after completion succeeded. A failure leaves it
            // clickable.
            Remove(target.QuestId, target.Objective, target.Spot);
            return true;
        }

        private static void Cancel(string why)
        {
            _done = null;
            // The bar is hidden, not destroyed, and reused by the next channel.
            if (_barRoot != null) _barRoot.SetActive(false);
            if (!string.IsNullOrEmpty(why)) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, why);
        }

        private static void ShowBar(string text)
        {
            // The bar is built once. Without a canvas _bar stays null and the channel runs with no
            // bar, since Set is null-conditional.
            if (_barRoot == null)
            {
                Transform canvas = UiKit.Canvas;
                if (canvas == null) return;
                // Bottom-centre, above the hotbar.
                _bar = new ProgressBar(canvas, new Vector2(0.5f, 0f), new Vector2(0, 300f),
                                       new Vector2(320f, 24f), Theme.Gold, 16);
                _barRoot = _bar.Root.gameObject;
            }
            _barRoot.SetActive(true);
            // A reused bar starts empty instead of at its last fill.
            _bar.Snap(0f);
            _bar.Set(0f, text);
        }
    }

    /// <summary>A quest objective in the world. Hoverable + Interactable make it the same click as any other object.</summary>
    public class QuestObject : MonoBehaviour, Hoverable, Interactable
    {
        public string QuestId;
        public string Prefab;
        public int Objective;
        public int Spot;
        public ObjectiveDef Def;
        private Light _light;

        private void Start()
        {
            var go = new GameObject("QuestGlow");
            // worldPositionStays false makes the local offset apply. The glow is destroyed with
            // its marker.
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 1.6f;
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.82f, 0.35f);
            _light.range = 5f;
            _light.intensity = 1.2f;
            _light.shadows = LightShadows.None; // shadows on a spawned prop are the expensive part
        }

        private void Update()
        {
            // Intensity pulses between 0.5 and 1.5 with a period of about 2.5 s. This overrides
            // the 1.2 set in Start from the first frame.
            if (_light != null) _light.intensity = 1f + 0.5f * Mathf.Sin(Time.time * 2.5f);
        }

        public string GetHoverText()
        {
            // Name what the "use" step needs, so the marker does not read as a free prop.
            string gate = Def?.type == "use" && !QuestItems.Has(Player.m_localPlayer, QuestId)
                ? "\n<color=#ff8040>Needs: " + QuestItems.NameOf(Def.item) + "</color>"
                : "";
            string s = $"{QuestManager.Get(QuestId)?.title}\n[<color=yellow><b>Hold $KEY_Use</b></color>] {Def?.action ?? "Use"}{gate}";
            // Localize expands $KEY_Use. Without a Localization instance the raw text shows.
            return Localization.instance != null ? Localization.instance.Localize(s) : s;
        }

        public string GetHoverName() { return QuestManager.Get(QuestId)?.title ?? ""; }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the initial press starts a channel. Hold repeats are ignored, because
            // TickChannel watches the button itself.
            if (hold || user != Player.m_localPlayer) return false;
            QuestObjects.Begin(this);
            return false;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
