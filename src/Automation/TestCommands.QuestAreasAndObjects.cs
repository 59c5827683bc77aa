using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Quests;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // What quest_areas and quest_objects read off an area and a shown quest object, worked out
        // from the quest catalogue, the player's quest state and the object itself.

        private static ObjectiveDef ObjectiveOf(string questId, int index)
        {
            QuestDef q = QuestManager.Get(questId);
            return q != null && index >= 0 && index < q.objectives.Count ? q.objectives[index] : null;
        }

        private static Bounds CollidersOf(QuestObject o)
        {
            Collider[] all = o.GetComponentsInChildren<Collider>();
            if (all.Length == 0) return new Bounds(o.transform.position, Vector3.zero);
            Bounds b = all[0].bounds;
            foreach (Collider c in all) b.Encapsulate(c.bounds);
            return b;
        }

        extension(QuestAreas.Area a)
        {
            /// <summary>The objective's type.</summary>
            private string Kind => ObjectiveOf(a.QuestId, a.Objective)?.type;

            /// <summary>The camp the area is measured from: the objective's own, else the giver's, else
            /// the starter camp (as QuestAreas places it).</summary>
            private string Location
            {
                get
                {
                    string camp = ObjectiveOf(a.QuestId, a.Objective)?.near;
                    if (string.IsNullOrEmpty(camp)) camp = QuestManager.Npc(QuestManager.Get(a.QuestId)?.npc)?.camp;
                    return string.IsNullOrEmpty(camp) ? "starter" : camp;
                }
            }

            /// <summary>Where the objective heads ("toward"), if it names a place.</summary>
            private string Destination => ObjectiveOf(a.QuestId, a.Objective)?.toward;

            private string Label => ObjectiveOf(a.QuestId, a.Objective)?.label;

            /// <summary>A site that met the objective's requirement, not one placed after easing it.</summary>
            private bool Found => !a.Relaxed;

            /// <summary>The map pin's xz: the area ring sits on the centre (QuestMarkers).</summary>
            private Vector2 PinAt => new Vector2(a.Center.x, a.Center.z);

            private float Distance(Vector3 from) => Utils.DistanceXZ(from, a.Center);

            /// <summary>The pins the map shows for the area: its ring on the centre, then a dot per
            /// spot the local player has not used.</summary>
            private IEnumerable<Vector3> Pins()
            {
                yield return a.Center;
                QuestDef q = QuestManager.Get(a.QuestId);
                if (q == null || Player.m_localPlayer == null) yield break;
                foreach (int s in QuestAreas.OpenSpots(Player.m_localPlayer, q, a.Objective, a))
                    yield return a.Spots[s];
            }
        }

        extension(QuestObject o)
        {
            private string Kind => o.Def?.type;
            private Vector3 Position => o.transform.position;
            /// <summary>Half the widest horizontal extent and the height of the marker's colliders.</summary>
            private float Radius => Mathf.Max(CollidersOf(o).size.x, CollidersOf(o).size.z) * 0.5f;
            private float Height => CollidersOf(o).size.y;
            /// <summary>How many spots the objective's area holds.</summary>
            private int JobCount => QuestAreas.Get(QuestManager.Get(o.QuestId), o.Objective)?.Spots.Count ?? 0;
            private float TimeLeft => QuestObjects.TimeLeft(o);
            private string DisplayName => o.GetHoverName();
            private int Count => o.Def?.count ?? 0;
            private bool Used => Player.m_localPlayer != null && QuestState.Get(Player.m_localPlayer).IsUsed(o.QuestId, o.Objective, o.Spot);

            /// <summary>This object is the one shown for the player's active quest, objective and spot.</summary>
            private bool For(Player p, QuestDef q, int objective, int spot)
                => p != null && q != null && o.QuestId == q.id && o.Objective == objective && o.Spot == spot
                   && QuestState.Get(p).Active.ContainsKey(q.id);
        }

        extension(ValheimMMO.Loot.QuestRewards.Def d)
        {
            /// <summary>The piece's effects (kind, key and value each).</summary>
            private List<ValheimMMO.Classes.MasteryTrees.Effect> Fx => d.Effects;
            /// <summary>The keys its effects apply to ("" for any ability).</summary>
            private string[] Key => d.Effects.Select(e => e.Key).ToArray();
            /// <summary>The item prefab the piece is registered as.</summary>
            private string Piece => ValheimMMO.Loot.QuestRewards.PrefabName(d);
            /// <summary>The action its use runs through the binder (none for most pieces).</summary>
            private string[] Actions => string.IsNullOrEmpty(d.OnUse) ? new string[0] : new[] { d.OnUse };
        }
    }
}
