using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.UI;

namespace ValheimMMO.Professions
{
    // THE HOOKED FISH. A bite becomes a bar: raise it with Block, keep the fish inside it, the
    // meter fills and the fish lands. A perfect run can land it at a better quality.
    //
    // The answer comes from the server; this file only drives the UI, the Block input and the
    // catch. A catch whose game never ends, or whose timings the server does not accept, is not
    // a catch. The stock reel is kept out of it: the Harmony patches are gated on Completing,
    // and the only road to the world or the inventory is our own landing code.
    [HarmonyPatch]
    public static class FishingGame
    {
        public static ConfigEntry<bool> UseConfig => _use;
        /// <summary>
        /// Until Bind has run, the minigame counts as wanted.
        /// </summary>
        public static bool Wanted => _use == null || _use.Value;
        private static ConfigEntry<bool> _use;

        // Holding eats stamina; skill and the Fishing profession lower the drain.
        public const float HoldStaminaPerSec = 5f;
        public const float HoldStaminaMinFactor = 0.4f;
        public const float ProfessionStaminaFactor = 0.8f;

        // How long the client waits for the server's opening word before reeling the old way,
        // and how long it waits for the answer once the fish has been beaten.
        public const float ReplyTimeout = 4f;
        public const float ResultTimeout = 6f;

        // How far one frame of lag may push the sim back before we start dropping time.
        public const int MaxStepsPerFrame = 6;

        public static void Bind(ConfigFile config)
        {
            _use = config.Bind("Fishing", "UseMinigame", true,
                "Play a hooked fish on a bar (hold Block to raise the green bar, keep the fish inside it). Off: Valheim's own reeling");
        }

        // One fight, one fish. The sim is null while the server is being asked.
        private class Play
        {
            public FishingFloat Float;
            public Fish Fish;
            public ZDOID FishId;
            public string Prefab;
            public string Name;
            public int Quality;
            public bool Classic;
            public bool Knows;
            public bool Waiting;            // fish reported beaten; waiting for the verdict
            public bool Lunker;
            public long Id;                 // server session; 0 while asking
            public float SentAt;
            public float WaitSince;
            public float Acc;
            public float RaiseTimer;
            public Sprite Icon;
            public FishingGameSim.State Sim;
            public bool Held;
            public string Ended;
            public readonly List<int> Toggles = new List<int>();
        }

        private static Play _p;
        private static ZRoutedRpc _registeredOn;
        private static bool _inFloat;
        private static bool _held;
        private static float _heldAt;

        // For the state probe: did a game play out on this client, and how.
        public static int Played, Landed, Lost;
        public static string LastEnd = "";
        public static string LastNote = "";

        public static bool Completing { get; private set; }

        // True once the server has started a game and the sim is running.
        public static bool Playing => _p != null && _p.Sim != null;

        private static MethodInfo _setCatch;

        private static void SetCatchOf(FishingFloat ff, Fish fish)
        {
            if (_setCatch == null)
            {
                _setCatch = AccessTools.Method(typeof(FishingFloat), "SetCatch");
            }
            if (_setCatch != null)
            {
                // A reflected call still runs the Harmony postfix on SetCatch. If the method is
                // not found, the call is skipped silently.
                _setCatch.Invoke(ff, new object[] { fish });
            }
        }

        // =================================================================== the hook

        // A fish set on our own line starts a game; a cleared catch on the line in play ends it.
        [HarmonyPatch(typeof(FishingFloat), "SetCatch")]
        [HarmonyPostfix]
        private static void FishingFloat_SetCatch(FishingFloat __instance, Fish fish)
        {
            // Land and Escape clear the catch through SetCatch, which lands back here. Without
            // this gate, that clear would be read as a slack line and Lose would abandon the
            // session a second time.
            if (Completing)
            {
                return;
            }
            try
            {
                if (fish != null)
                {
                    if (Fishing.IsMyLine(__instance) && ZRoutedRpc.instance != null && ZNet.instance != null)
                    {
                        Begin(__instance, fish);
                    }
                }
                else if (_p != null && _p.Float == __instance)
                {
                    Lose("The line went slack.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("FishingGame: hook: " + e.Message);
                // A failure here drops the game locally without telling the server.
                _p = null;
                Hide();
            }
        }

        // =================================================================== the button
        // While the float of a running game updates, Block is taken away from it and kept for
        // the minigame instead.
        [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
        [HarmonyPrefix]
        private static void FishingFloat_FixedUpdate_Pre(FishingFloat __instance)
        {
            // Only a non-classic game on this very float takes Block away. A classic reel and
            // other floats keep it.
            _inFloat = _p != null && !_p.Classic && _p.Float == __instance;
        }

        /// <summary>
        /// A finalizer runs even when FixedUpdate throws, so _inFloat cannot stay set and swallow
        /// Block outside the float.
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
        [HarmonyFinalizer]
        private static void FishingFloat_FixedUpdate_End()
        {
            _inFloat = false;
        }

        // Inside the float's update the local player's Block reading is recorded with its time
        // and reported to the float as not blocking.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsBlocking))]
        [HarmonyPostfix]
        private static void Humanoid_IsBlocking(Humanoid __instance, ref bool __result)
        {
            if (!_inFloat || __instance != Player.m_localPlayer)
            {
                return;
            }
            // _heldAt lets Advance tell a fresh reading from one left over after the float stopped
            // updating.
            _held = __result;
            _heldAt = Time.time;
            __result = false;
        }

        // =================================================================== the bite / the catch

        private static void Begin(FishingFloat ff, Fish fish)
        {
            if (_p != null)
            {
                // A new set line while one is still in the game just abandons it.
                Lose(null);
            }
            ItemDrop drop = fish.GetComponent<ItemDrop>();
            Player me = Player.m_localPlayer;
            _p = new Play
            {
                Float = ff,
                Fish = fish,
                FishId = fish.GetZDOID(),
                Prefab = Utils.GetPrefabName(fish.gameObject),
                Quality = drop != null ? drop.m_itemData.m_quality : 1,
                Classic = !Wanted,
                SentAt = Time.time,
                Knows = me != null && Fishing.Knows(me),
                Icon = drop != null ? drop.m_itemData.GetIcon() : null,
                Name = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : fish.GetHoverName()
            };
            var pkg = new ZPackage();
            pkg.Write(_p.Prefab);
            pkg.Write(_p.Quality);
            pkg.Write(_p.FishId);
            pkg.Write(_p.Classic ? 1 : 0);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_FishGameReq", pkg);
            // A Block reading from before this bite must not count as holding.
            _held = false;
        }

        // =================================================================== the client loop

        public static void ClientTick()
        {
            // Without a network the game is dropped silently. The registration is forgotten so the
            // next ZRoutedRpc instance gets its handlers again.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                _registeredOn = null;
                if (_p != null)
                {
                    _p = null;
                    Hide();
                }
                return;
            }
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_FishGameStart", RPC_Start);
                _registeredOn.Register<ZPackage>("ValheimMMO_FishGameResult", RPC_Result);
            }

            if (_p == null)
            {
                Hide();
                return;
            }
            Player me = Player.m_localPlayer;
            if (me == null || _p.Float == null || me.IsDead())
            {
                Lose(null);
                return;
            }

            // Id 0 means the server has not answered. On timeout the game is dropped and the stock
            // reel carries on, since every patch here is gated on _p.
            if (_p.Id == 0)
            {
                // Still asking the server. No answer: reel the old way rather than strand them.
                if (Time.time - _p.SentAt > ReplyTimeout)
                {
                    Plugin.Log.LogInfo("FishingGame: the server did not answer; reeling the old way");
                    _p = null;
                    Hide();
                }
                return;
            }
            if (_p.Classic)
            {
                return;
            }
            if (_p.Waiting)
            {
                if (Time.time - _p.WaitSince > ResultTimeout)
                {
                    // The server did not answer in time: the fish escapes.
                    Escape(_p, "The fish slipped the hook.");
                    return;
                }
                Draw();
                return;
            }
            if (_p.Sim == null)
            {
                return;
            }

            // The fish is gone or no longer on this line: abandon the game.
            if (_p.Fish == null || _p.Float.GetCatch() != _p.Fish)
            {
                Lose("The fish got away.");
                return;
            }

            Advance(me);
            Draw();
        }

        // =================================================================== RPCs (client)

        private static void RPC_Start(long sender, ZPackage pkg)
        {
            // Reads must follow the server's write order exactly. The Params fields are read only
            // after id and reason.
            long id = pkg.ReadLong();
            string reason = pkg.ReadString();
            Play p = _p;
            if (p == null)
            {
                return;
            }
            // A negative id means no minigame, 0 means a refusal with an optional reason, and a
            // positive id starts a game.
            if (id < 0)
            {
                // No minigame for this fish: reel the old way.
                _p = null;
                Hide();
                return;
            }
            if (id == 0)
            {
                Escape(p, string.IsNullOrEmpty(reason) ? "The fish slipped the hook." : "The fish slipped the hook (" + reason + ").");
                return;
            }

            p.Id = id;
            var prm = new FishingGameSim.Params
            {
                Seed = (uint)pkg.ReadInt(),
                Difficulty = pkg.ReadSingle(),
                FishSpeed = pkg.ReadSingle(),
                DartChance = pkg.ReadSingle(),
                DartSize = pkg.ReadSingle(),
                Drift = pkg.ReadSingle(),
                Retarget = pkg.ReadSingle(),
                BarSize = pkg.ReadSingle(),
                FillSeconds = pkg.ReadSingle(),
                DrainSeconds = pkg.ReadSingle(),
                MaxTicks = pkg.ReadInt(),
                Lunker = pkg.ReadBool()
            };
            p.Knows = pkg.ReadBool();
            p.Lunker = prm.Lunker;
            // A classic reel keeps Id so ClassicEnd can close the session. Sim stays null, so
            // Playing stays false.
            if (p.Classic)
            {
                // Reeling the old way: say nothing and start no game.
                return;
            }
            p.Sim = new FishingGameSim.State(prm);
            p.Acc = 0f;
            Played++;
            Build();
            Show(p);
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                me.Message(MessageHud.MessageType.Center,
                    p.Lunker ? "A lunker! Hold Block to raise the bar" : "Hold Block to raise the bar");
            }
        }

        private static void RPC_Result(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            var verdict = (FishingGameServer.Verdict)pkg.ReadInt();
            bool better = pkg.ReadBool();
            int quality = pkg.ReadInt();
            // Unused fields are still read to keep the read position on the fields after them.
            pkg.ReadSingle();
            float bonus = pkg.ReadSingle();
            pkg.ReadBool();
            // LastNote is taken before the session check, so the note of a stale result is kept
            // too.
            LastNote = pkg.ReadString();
            Play p = _p;
            // A result for another session, or for none, is ignored.
            if (p == null || p.Id != id)
            {
                return;
            }
            if (p.Classic)
            {
                return;
            }
            // Only a verdict of Caught lands the fish, and only after this client has itself
            // reported the fish beaten. Anything else ends in an escape.
            if (verdict == FishingGameServer.Verdict.Caught && p.Waiting)
            {
                Land(p, quality, bonus, better);
            }
            else
            {
                // Stale, or the server did not agree.
                Escape(p, verdict == default(FishingGameServer.Verdict) ? "The fish slipped the hook." : "The fish got away.");
            }
        }

        // =================================================================== advancing

        private static float SkillUnit(Player me)
        {
            // Without the profession, the stock skill factor is clamped to 0..1.
            if (!Fishing.Knows(me))
            {
                return Mathf.Clamp01(me.GetSkillFactor(Skills.SkillType.Fishing));
            }
            return ProfessionData.Unit(Fishing.Skill(me));
        }

        private static void Advance(Player me)
        {
            Play p = _p;
            // The Block reading counts only if the float's update recorded it within the last 0.25
            // s. If the float stops updating, the bar is treated as released rather than held
            // forever.
            bool should = _held && Time.time - _heldAt < 0.25f;
            // Unscaled time, capped at 0.1 s a frame. That cap alone allows 5 steps, and any
            // leftover under 0.02 s carries over in Acc.
            p.Acc += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            int steps = 0;
            // The sim runs in fixed 0.02 s ticks, 50 per second, which the server replays tick for
            // tick. The post-increment caps a frame at MaxStepsPerFrame steps, and the loop stops
            // at the first tick that produces a result.
            while (p.Acc >= 0.02f && p.Sim.Result == FishingGameSim.Outcome.None && steps++ < MaxStepsPerFrame)
            {
                p.Acc -= 0.02f;
                bool held = should;
                if (held != p.Held)
                {
                    // At most 399 toggles are recorded. Once the list is full, the sim keeps being
                    // fed the last recorded value, so what is simulated here never differs from
                    // what the server will replay.
                    if (p.Toggles.Count >= 399)
                    {
                        // Toggle budget gone: the held value stays at the last one recorded.
                        held = p.Held;
                    }
                    else
                    {
                        p.Held = held;
                        // The value holds until the next toggle, so it applies from the step
                        // after this one.
                        p.Toggles.Add(p.Sim.Tick + 1);
                    }
                }
                p.Sim.Step(held);
                // Stamina and skill are spent per simulated tick held, not per frame.
                if (held)
                {
                    // Example: skill unit 0.5 gives Lerp(1, 0.4, 0.5) = 0.7, so 5 * 0.7 = 3.5
                    // stamina/s, or 2.8/s with the profession. That is 0.056 per tick.
                    float cost = HoldStaminaPerSec * Mathf.Lerp(1f, HoldStaminaMinFactor, SkillUnit(me)) * (p.Knows ? ProfessionStaminaFactor : 1f);
                    me.UseStamina(cost * 0.02f);
                    // RaiseTimer is not reset on release, so every full second of holding, however
                    // split, raises Fishing once.
                    p.RaiseTimer += 0.02f;
                    if (p.RaiseTimer >= 1f)
                    {
                        p.RaiseTimer = 0f;
                        me.RaiseSkill(Skills.SkillType.Fishing, 1f);
                    }
                }
            }
            // Finish runs once per game. It either sets Waiting, which makes ClientTick return
            // before Advance, or clears the game through Escape.
            if (p.Sim.Result != FishingGameSim.Outcome.None)
            {
                Finish(p);
            }
        }

        private static void Finish(Play p)
        {
            var pkg = new ZPackage();
            pkg.Write(p.Id);
            // The server gets the final tick and every toggle tick. A toggle tick is the first
            // tick of the new held value, and the first one is a press, since Held starts false.
            pkg.Write(p.Sim.Tick);
            pkg.Write(p.Toggles.Count);
            foreach (int t in p.Toggles)
            {
                pkg.Write(t);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_FishGameEnd", pkg);
            if (p.Sim.Result == FishingGameSim.Outcome.Caught)
            {
                p.Waiting = true;
                p.WaitSince = Time.time;
                p.Ended = "caught";
            }
            else
            {
                Escape(p, "The fish got away.");
            }
        }

        // =================================================================== endings

        // The only road from a hooked fish to the player once the server has said yes: set the
        // quality, record the catch, reward the profession, catch the fish and remove the float.
        private static void Land(Play p, int quality, float bonus, bool perfect)
        {
            Player me = Player.m_localPlayer;
            Fish fish = p.Fish;
            if (me == null || fish == null || p.Float == null)
            {
                Escape(p, "The fish got away.");
                return;
            }

            // While Completing is set, the SetCatch postfix is skipped and Handles claims any
            // fish.
            Completing = true;
            try
            {
                var drop = fish.GetComponent<ItemDrop>();
                // Quality is only ever raised here, never lowered.
                if (drop != null && quality > drop.m_itemData.m_quality)
                {
                    drop.SetQuality(quality);
                }
                Fishing.OnCatch(me, p.Prefab, quality, fish.transform.position, p.FishId, null, "none");
                if (bonus > 0f && Fishing.Knows(me))
                {
                    var z = Fishing.ZoneAt(me.transform.position);
                    ProfessionSkill.SkillUp(me, "Fishing", ProfessionData.TierSkill(z != null ? z.tier : 0), 1f);
                }
                string msg = FishingFloat.Catch(fish, me);
                me.Message(MessageHud.MessageType.Center, Localization.instance.Localize(msg));
                // The catch is cleared and the fish unhooked before the float is destroyed.
                SetCatchOf(p.Float, null);
                fish.OnHooked(null);
                var fview = p.Float.GetComponent<ZNetView>();
                if (fview != null && fview.IsValid())
                {
                    fview.Destroy();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("FishingGame: landing: " + e.Message);
            }
            finally
            {
                Completing = false;
            }

            // The catch counts as landed even when a step above threw and was logged.
            Landed++;
            LastEnd = perfect ? "landed perfect" : "landed";
            _p = null;
            Hide();
        }

        // The fish got away: clear the catch, remove the float, unhook the fish and tell the
        // player.
        private static void Escape(Play p, string message)
        {
            Player me = Player.m_localPlayer;
            Completing = true;
            try
            {
                if (p.Float != null)
                {
                    SetCatchOf(p.Float, null);
                    var view = p.Float.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        view.Destroy();
                    }
                }
                if (p.Fish != null)
                {
                    p.Fish.OnHooked(null);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("FishingGame: escape: " + e.Message);
            }
            finally
            {
                Completing = false;
            }

            if (me != null && !string.IsNullOrEmpty(message))
            {
                me.Message(MessageHud.MessageType.Center, message);
            }
            Lost++;
            LastEnd = "escaped";
            // A newer game started meanwhile is left in place.
            if (_p == p)
            {
                _p = null;
            }
            Hide();
        }

        // Abandoned locally: end the server session quietly and free the player for a line.
        private static void Lose(string message)
        {
            Play p = _p;
            // _p is cleared before anything is sent, so no later step can act on the abandoned
            // game.
            _p = null;
            Hide();
            if (p == null)
            {
                return;
            }
            // Sent only once the server has a session. A tick count of -1 with no toggles marks an
            // abandon.
            if (p.Id > 0 && ZRoutedRpc.instance != null)
            {
                var pkg = new ZPackage();
                pkg.Write(p.Id);
                pkg.Write(-1);
                pkg.Write(0);
                ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_FishGameEnd", pkg);
            }
            Lost++;
            LastEnd = "lost";
            Player me = Player.m_localPlayer;
            if (me != null && !string.IsNullOrEmpty(message))
            {
                me.Message(MessageHud.MessageType.Center, message);
            }
        }

        // A classic reel ends a session that is still open: free the server session now rather
        // than after its idle timeout.
        public static bool ClassicEnd()
        {
            Play p = _p;
            // Returns true only when a close was sent. The UI and counters are left alone.
            if (p == null || !p.Classic || p.Id <= 0 || ZRoutedRpc.instance == null)
            {
                return false;
            }
            var pkg = new ZPackage();
            pkg.Write(p.Id);
            // Tick 0 with no toggles closes a classic session, unlike the -1 that Lose sends for
            // an abandon.
            pkg.Write(0);
            pkg.Write(0);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_FishGameEnd", pkg);
            _p = null;
            return true;
        }

        // True while this fish belongs to us: a hooked game, or our own catch being landed.
        public static bool Handles(Fish fish)
        {
            // A fish is claimed only by a started non-classic game, or during a landing.
            return Completing || (_p != null && !_p.Classic && _p.Id > 0 && _p.Fish == fish);
        }

        // =================================================================== UI

        private const float W = 200f, H = 430f;
        private const float TrackW = 50f, TrackH = 336f;
        private const float FishSize = 34f;

        private static RectTransform _root, _track, _bar, _fishRt;
        private static Image _barImg, _fishImg, _meterFill;
        private static Text _title, _hint, _perfect, _state;
        /// <summary>
        /// These caches make Draw touch colours and text only when the value flips. Show resets
        /// them for each game.
        /// </summary>
        private static bool _wasInside = true, _wasPerfect = true;
        private static string _shownTitle;

        private static void Build()
        {
            if (_root != null)
            {
                return;
            }
            Transform canvas = UiKit.Canvas;
            if (canvas == null)
            {
                return;
            }
            _root = UiKit.Rect("ValheimMMO_FishGame", canvas, new Vector2(0.5f, 0.5f), new Vector2(330f, 0f), new Vector2(W, H));
            UiKit.Plate(_root, 0.92f, true);
            var group = _root.gameObject.AddComponent<CanvasGroup>();
            // The panel lets mouse input pass through to whatever lies under it.
            group.blocksRaycasts = false;
            group.interactable = false;

            _title = UiKit.Label(_root, "", TextStyle.HudSmall, Theme.GoldBright, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(186f, 26f));
            _title.horizontalOverflow = HorizontalWrapMode.Overflow;

            // The track: a trough with a clipped lane inside.
            _track = UiKit.Rect("Track", _root, new Vector2(0f, 0.5f), new Vector2(51f, -4f), new Vector2(TrackW, TrackH));
            UiKit.Inset(_track);
            // The 2 px padding leaves a lane TrackH - 4 = 332 px tall. Show and Draw scale by that
            // height, and the mask clips whatever leaves the lane.
            RectTransform clip = UiKit.Stretch("Clip", _track, 2f);
            clip.gameObject.AddComponent<RectMask2D>();
            // Bar and fish are anchored at the lane's bottom, so a sim position of 0..1 maps to y
            // = 0..332 px.
            _bar = UiKit.Rect("Bar", clip, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(42f, 80f));
            _barImg = UiKit.Img(_bar, KitSprites.Rounded, new Color(Theme.Good.r, Theme.Good.g, Theme.Good.b, 0.6f), true);
            _barImg.raycastTarget = false;
            _fishRt = UiKit.Rect("Fish", clip, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(FishSize, FishSize));
            _fishImg = UiKit.Img(_fishRt, null, Color.white, false);
            _fishImg.preserveAspect = true;
            _fishImg.raycastTarget = false;

            // The meter: a trough with a coloured fill rising from below.
            RectTransform meter = UiKit.Rect("Meter", _root, new Vector2(1f, 0.5f), new Vector2(-34f, -4f), new Vector2(24f, TrackH));
            UiKit.Img(meter, KitSprites.BarTrough, Color.white, true);
            _meterFill = UiKit.Img(UiKit.Stretch("Fill", meter, 3f), KitSprites.Square, Theme.Focus, false);
            _meterFill.type = Image.Type.Filled;
            _meterFill.fillMethod = Image.FillMethod.Vertical;
            _meterFill.fillOrigin = (int)Image.OriginVertical.Bottom;
            _meterFill.raycastTarget = false;

            _perfect = UiKit.Label(_root, "", TextStyle.HudSmall, Theme.GoldBright, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0f), new Vector2(0f, 44f), new Vector2(186f, 20f));
            _hint = UiKit.Label(_root, "Hold Block to raise the bar", TextStyle.HudSmall, Theme.TextDim, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0f), new Vector2(0f, 22f), new Vector2(186f, 20f));
            _state = UiKit.Label(_root, "", TextStyle.HudSmall, Theme.Text, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0f), new Vector2(0f, 4f), new Vector2(186f, 18f));
            _perfect.horizontalOverflow = _state.horizontalOverflow = _hint.horizontalOverflow = HorizontalWrapMode.Overflow;

            _root.gameObject.SetActive(false);
        }

        private static void Show(Play p)
        {
            if (_root == null)
            {
                return;
            }
            FishingGameSim.Params prm = p.Sim.P;
            // Example: BarSize 0.25 gives 0.25 * 332 = 83 px tall. A bar is never drawn under 8
            // px.
            _bar.sizeDelta = new Vector2(42f, Mathf.Max(8f, prm.BarSize * (TrackH - 4f)));
            _fishImg.sprite = p.Icon;
            _fishImg.enabled = p.Icon != null;
            string title = p.Lunker ? "LUNKER  " + p.Name : p.Name;
            // The title text is reassigned only when it changes.
            if (_shownTitle != title)
            {
                _shownTitle = title;
                _title.text = title;
            }
            _title.color = p.Lunker ? Theme.GoldBright : Theme.Text;
            _wasInside = !p.Sim.Inside;
            _wasPerfect = true;
            _perfect.text = "Perfect so far";
            _state.text = "";
            _root.gameObject.SetActive(true);
            Draw();
        }

        private static void Hide()
        {
            if (_root != null && _root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(false);
            }
        }

        private static void Draw()
        {
            Play p = _p;
            // Draw does nothing until Show has made the panel active. It keeps drawing while the
            // verdict is awaited.
            if (_root == null || p == null || p.Sim == null || !_root.gameObject.activeSelf)
            {
                return;
            }
            FishingGameSim.State s = p.Sim;
            float travel = TrackH - 4f;   // the clipped lane inside the track's padding
            _bar.anchoredPosition = new Vector2(0f, s.Bar * travel);
            _fishRt.anchoredPosition = new Vector2(0f, s.Fish * travel);
            _meterFill.fillAmount = s.Meter;
            if (s.Inside != _wasInside)
            {
                _wasInside = s.Inside;
                _barImg.color = s.Inside
                    ? new Color(Theme.Good.r, Theme.Good.g, Theme.Good.b, 0.85f)
                    : new Color(Theme.Good.r, Theme.Good.g, Theme.Good.b, 0.5f);
                _meterFill.color = s.Inside ? Theme.Good : Theme.Focus;
            }
            if (s.Perfect != _wasPerfect)
            {
                _wasPerfect = s.Perfect;
                _perfect.text = s.Perfect ? "Perfect so far" : "";
            }
            string state = p.Waiting ? "Landing..." : "";
            if (_state.text != state)
            {
                _state.text = state;
            }
        }

        // ============================================================= the probe

        public static object State()
        {
            return new
            {
                wanted = Wanted,
                playing = Playing,
                active = _p != null,
                session = _p != null ? _p.Id : 0L,
                classic = _p != null && _p.Classic,
                waiting = _p != null && _p.Waiting,
                meter = _p?.Sim?.Meter ?? 0f,
                tick = _p?.Sim?.Tick ?? 0,
                toggles = _p?.Toggles.Count ?? 0,
                lunker = _p?.Lunker ?? false,
                played = Played,
                landed = Landed,
                lost = Lost,
                lastEnd = LastEnd,
                lastNote = LastNote,
                ui = _root != null && _root.gameObject.activeSelf
            };
        }
    }
}
