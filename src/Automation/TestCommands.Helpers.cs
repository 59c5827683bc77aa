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
    }
}
