using UnityEngine;
using ValheimMMO.Pets;
using ValheimMMO.Progression;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // Whether the Pets page's tooltip gives this pet a hint beyond "???": the real entry, a
        // hidden pet's source hint, or a veiled pet's zone once that zone is seen and its tier open.
        private static bool PetHinted(PetDef d)
        {
            if (!PetsPanel.IsVeiled(d) || PetsPanel.Hidden(d)) return true;
            Player p = Player.m_localPlayer;
            return Seen.ZoneNamed(p, PetCatalog.ZoneName(d.Tier)) && Seen.TierOpen(p, d.Tier);
        }
    }
}
