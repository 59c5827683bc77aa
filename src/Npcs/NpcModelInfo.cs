using ValheimMMO.Quests;
using UnityEngine;

namespace ValheimMMO.Npcs
{
    /// <summary>
    /// Identity of an NPC's visual body (Npcs/NpcSpawner): who the NPC is, whether the model is a dressed
    /// player or the legacy copy, and what the last build failure was.
    /// </summary>
    public class NpcModelInfo : MonoBehaviour
    {
        /// <summary>Which NPC this model belongs to.</summary>
        public NpcDef Def;

        /// <summary>The look the model was resolved from (owning camp, Npcs/NpcOutfits.Resolve); null while pending.</summary>
        public NpcAppearance Look;

        /// <summary>True while the model is the dressed Player copy; false = the legacy copy was asked for or fell back.</summary>
        public bool PlayerModel;

        /// <summary>True until the build has run; cleared on success and on failure alike.</summary>
        public bool Pending;

        /// <summary>Why the copied vanilla model renders (asked for, or the player build failed); null = player model.</summary>
        public string Legacy;

        /// <summary>Why the last player-model build did not leave that shape; null = it did.</summary>
        public string Error;

        /// <summary>How long the build took, in milliseconds.</summary>
        public float BuildMs;

        /// <summary>The dressed body's VisEquipment, null while it still wears the legacy copy.</summary>
        public VisEquipment Vis;

        /// <summary>The body's Animator; null while it still wears the legacy copy.</summary>
        public Animator Animator;
        /// <summary>The visual GameObject: the Player copy, or the legacy trader copy it fell back to.</summary>
        public GameObject Visual;
    }
}
