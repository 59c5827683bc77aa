namespace ValheimMMO.Classes
{
    public static partial class CustomAnims
    {
        /// <summary>
        /// Marks CustomAnims' own step in Unity's player loop (PostLateUpdate): the type a
        /// PlayerLoopSystem needs to name it. It holds nothing.
        /// </summary>
        private struct Step { }
    }
}
