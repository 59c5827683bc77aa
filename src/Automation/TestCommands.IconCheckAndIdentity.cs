/*
 * Test-automation command handlers for human NPCs, item icons and the dev identity and licensing
 * checks. Each handler reads optional fields from a JObject of arguments, fills in defaults, and
 * returns an anonymous object for the caller to serialize. The human commands spawn an NPC in
 * front of the player, list nearby humans with their disposition, audit the roster, gear, camps
 * and quests, and report human quests with progress. TryHandleIconCheck and TryHandleIdentity
 * return false with a null result for any command they don't own. Spawned NPCs are stored in the
 * shared Spawned dictionary under their instance ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Humans;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Server.Identity;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        private static object SpawnHuman(JObject args)
        {
            Player me = Me;
            // If both "band" and "biome" are given, "band" wins.
            string requested = (string)args["band"] ?? (string)args["biome"];
            // The band is chosen by falling through in order: a roster lookup by the requested
            // name, then parsing that name as a Heightmap.Biome (case-insensitive), then the
            // player's current biome, then the first roster band. For example, if "band":"Swamp"
            // matches no roster band, it parses as Biome.Swamp and ForBiome picks that biome's
            // band.
            HumanRoster.Band band = HumanRoster.Get(requested ?? "")
                                    ?? (requested != null && Enum.TryParse(requested, true, out Heightmap.Biome asBiome) ? HumanRoster.ForBiome(asBiome) : null)
                                    ?? HumanRoster.ForBiome(me.GetCurrentBiome())
                                    ?? HumanRoster.All[0];

            // A missing or unparseable archetype falls back to Warrior rather than failing.
            Archetype archetype = Enum.TryParse((string)args["archetype"] ?? Archetype.Warrior.ToString(), true, out Archetype a) ? a : Archetype.Warrior;
            string prefab = HumanRoster.PrefabName(band, archetype);
            // Throws when there is no scene or the band and archetype pair has no registered
            // prefab.
            GameObject go = ZNetScene.instance?.GetPrefab(prefab) ?? throw new ArgumentException($"no prefab '{prefab}'");

            float distance = (float?)args["distance"] ?? 6f;
            // Uses the camera's facing when a camera exists, so the NPC appears where the player
            // is looking.
            Vector3 ahead = GameCamera.instance != null ? GameCamera.instance.transform.forward : me.transform.forward;
            ahead.y = 0f;
            // After flattening, a squared length under 0.01 means the horizontal part is below 0.1
            // (camera looking almost straight up or down). Normalizing that would be unstable, so
            // the player's own forward is used instead.
            ahead = ahead.sqrMagnitude < 0.01f ? me.transform.forward : ahead.normalized;
            Vector3 at = me.transform.position + ahead * distance;
            if (ZoneSystem.instance != null)
            {
                // Snaps the spawn point to the ground height plus 0.2, so terrain above or below
                // the player's height does not bury the NPC or leave it hanging in the air.
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
            }

            // Three states: -1 when "female" is absent, 1 for true, 0 for false. The value goes to
            // BanditCamps.SpawnHuman as is and is echoed back in the result.
            int femaleState = args["female"] == null ? -1 : ((bool)args["female"] ? 1 : 0);

            Character npc = BanditCamps.SpawnHuman(go, at, femaleState) ?? throw new InvalidOperationException("spawn failed");
            if (archetype == Archetype.Leader)
            {
                // Leader status is applied after spawning, so a Leader archetype gets both its own
                // prefab and the MakeLeader treatment.
                BanditCamps.MakeLeader(npc, band);
            }

            // The NPC faces back along -ahead while the player looks along ahead, so the two end
            // up face to face.
            npc.transform.rotation = Quaternion.LookRotation(-ahead);
            me.SetLookDir(ahead, 0f);
            // The key is the same instance ID returned to the caller, so later commands can
            // address this NPC by that ID.
            Spawned[npc.gameObject.GetInstanceID()] = npc;
            return new { id = npc.gameObject.GetInstanceID(), prefab, name = npc.m_name, band = band.Name, female = femaleState };
        }

        // ------------------------------------------------------------- humans

        private static object HumansNear(float r)
        {
            Player me = Me;
            // Keeps characters with a valid net view whose prefab is a roster human within r
            // metres, sorted nearest first.
            return Character.GetAllCharacters()
                .Where(c => c != null && c.m_nview != null && c.m_nview.IsValid() && HumanRoster.IsHuman(c.m_nview.GetPrefabName()) && Vector3.Distance(c.transform.position, me.transform.position) <= r)
                .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position))
                .Select(c =>
                {
                    // The raw disposition value stored on the ZDO, or 0 when the character has no
                    // ZDO.
                    int old = c.m_nview.GetZDO()?.GetInt(ValheimMMO.Diplomacy.Disposition.Key, 0) ?? 0;
                    return (object)new
                    {
                        id = c.gameObject.GetInstanceID(),
                        prefab = c.m_nview.GetPrefabName(),
                        name = c.m_name,
                        band = HumanIdentity.FactionId(c.gameObject) ?? "",
                        distance = Mathf.Round(Vector3.Distance(c.transform.position, me.transform.position) * 10f) / 10f,
                        female = c.InFemaleState(),
                        boss = c.IsBoss(),
                        leader = ValheimMMO.Humans.HumanRoster.IsLeader(c.m_nview.GetPrefabName()),
                        visual = HumanIdentity.VisualVariant.State(c),
                        old,
                        standing = OldStanding(old),
                    };
                })
                .ToArray();
        }

        /// <summary>
        /// Maps a raw disposition value to a Reputation.Standing name through the threshold table
        /// below.
        /// </summary>
        private static string OldStanding(int old)
        {
            int[] t = { -9000, -4500, -1500, 0, 1000, 3000, 6000, 10000 };
            int index = 0;
            // Scans from the highest threshold down and stops at the first one old reaches. Index
            // 0 is never tested, so any value below -4500, including values below -9000, maps to
            // 0. Example: 2000 fails 3000 at index 5 and passes 1000 at index 4, giving index 4.
            for (int i = t.Length - 1; i > 0; i--)
            {
                if (old >= t[i])
                {
                    index = i;
                    break;
                }
            }

            // Casts the index straight to the enum, so the table's order must match the enum's
            // numeric values.
            return ((Progression.Reputation.Standing)index).ToString();
        }

        /// <summary>
        /// Audits the human cast: every item the roster names exists, every band's gear exists,
        /// every archetype has a prefab in the scene, every human quest reference resolves, every
        /// band has a stronghold and every faction has a cloak.
        /// </summary>
        private static object HumansCheck()
        {
            try
            {
                // Any exception from the audit is returned as an ok=false result with type,
                // message and stack instead of being thrown to the caller.
                return HumansCheckInner();
            }
            catch (Exception ex)
            {
                return new { ok = false, error = ex.GetType().Name + ": " + ex.Message, stack = ex.StackTrace };
            }
        }

        private static object HumansCheckInner()
        {
            // A roster item entry can hold several alternatives separated by '|'. Each is split,
            // trimmed, dropped if empty, de-duplicated and sorted.
            string[] itemNames = HumanRoster.ItemNames()
                .SelectMany(n => n.Split('|'))
                .Select(n => n.Trim())
                .Where(n => n.Length > 0)
                .Distinct()
                .OrderBy(n => n)
                .ToArray();
            string[] missing = itemNames.Where(n => HumanGear.Item(n) == null).OrderBy(n => n).ToArray();
            // Collects every gear slot of every band plus its melee list, skips empty slots, and
            // reports names HumanGear.Exists rejects.
            string[] quest = HumanRoster.All.SelectMany(b => new[] { b.Shield, b.Bow, b.Knife, b.Staff, b.Arrow }.Concat(b.Melee))
                .Where(s => s != null && !HumanGear.Exists(s)).Distinct().ToArray();

            // The expected prefab name for each archetype of each band.
            string[] prefabs = HumanRoster.All.SelectMany(b => HumanRoster.Archetypes(b).Select(a => HumanRoster.PrefabName(b, a))).ToArray();
            // With no scene loaded, every expected prefab counts as absent.
            string[] absent = prefabs.Where(n => ZNetScene.instance == null || ZNetScene.instance.GetPrefab(n) == null).ToArray();

            var refs = new List<string>();
            // Only quests whose IDs start with "h_" (ordinal match) are treated as human quests.
            foreach (QuestDef q in QuestManager.Db.quests.Where(q => q.id.StartsWith("h_", StringComparison.Ordinal)))
            {
                foreach (ObjectiveDef o in q.objectives)
                {
                    if (o.type == "kill")
                    {
                        // Each '|'-separated kill target is reported if it is not a roster human
                        // or not one of the expected prefabs, prefixed with the quest ID.
                        refs.AddRange(o.target.Split('|')
                            .Where(t => !HumanRoster.IsHuman(t) || !prefabs.Contains(t))
                            .Select(t => q.id + ": " + t));
                    }

                    // A bandits objective must name a camp that exists.
                    if (!string.IsNullOrEmpty(o.bandits) && BanditCamps.All.Count > 0 && BanditCamps.Get(o.bandits) == null)
                    {
                        // This check runs only when camps are loaded (All.Count > 0), so an empty
                        // camp list produces no camp errors.
                        refs.Add(q.id + ": camp " + o.bandits);
                    }
                }
            }

            // Bands with no camp marked Stronghold. This list is reported but does not feed into
            // ok.
            string[] bandsWithoutCamp = HumanRoster.All
                .Where(b => !BanditCamps.OfBand(b).Any(c => c.Stronghold))
                .Select(b => b.Id).ToArray();

            string[] factionsWithoutCloak = Progression.Reputation.Factions
                .Where(f => HumanGear.Item(Progression.Reputation.CloakPrefab(f)) == null)
                .Select(f => f.Id).ToArray();

            return new
            {
                prefabs = prefabs.Length,
                absentPrefabs = absent,
                missing = missing,
                questGear = quest,
                banditQuestRefs = refs,
                camps = BanditCamps.All.Count,
                bandsWithoutCamp = bandsWithoutCamp,
                factionsWithoutCloak = factionsWithoutCloak,
                prefabProblems = HumanPrefabs.Problems.ToArray(),
                ok = absent.Length == 0 && missing.Length == 0 && quest.Length == 0 && refs.Count == 0 && factionsWithoutCloak.Length == 0 && HumanPrefabs.Problems.Count == 0,
            };
        }

        private static object HumanQuests()
        {
            Player me = Me;
            return QuestManager.Db.quests
                .Where(q => q.id.StartsWith("h_", StringComparison.Ordinal))
                .Select(q => new
                {
                    id = q.id,
                    npc = q.npc,
                    minLevel = q.minLevel,
                    status = QuestManager.StatusOf(me, q).ToString(),
                    requires = q.requires.ToArray(),
                    faction = Progression.Reputation.FactionOf(q),
                    value = Progression.Reputation.QuestValue(q),
                    objectives = q.objectives.Select((o, i) =>
                    {
                        // An area is looked up only for interact objectives, by the objective's
                        // index in the quest.
                        QuestAreas.Area area = QuestAreas.IsInteract(o) ? QuestAreas.Get(q, i) : null;
                        // For kill objectives, the camp nearest the player that matches the
                        // target, or null when none is found.
                        BanditCamps.Camp camp = o.type == "kill" ? BanditCamps.NearestFor(o.target, me.transform.position) : null;
                        return (object)new
                        {
                            type = o.type,
                            target = o.target,
                            count = o.count,
                            progress = QuestManager.Progress(me, q, i),
                            bandits = o.bandits,
                            area = area == null ? null : new
                            {
                                x = Math.Round((double)area.Center.x),
                                z = Math.Round((double)area.Center.z),
                                biome = area.Biome.ToString(),
                                spots = area.Spots.Count,
                                relaxed = area.Relaxed,
                            },
                            camp = camp?.Id,
                        };
                    }).ToArray(),
                })
                .ToArray();
        }

        // ------------------------------------------------------------- icons

        private static bool TryHandleIconCheck(string cmd, JObject args, out object result)
        {
            result = null;
            // Any other command is left for other handlers.
            if (cmd != "icons_dark_check")
            {
                return false;
            }

            if (ObjectDB.instance == null)
            {
                throw new InvalidOperationException("no ObjectDB yet");
            }

            // Defaults: only items whose names start with "MMO_", and at most 200 dark entries.
            string prefix = (string)args["prefix"] ?? "MMO_";
            int limit = (int?)args["limit"] ?? 200;
            int scanned = 0;
            List<object> dark = new List<object>();
            // Icons often share one atlas texture, so each texture's pixels are read back once and
            // reused for every sprite in it.
            Dictionary<Texture, Color32[]> pixelCache = new Dictionary<Texture, Color32[]>();
            Dictionary<Texture, int> widthCache = new Dictionary<Texture, int>();
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item == null || !item.name.StartsWith(prefix))
                {
                    continue;
                }

                Sprite[] icons = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
                Sprite icon = icons != null && icons.Length != 0 ? icons[0] : null;
                if (icon == null || icon.texture == null)
                {
                    // Items with no icon or texture are always recorded, are not counted in
                    // scanned, and are not capped by limit.
                    dark.Add(new { item = item.name, icon = "(none)", brightness = 0f, opaque = 0 });
                    continue;
                }

                scanned++;
                Texture texture = icon.texture;
                if (!pixelCache.TryGetValue(texture, out Color32[] pixels))
                {
                    // The texture's pixels may not be readable on the CPU. It is blitted into a
                    // temporary ARGB32 sRGB render target and read back through ReadPixels on a
                    // new RGBA32 texture.
                    RenderTexture rt = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    RenderTexture previous = RenderTexture.active;
                    Texture2D readable = null;
                    try
                    {
                        Graphics.Blit(texture, rt);
                        RenderTexture.active = rt;
                        readable = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                        readable.ReadPixels(new Rect(0f, 0f, texture.width, texture.height), 0, 0);
                        pixels = readable.GetPixels32();
                    }
                    finally
                    {
                        // Runs even if reading fails, restoring the previous active render target
                        // and returning the temporary one to the pool.
                        RenderTexture.active = previous;
                        RenderTexture.ReleaseTemporary(rt);
                        if (readable != null)
                        {
                            // Only the pixel array is kept; the readback texture is destroyed
                            // right away.
                            UnityEngine.Object.Destroy(readable);
                        }
                    }

                    pixelCache[texture] = pixels;
                    widthCache[texture] = texture.width;
                }

                int textureWidth = widthCache[texture];
                // The sprite's textureRect locates the icon inside the atlas in pixels, with its
                // origin at the bottom left like the GetPixels32 rows.
                Rect rect = icon.textureRect;
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);
                if (width <= 0 || height <= 0)
                {
                    // A sprite with an empty rect is skipped silently after being counted in
                    // scanned.
                    continue;
                }

                int left = Mathf.RoundToInt(rect.x);
                int bottom = Mathf.RoundToInt(rect.y);
                Color32[] region = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Copies the icon's sub-rectangle row by row. For a 1024-wide atlas with
                        // left 64 and bottom 128, pixel (0,0) is read from index 128*1024+64 =
                        // 131136.
                        region[y * width + x] = pixels[(bottom + y) * textureWidth + left + x];
                    }
                }

                float brightness = ValheimMMO.Loot.SetPalettes.Brightness(region, out int opaque);
                // Flagged when fewer than 4 pixels are opaque or brightness is under 0.06. The
                // limit caps only the flagged entries; scanning still covers every matching item.
                if ((opaque < 4 || brightness < 0.06f) && dark.Count < limit)
                {
                    dark.Add(new { item = item.name, icon = icon.name, brightness, opaque });
                }
            }

            result = new { scanned, dark };
            return true;
        }

        // ------------------------------------------------------------ dev identity

        private static bool TryHandleIdentity(string cmd, JObject args, out object result)
        {
            result = null;
            // Unrecognized commands return false with a null result.
            switch (cmd)
            {
                case "identity_selftest":
                    result = IdentitySelfTest();
                    return true;

                case "license_status":
                    result = new { license = ServerLicense.Status(), server = RealmIdentityServer.Status() };
                    return true;

                case "identity_status":
                    result = RealmIdentityClient.Status();
                    return true;

                case "identity_forget":
                    RealmIdentityClient.Forget();
                    // Returns the status after forgetting, so the caller sees the cleared state.
                    result = RealmIdentityClient.Status();
                    return true;

                case "identity_probe":
                {
                    // Host, port and realm default to local test values; the expected host
                    // defaults to the host itself.
                    string host = (string)args["host"] ?? "127.0.0.1";
                    string expectedHost = (string)args["expectedHost"] ?? host;
                    string realm = (string)args["realm"] ?? "";
                    int port = (int?)args["port"] ?? 2456;
                    // The lobby port defaults to the game port plus 3, for example 2456 gives
                    // 2459.
                    int lobby = (int?)args["lobbyPort"] ?? port + 3;
                    // The probe runs on a thread-pool thread, so this command returns immediately
                    // and its outcome is not part of this result.
                    ThreadPool.QueueUserWorkItem(_ => RunIdentityProbe(host, expectedHost, realm, port, lobby));
                    result = new { started = true };
                    return true;
                }

                case "identity_verify":
                {
                    // Missing expectation fields default to context "lobby", empty strings, port 0
                    // and dev keys disallowed.
                    JObject expected = (JObject)args["expected"] ?? new JObject();
                    ProofExpectation expectation = new ProofExpectation
                    {
                        Context = (string)expected["context"] ?? "lobby",
                        RealmId = (string)expected["realm"] ?? "",
                        Host = (string)expected["host"] ?? "",
                        Port = (int?)expected["port"] ?? 0,
                        Nonce = (string)expected["nonce"] ?? "",
                        Account = (string)expected["account"] ?? "",
                        DevKeysAllowed = (bool?)expected["dev"] ?? false,
                    };
                    // "now" can be given in Unix seconds to test proofs at a chosen time.
                    long now = (long?)args["now"] ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // Keys passed in args replace RealmKeys.Realm. A null problem means the proof
                    // passed.
                    string problem = RealmProofCheck.Check(RealmProof.FromJson(args["proof"]), expectation, Keys(args["keys"]) ?? RealmKeys.Realm, now);
                    result = new { ok = problem == null, problem };
                    return true;
                }

                case "license_check":
                {
                    JToken token = args["license"];
                    // The license can be given as a JSON string or as an object; a non-string
                    // token is passed as its serialized JSON text.
                    string license = token == null ? "" : token.Type == JTokenType.String ? (string)token : token.ToString();
                    MachineFingerprint machine = args["fingerprint"] != null ? MachineFingerprint.Parse((string)args["fingerprint"]) : ServerLicense.Machine;
                    DateTime now = args["now"] != null ? DateTimeOffset.FromUnixTimeSeconds((long)args["now"]).UtcDateTime : DateTime.UtcNow;
                    // A "revoked" array in args replaces the built-in revoked list entirely
                    // instead of adding to it.
                    List<string> revoked = (args["revoked"] as JArray)?.Select(r => (string)r).ToList()
                                           ?? RealmKeys.RevokedLicenses.ToList();
                    TrustedKey[] keys = Keys(args["keys"]) ?? RealmKeys.Licensing;
                    LicenseVerdict verdict = LicenseDoc.Evaluate(license, keys, revoked, machine, (int?)args["port"] ?? 0, now);
                    result = new
                    {
                        ok = verdict.Ok,
                        problem = verdict.Problem,
                        warnings = verdict.Warnings.ToArray(),
                        inGrace = verdict.InGrace,
                        daysLeft = verdict.DaysLeft,
                        realm = verdict.License?.Realm,
                        keyId = verdict.KeyId,
                    };
                    return true;
                }

                case "identity_pem_sign":
                    // The signer is disposed once the result is built. The message is signed as
                    // UTF-8 bytes and the signature is returned as Base64.
                    using (RealmSigner signer = new RealmSigner(RealmCrypto.ParsePrivateKeyPem((string)args["pem"]), "pem-test"))
                    {
                        result = new
                        {
                            modulus = signer.Public.Modulus,
                            exponent = signer.Public.Exponent,
                            bits = signer.Public.Bits,
                            signature = Convert.ToBase64String(signer.Sign(Encoding.UTF8.GetBytes((string)args["message"] ?? ""))),
                        };
                    }

                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns null when the token is not an array, which makes callers fall back to their
        /// built-in keys. An empty array yields an empty key set, which does not fall back.
        /// Non-object elements are ignored, and exponent and dev have defaults.
        /// </summary>
        private static TrustedKey[] Keys(JToken t)
        {
            if (!(t is JArray array))
            {
                return null;
            }

            return array.OfType<JObject>()
                .Select(k => new TrustedKey((string)k["id"], (string)k["modulus"], (string)k["exponent"] ?? "AQAB", (bool?)k["dev"] ?? false))
                .ToArray();
        }
    }
}
