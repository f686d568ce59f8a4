using JaldaVia.Core;
using JaldaVia.Runtime;
using UnboundLib.Cards;
using UnityEngine;

namespace JaldaVia.Cards
{
    // Your last shot of each magazine is a sparkling spell that, if it hits,
    // turns the target into a sheep for a while. It wears off on its own and
    // ends early on any damage.
    public class PolymorphCard : TelletixCard
    {
        internal static CardInfo Card;

        /// <summary>
        /// Bit 54, past the named Weapon members. It must stay unique among cards, because flags
        /// are combined.
        /// </summary>
        protected internal override Weapon Weapon { get { return (Weapon)(1L << 54); } }
        protected override string Art { get { return "polymorph"; } }
        protected override CardThemeColor.CardThemeColorType Theme
        { get { return CardThemeColor.CardThemeColorType.MagicPink; } }

        protected override string GetTitle() { return "Polymorph"; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Rare; }
        protected override string GetDescription()
        {
            // The 5 seconds here repeats the "Sheep for 5s" stat, and both must be changed
            // together.
            return "Your last bullet is a sparkling spell that turns an opponent into a sheep for 5 seconds."
                + " Their gun only says BAA. Damage ends it.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                Stat(true, "Last bullet", "Sheep for 5s"),
                Stat(false, "Any damage", "Ends it early"),
                Stat(true, "Extra copies", "+25% duration")
            };
        }
    }
}
