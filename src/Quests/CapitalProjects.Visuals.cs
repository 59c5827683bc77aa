using UnityEngine;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Quests
{
}
