/*
 * Maps each value of the Attr enum to a Portuguese display name, a three-letter abbreviation for
 * tooltips and a short label for the stat it raises. Count and All give the size and order used by
 * arrays indexed by (int)Attr, such as those built by ItemBonuses. Each lookup is a switch with
 * its own fallback for values outside the four cases.
 */
namespace ValheimMMO.Progression
{
    /// <summary>
    /// Nomes e efeitos de cada atributo, centralizados para a tela de atributos,
    /// o tooltip de item e os jobs.
    /// </summary>
    public static class AttrInfo
    {
        /// <summary>
        /// Sizes every per-attribute array, so it must match the number of enum values those arrays
        /// are indexed by.
        /// </summary>
        public const int Count = 4;

        /// <summary>
        /// Adding an attribute means updating Count, this array and each switch below together.
        /// </summary>
        public static readonly Attr[] All =
        {
            Attr.Vitality, Attr.Endurance, Attr.Spirit, Attr.Conditioning
        };

        public static string DisplayName(Attr a)
        {
            switch (a)
            {
                case Attr.Vitality:     return "Vitalidade";
                case Attr.Endurance:    return "Resistencia";
                case Attr.Spirit:       return "Espirito";
                case Attr.Conditioning: return "Condicionamento";
                // Unlisted values fall back to the enum member's own name.
                default:                return a.ToString();
            }
        }

        /// <summary>Sigla de 3 letras usada no tooltip (ex.: "+4 VIT").</summary>
        public static string Short(Attr a)
        {
            switch (a)
            {
                case Attr.Vitality:     return "VIT";
                case Attr.Endurance:    return "RES";
                case Attr.Spirit:       return "ESP";
                case Attr.Conditioning: return "CON";
                // Unlisted values show "?" instead of an abbreviation.
                default:                return "?";
            }
        }

        public static string Effect(Attr a)
        {
            switch (a)
            {
                case Attr.Vitality:     return "Vida maxima";
                case Attr.Endurance:    return "Stamina maxima";
                case Attr.Spirit:       return "Eitr maximo";
                case Attr.Conditioning: return "Peso maximo";
                default:                return "";
            }
        }
    }
}
