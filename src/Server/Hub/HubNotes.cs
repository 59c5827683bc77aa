/*
 * Wraps HubClient calls for cross-realm notes, questions and shared pools, and adds a version
 * check between realms. Send and On carry one-way notes; the receiver acknowledges every delivery
 * but runs the handler once per sender and id, keeping seen pairs for at least ten minutes. Ask
 * and OnAsk carry questions whose answer comes back as the ack's result string. On skips messages
 * flagged as queries and OnAsk handles only those. Payloads travel as compact JSON strings, and
 * payloads that fail to parse become empty objects.
 */
using System;
using System.Collections.Generic;
using ValheimMMO.Server.Identity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using BepInEx.Bootstrap;
using ValheimMMO.Core;

namespace ValheimMMO.Server.Hub
{
public static class HubNotes
{
    /// <summary>
    /// Maps "from/id" pairs to the time they were first handled.
    /// </summary>
    private static readonly Dictionary<string, float> Handled = new Dictionary<string, float>();
    public static void Send(string type, string to, JObject payload,
        Action<string> failed = null, string id = null)
    {
        if (!HubClient.Configured)
        {
            failed?.Invoke("The realm hub isn't set up on this realm.");
            return;
        }
        var note = new JObject
        {
            ["id"] = id ?? "n-" + RealmCrypto.RandomHex(12),
            ["type"] = type,
            ["to"] = to,
            ["payload"] = (payload ?? new JObject()).ToString(Formatting.None),
            ["meta"] = new JObject { ["light"] = true }
        };
        // The receipt is ignored; only transport errors reach failed. The 20000 timeout is in the
        // same millisecond unit that Ask converts to.
        HubClient.Call("send", note, receipt => { },
            (err, refused) => failed?.Invoke(err), 20000);
    }
    public static void On(string type, Action<string, JObject> handler)
    {
        HubClient.On(type, m =>
        {
            var from = (string)m["from"] ?? "";
            var id = (string)m["id"] ?? "";
            if ((bool?)m["query"] == true)
            {
                return;
            }
            string seen = from + "/" + id;
            if (!Handled.ContainsKey(seen))
            {
                Handled[seen] = Time.time;
                // Past 2000 entries, pairs older than 600 s are removed. While every entry is
                // newer, the count stays above 2000 and the sweep runs again on each new pair.
                if (Handled.Count > 2000)
                {
                    foreach (var key in new List<string>(Handled.Keys))
                    {
                        if (Time.time - Handled[key] > 600f)
                        {
                            Handled.Remove(key);
                        }
                    }
                }
                JObject payload;
                try { payload = JObject.Parse((string)m["payload"] ?? "{}"); }
                catch (JsonException) { payload = new JObject(); }
                // A handler exception is logged and the note is still acknowledged as done.
                try { handler(from, payload); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Realm hub: note {type} from {from} failed: {e}");
                }
            }
            // Duplicates are acknowledged too, so the sender stops waiting even when the handler
            // is skipped.
            HubClient.Call("ack", new JObject
            {
                ["id"] = id, ["from"] = from, ["state"] = "done", ["result"] = ""
            }, ack => { }, (err, refused) => { }, 20000);
        });
    }
    public static void Ask(string type, string to, JObject payload,
        Action<JObject> answer, Action<string> failed, double timeout = 8)
    {
        if (!HubClient.Configured)
        {
            failed?.Invoke("The realm hub isn't set up on this realm.");
            return;
        }
        var query = new JObject
        {
            ["id"] = "q-" + RealmCrypto.RandomHex(12),
            ["type"] = type,
            ["to"] = to,
            ["payload"] = (payload ?? new JObject()).ToString(Formatting.None),
            ["meta"] = new JObject(),
            ["timeout"] = timeout
        };
        // The call's timeout is the question timeout in milliseconds plus 15000; the default of 8
        // gives 23000.
        HubClient.Call("query", query, r =>
            {
                var state = (string)r["state"] ?? "";
                JObject result = null;
                try { result = JObject.Parse((string)r["result"] ?? "{}"); }
                catch (JsonException) { }
                // An answer requires state "done" and a result that parses. A done reply with
                // unparsable JSON goes to failed with the generic message.
                if (state == "done" && result != null)
                {
                    answer(result);
                }
                else
                {
                    // A refusal passes on the result's error text, or "refused" when it has none.
                    failed?.Invoke(state == "refused"
                        ? (string)result?["error"] ?? "refused"
                        : "The other realm didn't answer.");
                }
            },
            (err, refused) => failed?.Invoke(err), (int)(timeout * 1000) + 15000);
    }
    public static void OnAsk(string type, Func<string, JObject, JObject> handler)
    {
        HubClient.On(type, m =>
        {
            if ((bool?)m["query"] != true)
            {
                return;
            }
            var from = (string)m["from"] ?? "";
            var id = (string)m["id"] ?? "";
            JObject payload;
            try { payload = JObject.Parse((string)m["payload"] ?? "{}"); }
            catch (JsonException) { payload = new JObject(); }
            JObject result;
            // A null result is sent back as an empty object, and a thrown handler returns an error
            // object.
            try { result = handler(from, payload) ?? new JObject(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Realm hub: question {type} from {from} failed: {e}");
                result = new JObject
                {
                    ["error"] = "The realm couldn't answer."
                };
            }
            HubClient.Call("ack", new JObject
            {
                ["id"] = id, ["from"] = from, ["state"] = "done",
                ["result"] = result.ToString(Formatting.None)
            }, ack => { }, (err, refused) => { }, 20000);
        });
    }
    public static void PoolPut(string kind, JArray entries,
        Action<string> failed = null)
    {
        HubClient.Call("pool_put", new JObject
        {
            ["kind"] = kind, ["entries"] = entries
        }, r => { }, (err, refused) => failed?.Invoke(err), 10000);
    }
    public static void PoolGet(string kind, Action<JArray> got,
        Action<string> failed = null)
    {
        HubClient.Call("pool_get", new JObject { ["kind"] = kind }, r =>
            {
                // A missing or non-array pools field gives an empty array.
                got((r["pools"] as JArray) ?? new JArray());
            }, (err, refused) => failed?.Invoke(err), 10000);
    }
    public static void Realms(Action<JArray> got, Action<string> failed = null)
    {
        HubClient.Call("realms", new JObject(), r =>
            {
                got((r["realms"] as JArray) ?? new JArray());
            }, (err, refused) => failed?.Invoke(err), 10000);
    }
}
public static class RealmVersion
{
    /// <summary>
    /// Returns null only when both versions are non-empty and match exactly after trimming. For
    /// example, " 1.2 " and "1.2" match, while an empty version always yields the message.
    /// </summary>
    public static string Problem(string realmName, string theirs, string mine)
    {
        if (!string.IsNullOrEmpty(theirs) && !string.IsNullOrEmpty(mine)
            && string.Equals(theirs.Trim(), mine.Trim(),
                StringComparison.Ordinal))
        {
            return null;
        }
        return (string.IsNullOrEmpty(realmName) ? "That realm" : realmName)
            + " runs a different version; try again after both realms are updated.";
    }
}
}
