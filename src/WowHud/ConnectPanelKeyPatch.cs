using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.WowHud
{
    // F2 toggles Valheim's connection panel. When one of our target keys is bound to plain F2,
    // the panel's Update is skipped for that press.
    [HarmonyPatch]
    internal static class ConnectPanelKeyPatch
    {
        /// <summary>
        /// Null when ConnectPanel has no Update, and Prepare then skips the patch.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.Method(typeof(ConnectPanel), "Update");
        private static bool Prepare() => TargetMethod() != null;
        /// <summary>
        /// Returning false skips the panel's Update for this frame.
        /// </summary>
        private static bool Prefix()
        {
            if (!ZInput.GetKeyDown(KeyCode.F2, false)) return true;
            // Only the party, self and friend keys are compared, and only against a bind of F2
            // alone.
            return !TargetTracker.PartyKeys.Concat(new[] { TargetTracker.SelfKey, TargetTracker.FriendKey })
                .Any(k => k != null && ActionBar.KeyBind.Parse(k.Value).Same(new ActionBar.KeyBind() { Key = KeyCode.F2 }));
        }
    }
}
