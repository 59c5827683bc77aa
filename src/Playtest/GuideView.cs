/*
 * Plain mutable data holder: two empty-default strings, a line list, an optional Unity position
 * and a flag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Playtest
{
    public sealed class GuideView
    {
        public string Head = "";

        public string Where = "";

        /// <summary>
        /// Only the list reference is fixed; its contents can still change.
        /// </summary>
        public readonly List<string> Lines =
            new List<string>();

        /// <summary>
        /// Null means no position has been set.
        /// </summary>
        public Vector3? Pos;

        public bool Done;
    }
}
