/*
 * Plain container pairing a list of item strings with gold and a note.
 */
using System.Collections.Generic;

namespace ValheimMMO.Social
{
    public class Delivery
    {
        public List<string> Items = new List<string>();
        public long Gold;
        public string Note;
    }
}
