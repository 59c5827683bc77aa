using System.Runtime.ExceptionServices;
using UnityEngine;

namespace ValheimMMO.Core;

/// <summary>
/// Takes a ZDO away from its current owner and makes this session the owner, with its data
/// revision raised so that updates still on the way from the old owner do not win.
/// </summary>
public static class ZdoTake
{
    /// <summary>How far the data revision is raised on a take.</summary>
    private const uint Ahead = 200;

    /// <summary>Takes the ZDO away from its current (foreign) owner; nothing otherwise.</summary>
    public static void ToServer(ZDO zdo)
    {
        if (zdo == null)
        {
            return;
        }
        var my = ZDOMan.GetSessionID();
        // Already the owner: the revision is left as it is.
        if (zdo.GetOwner() == my)
        {
            return;
        }
        // With a revision of 1000, the taken ZDO gets 1200. The old owner is 200 revisions behind.
        zdo.SetOwner(my);
        // Ahead, so late updates of the old owner do not compete
        zdo.DataRevision += Ahead;
    }
}
