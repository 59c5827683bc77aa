using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Server.Hub
{
    // THE RULE: a character name is unique across realms. Each realm has its own database,
    // so the name is RESERVED at the one place everyone asks: the realm hub (the
    // name_reserve operation). A hub that can't be reached REFUSES creation rather than
    // risking a duplicate: that is the hub's downtime meaning character creation stops too.
    //
    // A name is released when its character goes, moved when it is renamed, and the realm's
    // whole roster is registered with the hub once it answers.
    public static class HubNames
    {
        public const string TakenText = "That name is taken on another realm.";
        public const string NoHubText = "New characters can't be created right now because the realm hub can't be reached. Try again in a moment.";

        public static bool TestOffline; // test lever: act as if the hub weren't there

        // Asks, and reports on the main thread: null when the name is yours to take, the
        // refusal text otherwise (the hub's answer, or NoHubText when the hub can't be asked).
        public static void Reserve(string name, string account, Action<string> done)
        {
            // With no hub configured creation goes ahead; by contrast TestOffline and any failed
            // call refuse.
            if (!HubClient.Configured) { done(null); return; } // no hub to ask: let it be (a realm's own save conflicts still get caught)
            if (TestOffline) { done(NoHubText); return; }
            HubClient.Call("name_reserve", new JObject { ["name"] = name, ["account"] = account },
                r => done((bool?)r["ok"] == true ? null : TakenText),
                (e, refused) => done(NoHubText));
        }

        // Same question, asked on the CALLING thread: null means the name is free enough to act
        // on; otherwise the reason.
        public static string CheckBlocking(string name, string account)
        {
            if (!HubClient.Configured || TestOffline) { return null; }
            // 8 s deadline because it blocks the calling thread.
            var r = HubClient.CallBlocking("name_check", new JObject { ["name"] = name, ["account"] = account }, out _, out _, 8000);
            // Unlike Reserve, a failed call lets the name through; only an explicit "free" false
            // blocks.
            if (r == null) { return null; } // hub unreachable: let it be
            return (bool?)r["free"] == false ? "it is taken on another realm" : null;
        }

        public static void Release(string name)
        {
            // No retry: a failure is only logged.
            if (!HubClient.Configured || TestOffline) { return; }
            HubClient.Call("name_release", new JObject { ["name"] = name },
                r => { }, (e, refused) => Plugin.Log.LogWarning("Realm hub: the name " + name + " wasn't released: " + e));
        }

        public static void Moved(string name, string oldName, string account)
        {
            if (!HubClient.Configured || TestOffline) { return; }
            HubClient.Call("name_moved", new JObject { ["name"] = name, ["old"] = oldName, ["account"] = account },
                r => { }, (e, refused) => Plugin.Log.LogWarning("Realm hub: the name " + name + " wasn't moved: " + e));
        }

        // The catch-up, once a minute until the hub has answered: this realm's own characters,
        // in full.
        private static bool _synced;
        private static float _nextSync;

        public static void Tick()
        {
            if (_synced || !HubClient.Configured || !CharacterServer.Active || Time.time < _nextSync) { return; }
            // Set before the call, so a slow answer doesn't start another within a minute. _synced
            // is set only on success.
            _nextSync = Time.time + 60f;
            var names = new JArray(CharacterServer.All.Select(r => (object)new JObject { ["name"] = r.Name, ["account"] = r.Account }).ToArray());
            // "full" is false only for an empty roster.
            HubClient.Call("name_sync", new JObject { ["names"] = names, ["full"] = names.Count > 0 },
                r =>
                {
                    _synced = true;
                    var clashes = (int?)r["clashes"] ?? 0;
                    Plugin.Log.LogInfo("Realm hub: " + names.Count + " character names registered" + (clashes > 0 ? ", " + clashes + " also exist on another realm" : ""));
                },
                (e, refused) => Plugin.Log.LogWarning("Realm hub: character names not registered yet: " + e),
                30000);
        }

        // Run the catch-up again, at once.
        public static void TestSyncAgain() { _synced = false; _nextSync = 0f; }
    }
}
