namespace ValheimMMO.Classes
{
    /// <summary>
    /// Definition of one aura.
    /// </summary>
    public sealed class AuraDef
    {
        /// <summary>Internal id.</summary>
        public string Id;
        /// <summary>Display name.</summary>
        public string Name;
        /// <summary>Debuff rather than buff.</summary>
        public bool IsDebuff;
        /// <summary>The debuff type.</summary>
        public DebuffType Type;
        /// <summary>The aura's scope.</summary>
        public AuraScope Scope;
        /// <summary>How a re-application coexists with a running aura.</summary>
        public AuraUnique Unique;
        /// <summary>The aura's priority.</summary>
        public AuraPriority Priority;
        /// <summary>The crowd control category.</summary>
        public CcCategory Cc;
    }
}
