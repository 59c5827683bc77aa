using System.Collections.Generic;

namespace ValheimMMO.Finder
{
    /// <summary>
    /// Where the group finder's queue lives: the entries a match can be drawn from, and what
    /// happens to a match once made. FinderServer.LocalBackend keeps them on this realm.
    /// </summary>
    public interface IFinderBackend
    {
        /// <summary>The queued entries a match for this content, group size and tier may take.</summary>
        IList<FinderEntry> Pool(string contentId, int size, int tier);

        /// <summary>A match was made from the pool.</summary>
        void OnMatch(FinderMatch match);
    }
}
