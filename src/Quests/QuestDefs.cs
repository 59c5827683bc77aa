using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Social;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Quests
{
    // Quest data: the NPCs who give and take quests, the quests themselves,
    // their objectives and their rewards.
    [Serializable]
    public class QuestDatabase
    {
        /// <summary>
        /// Field initializers are the defaults when the JSON leaves a field out, so lists left out
        /// load empty rather than null.
        /// </summary>
        public List<NpcDef> npcs = new List<NpcDef>();
        public List<QuestDef> quests = new List<QuestDef>();
        public List<VendorItem> vendorStock = new List<VendorItem>();
    }

    [Serializable]
    public class NpcDef
    {
        public string id;
        public string name;
        public string title;
        public string greeting;
        public string camp;
        public string classId; // optional: only this class sees/takes the quest
        public bool repairs;   // becomes a ship repair stand
        public float offsetX;
        public float offsetZ;
        public float facing;

        // legacyModel keeps the original mannequin; look is the NPC's outfit.
        public bool legacyModel;
        public NpcLook look;
        public string key;     // key required to appear

        // Shown only while its role is switched on and its key, if any, is held.
        public bool Present
        {
            get { return RoleOn && (string.IsNullOrEmpty(key) || CampBuilder.HasKeys(key)); }
        }

        // A noticeboard stands only while the notice board service is on.
        public bool RoleOn
        {
            // Every other role is always on; the role is compared by exact, case-sensitive text.
            get { return role != "noticeboard" || NoticeBoardServer.On; }
        }

        public string role = "quest";
        public List<string> prefabs = new List<string>();
        public float wander = -1f; // wander radius about the stand; negative means the placer's default
        public List<VendorItem> stock = new List<VendorItem>(); // vendors
    }

    [Serializable]
    public class NpcLook
    {
        public string model;
        public string hair;
        public string beard;
        public string skinColor;
        public string hairColor;
        public string helmet;
        public string chest;
        public string legs;
        public string cape;
        public string utility;
        public string right;
        public string left;
        public string rightBack;
        public string leftBack;
        /// <summary>
        /// Nullable, so an outfit left without this field stays null rather than reading as false.
        /// </summary>
        public bool? hideHelmet;
        public string kit;
        public string biome;
    }

    [Serializable]
    public class VendorItem
    {
        public string prefab;
        public string label;
        public int price;
        public int count = 1;
        public int minLevel = 1;
    }

    [Serializable]
    public class QuestDef
    {
        /// <summary>
        /// May itself contain '#': companion keys split on the last '#', so the text after it must
        /// be the objective index.
        /// </summary>
        public string id;
        public string npc;
        public string title;
        public string text;
        public string completeText;
        public int level;
        public bool auto;
        public int maxLevel;
        public string classId;
        public string profession;
        /// <summary>
        /// Has no initializer, so it is null whenever the JSON leaves it out.
        /// </summary>
        public List<string> legacyRequires;
        public int minLevel = 1;
        public List<string> requires = new List<string>(); // quest ids completed first
        public List<string> related = new List<string>();  // quest ids shown beside this one, not required
        public bool optional;        // a side quest
        /// <summary>
        /// Order matters: companion keys and active-quest progress arrays refer to objectives by
        /// position, so reordering them moves progress onto other objectives.
        /// </summary>
        public List<ObjectiveDef> objectives = new List<ObjectiveDef>();
        public int rewardXp;
        public float xpLevels;
        public List<ItemReward> rewardItems = new List<ItemReward>();
        public List<GearReward> rewardGear = new List<GearReward>();
        public List<string> rewardChoice = new List<string>(); // pick one of these weapon ids
        public int rewardGold;
        public int costGold;
        public string rewardProficiency;
        public int reputation;       // with repFaction
        public string repFaction;
        public string turnIn;        // NPC id; default = giver
        public string revealCamp;    // completing this reveals a camp
    }

    [Serializable]
    public class ObjectiveDef
    {
        /// <summary>
        /// Compared as exact text; the ghost check looks only for "kill".
        /// </summary>
        public string type;
        public string target;    // kill type / visit marker / escort npc name
        public string label;

        // The traveller an objective brings with it: name, title and look.
        public string npcName;
        public string npcTitle;
        public NpcLook npcLook;
        public string prop;      // prop prefab candidates, '|'-separated; the first that spawns replaces the body's look
        public string pullCart;  // the cart prefab the traveller pulls
        public string say;
        public string toward;
        public string item;
        public float time;
        public float capture;
        public string prefab;
        public string action;    // the verb shown for freeing a bound traveller
        public string biome;
        public string near;
        public int spots;
        public string bandits;
        public int count = 1;    // kill quantity / fetch amount
        public float npcHealth = 200f;

        public float bearing = -1f;

        public List<WaypointDef> waypoints = new List<WaypointDef>();
        public float duration = 90f;
        public List<WaveDef> waves = new List<WaveDef>();
        public float safety = 160f;
        public float dwell = 5f;
        public float hold = 3f;
        public float minDist = 80f;
        public float maxDist = 600f;
        public float radius = 30f;      // escort arrival radius
        public List<GuardDef> guards = new List<GuardDef>();
        public float guardRespawn = 300f;
    }

    [Serializable]
    public class GuardDef
    {
        public string prefab;
        public int count = 1;
    }

    [Serializable]
    public class WaypointDef
    {
        public float dist;
        public float side;
        public string say;
        public List<GuardDef> ambush = new List<GuardDef>();
    }

    [Serializable]
    public class WaveDef
    {
        public float at;
        public string say;
        public List<GuardDef> spawn = new List<GuardDef>();
    }

    [Serializable]
    public class ItemReward
    {
        public string prefab;
        public int count = 1;
    }

    [Serializable]
    public class GearReward
    {
        public int tier;
        public string rarity = "Uncommon";
        /// <summary>
        /// Empty rather than null when the JSON leaves it out.
        /// </summary>
        public string piece = "";
        public bool uncollected;
    }
}
