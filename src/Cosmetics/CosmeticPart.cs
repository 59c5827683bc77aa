/*
 * Base type that each cosmetic kind extends. For creates the subclass matching a definition's
 * kind. Build attaches its objects under Root, or fills Error and returns false. LateTick toggles
 * visibility through Show.
 */
using UnityEngine;

namespace ValheimMMO.Cosmetics
{
    /// Builds and times one cosmetic's attached object graph.
    public abstract class CosmeticPart
    {
        public CosmeticDef Def;
        public GameObject Root;
        public string Error;

        public abstract bool Build(CosmeticRig rig);
        public abstract void LateTick(CosmeticRig rig, bool near);

        public static CosmeticPart For(CosmeticDef def)
        {
            CosmeticPart part;
            switch (def.Kind)
            {
                case CosmeticKind.Wings: part = new WingPart(); break;
                case CosmeticKind.Aura: part = new AuraPart(); break;
                // Trail and any unlisted kind both get a TrailPart.
                default: part = new TrailPart(); break;
            }
            part.Def = def;
            return part;
        }

        /// A diagnostic snapshot of the built attachment. Null unless a part provides one.
        public virtual object Info() => null;

        public void Destroy()
        {
            // Calling it again, or before Build, does nothing because Root is cleared after
            // destroying.
            if (Root != null) Object.Destroy(Root);
            Root = null;
        }

        protected bool Show(bool on)
        {
            if (Root.activeSelf != on) Root.SetActive(on);
            return on;
        }
    }
}
