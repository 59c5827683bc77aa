using System.Collections.Generic;

namespace ValheimMMO.Playtest
{
    public enum GuideKind { Train, Quest, Level, World, Util }

    // One solo step of the playtest guide.
    public sealed class GuideStep
    {
        public string Id;
        public GuideKind Kind;
        public int Level;             // the level at which it comes up
        public string Title = "";
        public string QuestId;        // Kind Quest
        public string NpcId;
        public string CampId;
        public string Util;
        public List<GuideTrain> Train = new List<GuideTrain>();   // Kind Train
    }

    public sealed class GuideTrain
    {
        public string Ability;
        public bool Passive;
        /// <summary>
        /// Defaults to rank 1 when a train entry gives no rank.
        /// </summary>
        public int Rank = 1;
    }

    // Group content the character is told about when its levels come up; never a step.
    public sealed class GuideNotice
    {
        public string Id;
        public string Kind;
        public string Name;
        public int Min;
        public int Max;
        /// <summary>
        /// With Min 10 and Max 14 the text ends in "levels 10-14)".
        /// </summary>
        public string Text { get { return Name + " (" + Kind + ", levels " + Min + "-" + Max + ")"; } }
    }

    // The whole guide for one character: its class's solo steps and the group content in those levels.
    public sealed class GuidePlan
    {
        public string ClassId = "";
        public readonly List<GuideStep> Steps = new List<GuideStep>();
        public readonly List<GuideNotice> Notices = new List<GuideNotice>();
        public readonly List<string> Blocked = new List<string>();
        /// <summary>
        /// When there is no current step, the window shows the first entry and a heading saying the
        /// guide has no steps for this character.
        /// </summary>
        public readonly List<string> Problems = new List<string>();
        public int Cap;
    }
}
