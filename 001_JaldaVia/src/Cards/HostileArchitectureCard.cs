/*
 * Describes the bridge building card with display data only: weapon value, art key, white theme
 * and two stat lines.
 */
using JaldaVia.Core;
using UnboundLib.Cards;

namespace JaldaVia.Cards
{
    public class HostileArchitectureCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.HostileArchitecture; } }
        protected override string Art { get { return "architecture"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.TechWhite; } }

        protected override string GetDescription()
        {
            return "Shoot two points into terrain, then block to build a bridge between.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // "Blocks: Everyone" is passed false, so a bridge that stops all players is shown as a
            // cost; 4s is its displayed lifetime.
            return new CardInfoStat[]
            {
                Stat(true, "Bridge", "4s"),
                Stat(false, "Blocks", "Everyone"),
            };
        }
    }
}
