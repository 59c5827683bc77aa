/*
 * Declares the data shapes for a playtest script: numbered stages with a level range and title,
 * each holding an ordered list of steps.
 */
using System.Collections.Generic;

namespace ValheimMMO.Playtest
{
    public sealed class Step
    {
        public string Title;
        public string Look;
        public string Key;
        public StepKind Kind;
        public bool Rate;
        public int N = 1;
    }

    public sealed class StageDef
    {
        public int Number;
        public int MinLevel;
        public int MaxLevel;
        public string Title;
        public List<Step> Steps = new List<Step>();
    }
}
