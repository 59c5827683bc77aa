using System;
using System.Collections.Generic;

namespace ValheimMMO.Onboarding
{
    /// <summary>
    /// A tutorial checklist item: an id, a title, a short action hint, and a predicate
    /// that reads live game state to tell whether the player has done it.
    /// </summary>
    public sealed class Step
    {
        /// <summary>
        /// Step.Topic holds the Id of the Topic whose card explains this step.
        /// </summary>
        public string Id;
        public string Title;
        /// <summary>Topic id that explains this step.</summary>
        public string Topic;
        /// <summary>The action still to do, or null once complete.</summary>
        public Func<string> Hint;
        /// <summary>True once the player has actually done the thing (live state).</summary>
        public Func<Player, bool> Done;
        public bool Read;
    }

    /// <summary>
    /// A help card: a Topic is a short fact sheet; a CardRequest is one moment it may
    /// be shown.
    /// </summary>
    public sealed class Topic
    {
        /// <summary>
        /// Id is what Step.Topic and CardRequest.Topic refer to.
        /// </summary>
        public string Id;
        public string Title;
        public string Group;
        /// <summary>Fact lines of the card.</summary>
        public Func<List<string>> Lines;
    }

    /// <summary>
    /// A request is keyed so its card appears once ever; Topic names the card by Topic Id.
    /// </summary>
    public sealed class CardRequest
    {
        /// <summary>Once-ever key, e.g. "default", "skill:13".</summary>
        public string Key;
        /// <summary>Topic to explain.</summary>
        public string Topic;
        public string Head;
        public bool Replay;
        public Action Closed;
    }
}
