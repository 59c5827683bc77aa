/*
 * Test-harness commands for three areas: realm proof and licence self-tests, instance routing and
 * bookings, and itemization with signature items. IdentitySelfTest runs its own freshly generated
 * keypairs through a fixed series of named checks and collects every outcome rather than stopping
 * at the first failure. TryHandleInstances and TryHandleItemization take a command name and JSON
 * arguments, return false for names they do not own, and otherwise set result to an anonymous
 * object for the caller to serialise. Several commands change live static flags. sig_roll restores
 * its flag in a finally block, while instance_set and itemization_force leave theirs changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ValheimMMO.Dungeons;
using ValheimMMO.Loot;
using ValheimMMO.Server;

using Identity = ValheimMMO.Server.Identity;
using Instances = ValheimMMO.Server.Instances;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Proves the signature layer end to end, in process: key generation, realm
        /// proofs for the lobby and game contexts, the masquerade and replay cases,
        /// licence sign / verify, and that the embedded keys parse. Stands up its own
        /// keypairs rather than asking a running server for its.
        /// </summary>
        private static object IdentitySelfTest()
        {
            // Each check appends to results and bumps failed through the ref argument, so one
            // broken case doesn't hide the later ones.
            List<object> results = new List<object>();
            int failed = 0;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

            // Two independent 2048-bit keys: a is the realm's own, and b stands in for a
            // stranger's key and later signs the licences. ExportParameters(true) includes the
            // private half, which the signers need.
            System.Security.Cryptography.RSAParameters a;
            // PersistKeyInCsp = false keeps these throwaway keys out of the machine's key
            // container.
            using (System.Security.Cryptography.RSACryptoServiceProvider r = new System.Security.Cryptography.RSACryptoServiceProvider(
                2048) { PersistKeyInCsp = false }) a = r.ExportParameters(true);
            System.Security.Cryptography.RSAParameters b;
            using (System.Security.Cryptography.RSACryptoServiceProvider r2 = new System.Security.Cryptography.RSACryptoServiceProvider(
                2048) { PersistKeyInCsp = false }) b = r2.ExportParameters(true);
            // genMs covers generating both keys only and is reported in the result.
            long genMs = sw.ElapsedMilliseconds;

            using (Identity.RealmSigner me = new Identity.RealmSigner(a, "selftest-realm"))
            using (Identity.RealmSigner other = new Identity.RealmSigner(b, "selftest-realm"))
            {
                // The same public key is trusted twice: under the signer's own id, and under
                // "selftest-dev" with the final flag true. This lets the dev-key cases further
                // down differ only in how the proof names its key.
                Identity.TrustedKey[] trusted = new[] { me.Public,
                    new Identity.TrustedKey("selftest-dev", me.Public.Modulus, me.Public.Exponent, true) };
                // One timestamp serves both signing and checking, so freshness only matters in the
                // stale case, which moves the check time forward.
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string nonce = Identity.RealmCrypto.RandomHex(32);

                sw.Restart();
                Identity.RealmProof p = Identity.RealmProof.Make(me, "lobby", "live", "Valheim.Example.org", 2456, nonce, "", now);
                long signMs = sw.ElapsedMilliseconds;
                // Check returns null for an accepted proof and something non-null otherwise. On
                // failure the second call passes that value as the detail.
                Ck("a correctly signed realm is accepted", Identity.RealmProofCheck.Check(p,
                    Lobby(nonce), trusted, now) == null, Identity.RealmProofCheck.Check(p, Lobby(nonce), trusted, now), results, ref failed);
                // Serialises to a string and parses it back, so the signature must verify from the
                // wire form and not just from the in-memory object.
                Ck("the proof survives JSON", Identity.RealmProofCheck.Check(Identity.RealmProof.FromJson(Newtonsoft.Json.Linq.JObject.Parse(
                    p.ToJson().ToString())), Lobby(nonce), trusted, now) == null, null, results, ref failed);
                // Same fields, but signed by the untrusted key b, so only the signature's key
                // differs.
                Identity.RealmProof pOther = Identity.RealmProof.Make(other, "lobby", "live", "valheim.example.org", 2456, nonce, "", now);
                Ck("a wrong key is refused", Identity.RealmProofCheck.Check(pOther, Lobby(nonce), trusted, now) != null, null, results, ref failed);

                Identity.RealmProof forged = Identity.RealmProof.FromJson(p.ToJson());
                byte[] forgedSig = Convert.FromBase64String(forged.Sig);
                // XOR with 1 flips the lowest bit of the middle byte, leaving the signature
                // exactly one bit wrong.
                forgedSig[forgedSig.Length / 2] ^= 1;
                forged.Sig = Convert.ToBase64String(forgedSig);
                Ck("a tampered signature is refused", Identity.RealmProofCheck.Check(forged, Lobby(nonce), trusted, now) != null, null, results, ref failed);

                Identity.RealmProof edited = Identity.RealmProof.FromJson(p.ToJson());
                // The expectation below asks for port 2466 too, so the fields agree. The proof can
                // only fail because its signature covers the original 2456.
                edited.Port = 2466;
                Ck("an edited field is refused", Identity.RealmProofCheck.Check(edited, new Identity.ProofExpectation
                    { Context = "lobby", RealmId = "live", Host = "valheim.example.org", Port = 2466, Nonce = nonce },
                    trusted, now) != null, null, results, ref failed);
                // A fresh random nonce stands for the server's new challenge, so replaying the old
                // proof must not match it.
                Ck("a replayed nonce is refused", Identity.RealmProofCheck.Check(p,
                    Lobby(Identity.RealmCrypto.RandomHex(32)), trusted, now) != null, null, results, ref failed);
                Ck("another host is refused", Identity.RealmProofCheck.Check(p, new Identity.ProofExpectation
                    { Context = "lobby", RealmId = "live", Host = "evil.example.org", Port = 2456, Nonce = nonce },
                    trusted, now) != null, null, results, ref failed);
                Ck("another realm id is refused", Identity.RealmProofCheck.Check(p, new Identity.ProofExpectation
                    { Context = "lobby", RealmId = "test", Host = "valheim.example.org", Port = 2456, Nonce = nonce },
                    trusted, now) != null, null, results, ref failed);
                // Checked as if an hour had passed since signing, and the test expects that to be
                // refused.
                Ck("a stale proof is refused", Identity.RealmProofCheck.Check(p,
                    Lobby(nonce), trusted, now + 3600) != null, null, results, ref failed);

                // The proof was made for the "lobby" context with an empty account, so a game
                // expectation for an account must reject it.
                Ck("a lobby proof doesn't pass as a game proof", Identity.RealmProofCheck.Check(p,
                    GameProof("game", nonce, "76561190000000001"), trusted, now) != null, null, results, ref failed);
                Identity.RealmProof pg = Identity.RealmProof.Make(me, "game", "live", "valheim.example.org", 2456, nonce, "76561190000000001", now);
                Ck("a game proof for this account is accepted", Identity.RealmProofCheck.Check(pg,
                    GameProof("game", nonce, "76561190000000001"), trusted, now) == null, null, results, ref failed);
                // pg names account …001, and the expectation asks for …002.
                Ck("a game proof for another account is refused", Identity.RealmProofCheck.Check(pg, GameProof("game", nonce,
                    "76561190000000002"), trusted, now) != null, null, results, ref failed);

                RealmSignerView dev = new RealmSignerView(me, "selftest-dev");
                Identity.RealmProof pd = dev.Make(nonce, now);
                Ck("a dev key is refused outside developer mode", Identity.RealmProofCheck.Check(pd,
                    Lobby(nonce), trusted, now) != null, null, results, ref failed);
                Ck("a dev key is accepted in developer mode", Identity.RealmProofCheck.Check(pd,
                    Lobby(nonce, devMode: true), trusted, now) == null, null, results, ref failed);

                // The licence trust key is b's public half with the final flag false, so every
                // Seal call below signs with other.
                Identity.TrustedKey lic = new Identity.TrustedKey("selftest-lic", other.Public.Modulus, other.Public.Exponent, false);
                Identity.MachineFingerprint me2 = Identity.ServerLicense.Machine;
                DateTime today = DateTime.UtcNow;
                // A machine without a fingerprint reports "none", and the licence cases below
                // would then mean little.
                Ck("this machine has a fingerprint", me2.Id != "none", me2.ToString(), results, ref failed);

                // Judge is evaluated twice so the verdict's Problem text can be passed as the
                // failure detail.
                Ck("a valid licence is accepted", Judge(Seal(null, null, 3, "selftest", null, null, other, me2, today), 2456, null, lic, me2, today).Ok,
                    Judge(Seal(null, null, 3, "selftest", null, null, other, me2, today), 2456, null, lic, me2, today).Problem, results, ref failed);
                Ck("no licence is refused", !Judge("", 2456, null, lic, me2, today).Ok, null, results, ref failed);
                // The fingerprint part after "vmmo1-" is replaced by 24 'a's while host and MAC
                // are kept, so only the machine id disagrees.
                Ck("a licence for another machine is refused", !Judge(Seal("vmmo1-" + new string('a', 24) + "-" + me2.Host + "-" + me2.Mac,
                    null, 3, "selftest", null, null, other, me2, today), 2456, null, lic, me2, today).Ok, null, results, ref failed);
                // Here id and host match and only the MAC part is replaced by 24 'b's. The case
                // expects acceptance with at least one warning.
                Ck("a changed network card only warns", Judge(Seal("vmmo1-" + me2.Id + "-" + me2.Host + "-" + new string('b', 24),
                    null, 3, "selftest", null, null, other, me2, today), 2456, null, lic, me2, today).Ok &&
                    Judge(Seal("vmmo1-" + me2.Id + "-" + me2.Host + "-" + new string('b', 24),
                    null, 3, "selftest", null, null, other, me2, today), 2456, null, lic, me2, today).Warnings.Count > 0, null, results, ref failed);
                // Together with the next case: five days past expiry must be refused, while one
                // day past must still run, flagged InGrace and with a warning.
                Ck("an expired licence is refused", !Judge(Seal(null, today.AddDays(-5), 3, "selftest", null, null, other, me2, today),
                    2456, null, lic, me2, today).Ok, null, results, ref failed);
                Identity.LicenseVerdict grace = Judge(Seal(null, today.AddDays(-1), 3, "selftest", null, null, other, me2, today), 2456, null, lic, me2, today);
                Ck("an expired licence within its grace days runs, loudly", grace.Ok && grace.InGrace && grace.Warnings.Count > 0, null, results, ref failed);
                // Ten days left falls inside the 14-day warning window the check names.
                Identity.LicenseVerdict soon = Judge(Seal(null, today.AddDays(10), 3, "selftest", null, null, other, me2, today), 2456, null, lic, me2, today);
                Ck("a licence expiring within 14 days warns", soon.Ok && soon.Warnings.Count > 0, null, results, ref failed);
                // The hook rewrites "2456" to "2457" in the sealed bytes, so the signed port text
                // no longer matches its signature.
                Ck("a tampered licence is refused", !Judge(Seal(null, null, 3, "selftest", null, bytes =>
                    System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(bytes).Replace("2456", "2457")), other, me2, today),
                    2456, null, lic, me2, today).Ok, null, results, ref failed);
                // The licence is sealed with the id "gone", and the revocation list passed to
                // Judge holds that same id.
                Ck("a revoked licence is refused", !Judge(Seal(null, null, 3, "gone", null, null, other, me2, today),
                    2456, new[] { "gone" }, lic, me2, today).Ok, null, results, ref failed);
                // The licence is for game port 2456, but the server is judged as running on 2466.
                Ck("another game port is refused", !Judge(Seal(null, null, 3, "selftest", null, null, other, me2, today),
                    2466, null, lic, me2, today).Ok, null, results, ref failed);
                // Evaluate is called directly with only the realm key me.Public trusted, so a
                // licence signed by other has no known key.
                Ck("a licence signed with an unknown key is refused", !Identity.LicenseDoc.Evaluate(
                    Seal(null, null, 3, "selftest", null, null, other, me2, today), new[] { me.Public }, new string[0], me2, 2456, today).Ok, null, results, ref failed);
            }

            // Checks the keys compiled into the build rather than the test keys. Each must read as
            // at least 2048 bits.
            foreach (Identity.TrustedKey k in Identity.RealmKeys.Realm.Concat(Identity.RealmKeys.Licensing))
            {
                int bits = 0;
                // A key that fails to parse leaves bits at 0, which fails the check instead of
                // throwing out of the self-test.
                try { bits = k.Bits; } catch (FormatException) { }
                Ck("embedded key '" + k.Id + "' parses (" + bits + " bits)", bits >= 2048, null, results, ref failed);
            }

            // passed is results.Count minus failed. missingKeys is true when either embedded list
            // is empty, in which case the loop above checked nothing for it.
            return new
            {
                passed = results.Count - failed,
                failed,
                genMs,
                missingKeys = Identity.RealmKeys.Realm.Length == 0 || Identity.RealmKeys.Licensing.Length == 0,
                machine = Identity.ServerLicense.Machine.ToString(),
                results
            };
        }

        // -------------------------------------------------------------------
        // Instances
        // -------------------------------------------------------------------
        //
        // Lets the smoke test read and set the instance flags, and drive the door
        // and the bookings directly.
        private static bool TryHandleInstances(string cmd, Newtonsoft.Json.Linq.JObject args, out object result)
        {
            // Each case sets result and returns true. Only an unknown command returns false, so
            // the caller can try another handler.
            result = null;
            switch (cmd)
            {
                case "instance_state":
                    result = Instances.Instances.State();
                    return true;

                case "instance_set":
                    // Each field changes only when its key is present, so {"role":"x"} alone
                    // leaves the others as they were. A value of the wrong JSON type makes the
                    // cast throw.
                    if (args["enabled"] != null) Instances.Instances.Enabled.Value = (bool)args["enabled"];
                    if (args["role"] != null) Instances.Instances.Role.Value = (string)args["role"];
                    if (args["serves"] != null) Instances.Instances.Serves.Value = (string)args["serves"];
                    if (args["runLease"] != null) Instances.Instances.TestRunLease = (int)args["runLease"];
                    if (args["skip"] != null) Instances.InstanceRoute.TestSkip = (string)args["skip"];
                    // The reset runs only for an explicit true. A missing key casts to null, and
                    // null == true is false.
                    if ((bool?)args["reset"] == true) Instances.InstanceRoute.TestReset();
                    // Reads the settings back after any changes, including the derived IsInstance,
                    // so the caller sees the combined effect.
                    result = new
                    {
                        enabled = Instances.Instances.Enabled.Value,
                        role = Instances.Instances.Role.Value,
                        serves = Instances.Instances.Serves.Value,
                        runLease = Instances.Instances.RunLease,
                        isInstance = Instances.Instances.IsInstance,
                        skip = Instances.InstanceRoute.TestSkip
                    };
                    return true;

                case "instance_door":
                    // Asks the real door whether this character and their party may enter.
                    {
                        // A missing name becomes "", and PeerOfCharacter's 0 is taken to mean the
                        // character isn't online.
                        string name = (string)args["name"] ?? "";
                        long peerId = CharacterServer.PeerOfCharacter(name);
                        DungeonDef def = DungeonData.Get((string)args["dungeon"] ?? "");
                        // The peer is tested first, so a request with neither a known character
                        // nor a known dungeon reports "not in the world".
                        if (peerId == 0 || def == null) { result = new { why = peerId == 0 ? "not in the world" : "no such dungeon" }; return true; }
                        // rec may be null. The door then gets the raw name, level 1 and an empty
                        // class id.
                        CharacterServer.Record rec = CharacterServer.ByName(name);
                        List<string> party = Territory.PartyRegistry.RosterOf(name).ToList();
                        bool routes = Instances.InstanceRoute.Routes(def);
                        // asked is Door's own answer, and why is its out reason. Both come back
                        // next to routes, which says whether this dungeon goes through instances
                        // at all.
                        bool asked = Instances.InstanceRoute.Door(peerId, def,
                            rec?.Name ?? name, rec?.Level ?? 1, rec?.ClassId ?? "", false, party, out string why);
                        result = new
                        {
                            routes,
                            asked,
                            why
                        };
                        return true;
                    }

                case "instance_admit":
                    // Would this visitor be admitted?
                    {
                        // Rebuilds the booking payload from three loose arguments, so the harness
                        // needn't send the nested shape WhyNotVisitor reads.
                        var booking = new Newtonsoft.Json.Linq.JObject { ["booking"] = args["booking"], ["runId"] = args["runId"], ["content"] = args["content"] };
                        result = new
                        {
                            why = Instances.InstanceBookings.WhyNotVisitor(
                                (string)args["from"] ?? "", (string)args["name"] ?? "", (string)args["purpose"] ?? "run", booking)
                        };
                        return true;
                    }

                case "instance_restart":
                    // What a restart leaves behind.
                    Instances.InstanceBookings.TestRestart();
                    // The state read after TestRestart shows which bookings survived it.
                    result = new { state = Instances.InstanceBookings.State() };
                    return true;

                default:
                    return false;
            }
        }

        // -------------------------------------------------------------------
        // Itemization
        // -------------------------------------------------------------------

        // What the harness needs to judge the itemization work: what is on, the
        // catalogue, the signature items and where each of them drops.
        private static bool TryHandleItemization(string cmd, Newtonsoft.Json.Linq.JObject args, out object result)
        {
            // Same contract as the instances handler: false only for commands it doesn't own.
            result = null;
            switch (cmd)
            {
                case "itemization_list":
                    // The whole effect catalogue, the affix pool, the sets, and the signature
                    // table.
                    result = new
                    {
                        enabled = ItemEffects.Enabled,
                        forceOn = ItemEffects.ForceOn,
                        problems = ItemEffects.Problems().Concat(SignatureItems.Problems()).Concat(
                            NamedItems.Problems().Where(p => SignatureItems.All.Any(d => p.StartsWith(d.Id + ":")))).ToArray(),
                        effects = ItemEffects.All.Values.Select(d => new
                        {
                            d.Id, d.Name, d.Kind, d.Trigger, d.Action, d.Class, d.Biome, d.Tier, d.Cost, d.Rollable,
                            line = ItemEffects.Prefix(d) + d.Text
                        }).ToArray(),
                        affixes = ItemEffects.Affixes.Values.Select(a => new
                        {
                            a.Id, a.Name, a.Tier, min = a.A.ToString(), max = a.B.ToString()
                        }).ToArray(),
                        sets = ItemEffects.Sets.Values.Select(s => new
                        {
                            s.Id, s.Name, role = s.Role.ToString(), s.Pieces,
                            bonuses = s.Bonuses.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value)
                        }).ToArray(),
                        signature = SignatureItems.All.Select(d => new
                        {
                            d.Id, d.Name, d.Zone, boss = d.BossName, rarity = d.Rarity.ToString(), role = d.Role.ToString(),
                            cls = d.ClassId, set = d.SetId, effects = d.ItemEffects, use = d.OnUse,
                            cost = SignatureItems.EffectCost(d),
                            statTotal = d.Stats.Values.Sum(),
                            prefab = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(
                                QuestRewards.PrefabName(d)) != null,
                            sources = d.Sources.Select(s => new { type = s.Type, id = s.Id, chance = s.Chance }).ToArray()
                        }).ToArray()
                    };
                    return true;

                case "itemization_force":
                    // A missing "on" turns forcing on. Both caches are then invalidated so Active
                    // and the stats are recomputed with the new flag.
                    ItemEffects.ForceOn = (bool?)args["on"] ?? true;
                    ItemEffects.Invalidate();
                    Stats.StatCalculator.Invalidate();
                    result = new { forceOn = ItemEffects.ForceOn, active = ItemEffects.Active };
                    return true;

                case "sig_give":
                {
                    // Hands over a signature item by id.
                    string id = (string)args["id"];
                    // An unknown id or a failed create throws instead of returning a result. The
                    // thrown message is the only report.
                    QuestRewards.Def def = SignatureItems.Get(id) ?? throw new ArgumentException("no such signature item");
                    ItemDrop.ItemData it = QuestRewards.Create(def, 0) ?? throw new InvalidOperationException("could not create it (prefab missing?)");
                    bool put;
                    // With loot true the item goes to the loot window one unit above the player
                    // and always counts as granted. Otherwise granted is whatever AddItem returns,
                    // e.g. false when the inventory refuses it.
                    if ((bool?)args["loot"] ?? false)
                    {
                        // Straight onto the loot window the player picks up from.
                        LootWindow.Add(it, Me.transform.position + UnityEngine.Vector3.up);
                        put = true;
                    }
                    else put = Me.GetInventory().AddItem(it);
                    result = new
                    {
                        granted = put,
                        effects = ItemEffects.IdsOn(it),
                        tier = Reforge.BudgetProblem(it, false)
                    };
                    return true;
                }

                case "sig_check":
                    // CheckSignature runs for every signature item, so one missing prefab yields a
                    // "not made" entry instead of stopping the list.
                    result = SignatureItems.All.Select(d => CheckSignature(d)).ToArray();
                    return true;

                case "sig_roll":
                    // Rolls the named boss's drops a number of times with the effects
                    // forced on, and tells what fell.
                    {
                        string kind = (string)args["type"] ?? "dungeon";
                        string id = (string)args["id"] ?? "grey_howe/hrafnkel";
                        // The kill count defaults to 1000 and is clamped to 1..100000, so 0
                        // becomes 1 and 500000 becomes 100000.
                        int n = UnityEngine.Mathf.Clamp((int?)args["kills"] ?? 1000, 1, 100000);
                        // The previous ForceOn value is saved here and put back in finally, even
                        // if a roll throws.
                        bool prior = ItemEffects.ForceOn; ItemEffects.ForceOn = (bool?)args["force"] ?? true;
                        try
                        {
                            var tally = new Dictionary<string, int>();
                            for (int i = 0; i < n; i++)
                            {
                                // A roll that maps to no definition gives a null id and is not
                                // counted. Otherwise the tally is drops per item id.
                                string it = NamedItems.DefOf(NamedItems.Roll(kind, id, null, 0, 1f))?.Id;
                                if (it != null) tally[it] = tally.TryGetValue(it, out int c) ? c + 1 : 1;
                            }
                            // unique counts distinct signature ids that dropped at least once, not
                            // how many signature drops there were.
                            result = new
                            {
                                type = kind, id, kills = n, drops = tally,
                                unique = tally.Keys.Count(k => SignatureItems.Get(k) != null)
                            };
                        }
                        finally { ItemEffects.ForceOn = prior; }
                        return true;
                    }

                case "itemization_validate":
                    // n defaults to 150, and tier stays null when it isn't given.
                    result = Validate((int?)args["n"] ?? 150, (int?)args["tier"]);
                    return true;

                case "effect_fire":
                {
                    // One effect, fired now, with the target it hit and the absorb it gave.
                    ItemEffects.ResetCooldowns();
                    string id = (string)args["id"];
                    // foe may be null, and threat is then reported as null.
                    Character foe = WowHud.TargetTracker.Enemy(Me);
                    // absorbGiven is AbsorbLeft after the fire minus before, rounded to one
                    // decimal. Going from 10 to 35.26 reports 25.3.
                    float before = Classes.Combat.AbsorbLeft;
                    bool fired = ItemEffects.TestFire(Me, id, foe);
                    result = new
                    {
                        fired,
                        threat = foe != null ? foe.m_name : null,
                        absorbGiven = System.Math.Round(Classes.Combat.AbsorbLeft - before, 1),
                        log = ItemEffects.Log.ToArray()
                    };
                    return true;
                }

                case "effect_worn":
                    // What the player is wearing, and what it adds up to.
                    result = new
                    {
                        active = ItemEffects.Active,
                        worn = ItemEffects.Worn(Me).Select(d => d.Id).ToArray(),
                        sets = ItemEffects.Sets.Keys.ToDictionary(k => k, k => ItemEffects.SetCount(Me, k)),
                        log = ItemEffects.Log.ToArray(),
                        threat = ItemEffects.ThreatFactor(Me)
                    };
                    return true;

                default:
                    return false;
            }
        }

        // Each signature item as a player would find it: make it, send it through a
        // pack/unpack round trip, and read the tooltip.
        private static object CheckSignature(QuestRewards.Def d)
        {
            // If the item can't be made, the entry reports made false and every later check as
            // false.
            ItemDrop.ItemData made = QuestRewards.Create(d, 0);
            if (made == null) return new
            {
                id = d.Id, made = false, tier = "not made", effectsSurvive = false,
                inTooltip = false
            };
            // Packs to bytes and unpacks from a fresh package, the same trip an item takes when
            // stored or sent.
            ItemDrop.ItemData again = ItemCodec.Unpack(new ZPackage(ItemCodec.Pack(made).GetArray()));
            string tooltip = "";
            try
            {
                // A tooltip failure becomes text instead of an exception, so this item's inTooltip
                // fails while sig_check carries on with the rest.
                tooltip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(made, made.m_quality, false,
                    (float)Game.m_worldLevel, -1, false));
            }
            catch (Exception e) { tooltip = "tooltip failed: " + e.Message; }

            // Every effect's prefix must appear. "Use:" is required only when the item has an
            // on-use, and the "Signature item" marker is always required.
            bool inTooltip = d.ItemEffects.All(id => tooltip.Contains(ItemEffects.Prefix(ItemEffects.Get(id))))
                && (d.OnUse == null || tooltip.Contains("Use:"))
                && tooltip.Contains("Signature item");

            return new
            {
                id = d.Id,
                made = true,
                tier = Reforge.BudgetProblem(made, false),
                level = LootRoller.ItemLevel(made),
                effectsSurvive = again != null
                    && string.Join(",", ItemEffects.IdsOn(again)) == string.Join(",", ItemEffects.IdsOn(made))
                    && Reforge.Signature(again) == Reforge.Signature(made),
                inTooltip,
                boundOnPickup = Binding.Get(made).ToString()
            };
        }
    }
}
