using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // The helpers some commands call by a short name, with their arguments passed in: each hands
        // them to the TestCommands.102 method that does the work, through that method's scope.

        /// <summary>One hand's damage report for dw_damage (HandReport with the caller's sheet).</summary>
        private static object Factor(string hand, ItemDrop.ItemData w, float factor, ValheimMMO.Stats.StatSheet s)
        {
            var a = new DualWieldScope { s = s };
            return HandReport(hand, w, factor, ref a);
        }

        /// <summary>Notes a mismatch when the model does not show the wanted item in the slot.</summary>
        private static void CheckSlot(string slot, string field, string wanted, VisEquipment vis, List<string> mismatches)
        {
            var a = new LookScope { vis = vis, mismatches = mismatches };
            ExpectLook(slot, field, wanted, ref a);
        }

        private static bool HasParameter(Animator anim, string name)
        {
            var a = new LookScope { anim = anim };
            return HasAnimParam(name, ref a);
        }

        /// <summary>Adds one named check to results, counting it in failed when it does not hold.</summary>
        private static void Ck(string name, bool ok, string detail, List<object> results, ref int failed)
        {
            var a = new ResultScope { failed = failed, results = results };
            Check(name, ok, detail, ref a);
            failed = a.failed;
        }

        /// <summary>What the realm proof must match in the lobby (Expect with the caller's nonce).</summary>
        private static ValheimMMO.Server.Identity.ProofExpectation Lobby(string nonce, bool devMode = false)
        {
            var a = new LicenseScope { nonce = nonce };
            return Expect(nonce, devMode, "lobby", "", ref a);
        }

        /// <summary>A licence signed by signer for machine me on day today (SignedLicense).</summary>
        private static string Seal(string machine, System.DateTime? expires, int grace, string id, Newtonsoft.Json.Linq.JArray ports,
            System.Func<byte[], byte[]> mangle, ValheimMMO.Server.Identity.RealmSigner signer,
            ValheimMMO.Server.Identity.MachineFingerprint me, System.DateTime today)
        {
            var a = new SignerScope { other = signer };
            var b = new LicenseScope { me = me, today = today };
            return SignedLicense(machine, expires, grace, id, ports, mangle, ref a, ref b);
        }

        /// <summary>The verdict on a licence text against one trusted key (EvaluateLicense).</summary>
        private static ValheimMMO.Server.Identity.LicenseVerdict Judge(string text, int port, string[] revoked,
            ValheimMMO.Server.Identity.TrustedKey key, ValheimMMO.Server.Identity.MachineFingerprint me, System.DateTime today)
        {
            var a = new LicenseScope { licKey = key, me = me, today = today };
            return EvaluateLicense(text, port, revoked, ref a);
        }
    }
}
