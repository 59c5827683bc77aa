/*
 * Plain data holder for one attunement: item, base item, display texts, owning raid, quest and a
 * list of step strings.
 */
using System.Collections.Generic;

namespace ValheimMMO.Raids
{
    public class AttunementDef
    {
        public string item;
        public string baseItem;
        public string name;
        public string description;
        /// <summary>Id of the raid it belongs to</summary>
        public string raid;
        public string quest;
        public List<string> steps = new List<string>();
    }
}
