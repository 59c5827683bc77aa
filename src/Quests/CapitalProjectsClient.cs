using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.UI;
using ValheimMMO.Social;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Quests
{
}
