// Glue the host program drives: not a Unity API. Stand-in for the engine's player loop
// (frames, time, life cycle of MonoBehaviours, deferred destruction).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class HostLoop
    {
        /// <summary>Set before anything: no graphics device (SystemInfo.graphicsDeviceType is Null, Application.isBatchMode true).</summary>
        public static bool NoGraphics;
        /// <summary>The game folder: Application.dataPath etc. derive from it.</summary>
        public static string GameFolder = AppContext.BaseDirectory;
        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested;
        public static int ExitCode;
        /// <summary>The inactive holder of the game's prefab assets (they never wake); a search of their
        /// components sees them as the assets they stand for, active as each is set.</summary>
        public static GameObject AssetHolder;

        /// <summary>Unloads the scene: every root object not kept with DontDestroyOnLoad is destroyed (OnDestroy runs).</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true))
                if (go != null && go.transform.parent == null && !go.m_dontDestroyOnLoad) Object.DestroyImmediate(go);
        }

        /// <summary>The keyboard: the keys are held down together through the next frame (or that many frames), and up in the one after.</summary>
        public static void PressKeys(IEnumerable<KeyCode> keys, int frames = 1)
        {
            lock (Input.s_downFrame) foreach (KeyCode k in keys) Input.s_downFrame[k] = (Time.frameCount + 1, Time.frameCount + System.Math.Max(1, frames));
        }

        /// <summary>Runs one frame: advances Time, then pending Start calls, FixedUpdate, Update,
        /// coroutines and Invoke timers, LateUpdate, end-of-frame coroutines, then deferred Destroy.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            var list = MonoBehaviour.Snapshot();
            foreach (var b in list) b.RunStartIfPending();
            LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.FixedUpdate));
            foreach (var b in list) if (b.Started && b.CanRun) b.CallMessage(MonoBehaviour.Msg.FixedUpdate);
            LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.Update));
            foreach (var b in list) if (b.Started && b.CanRun) b.CallMessage(MonoBehaviour.Msg.Update);
            foreach (var b in list) b.RunInvokes();
            foreach (var b in list) b.StepCoroutines(false);
            LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.PreLateUpdate));
            foreach (var b in list) if (b.Started && b.CanRun) b.CallMessage(MonoBehaviour.Msg.LateUpdate);
            LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.PostLateUpdate));
            foreach (var b in list) b.StepCoroutines(true);
            Object.RunDeferredDestroys();
        }
    }
}
