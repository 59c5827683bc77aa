/*
 * Puts two mentor vendor NPCs into the quest database's NPC list. Each has a position offset and a
 * facing, and one is tied to the capital camp. Register does nothing until the database exists,
 * and Add skips an id that is already present, so repeated calls add no duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Quests;

namespace ValheimMMO.Mentor
{
    /// <summary>Adds the mentor vendors to the quest database's NPC definitions.</summary>
    public static class MentorNpcs
    {
        public const string Role = "mentor";

        /// <summary>Adds each vendor unless a definition with the same id already exists.</summary>
        public static void Register()
        {
            QuestDatabase db = QuestManager.Db;
            if (db == null) return;

            Add(db, "mentor_starter", "Gunnvor", camp: null, x: -5f, z: 10f, facing: 160f);
            Add(db, "mentor_capital", "Eyvind", camp: "capital", x: -9f, z: 24f, facing: 200f);
        }

        private static void Add(QuestDatabase db, string id, string name, string camp, float x, float z, float facing)
        {
            // Matching is by id only and is case-sensitive. An existing entry is left as it is,
            // even if its fields differ.
            if (db.npcs.Any(n => n.id == id)) return;
            db.npcs.Add(new NpcDef
            {
                id = id,
                name = name,
                title = "Mentor's Quartermaster",
                role = Role,
                camp = camp,
                greeting = "Those who lend a hand to the new arrivals earn my thanks. Spend your marks on something for the road.",
                prefabs = new List<string> { "Haldor", "Hildir" },
                offsetX = x,
                offsetZ = z,
                facing = facing,
            });
        }
    }
}
