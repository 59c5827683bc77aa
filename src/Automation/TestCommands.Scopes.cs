using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // The variables the helper methods of TestCommands.FieldsAndScopedHelpers.cs share with the command that
        // calls them: each helper takes its scope by ref and reads (or adds to) these fields.

        private struct ChatLayoutScope { public Chat chat; }

        private struct CheckScope { public List<object> checks; }

        private struct DualWieldScope { public ValheimMMO.Stats.StatSheet s; }

        private struct GridItemScope { public Inventory inv; }

        private struct WornItemScope { public Inventory inv; }

        private struct HexScope { public ZNetView nv; }

        private struct LicenseScope
        {
            public ValheimMMO.Server.Identity.TrustedKey licKey;
            public ValheimMMO.Server.Identity.MachineFingerprint me;
            public string nonce;
            public DateTime today;
        }

        private struct SignerScope { public ValheimMMO.Server.Identity.RealmSigner other; }

        private struct LookScope
        {
            public Animator anim;
            public List<string> mismatches;
            public VisEquipment vis;
        }

        private struct ResultScope
        {
            public int failed;
            public List<object> results;
        }

        private struct RowScope { public List<object> rows; }

        private struct SkillGainScope { public Player p; }

        private struct TameScope
        {
            public Character c;
            public List<object> steps;
            public ZDO zdo;
        }

        private struct TreeDumpScope
        {
            public int depth;
            public List<string> lines;
        }
    }
}
