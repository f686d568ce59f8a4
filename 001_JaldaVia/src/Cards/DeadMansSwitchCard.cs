/*
 * Describes the block pulse card with display data only, in the blue defensive theme, with no
 * Setup or pick hook.
 */
using JaldaVia.Core;
using UnboundLib.Cards;
using ModdingUtils.RoundsEffects;

namespace JaldaVia.Cards
{
    public class DeadMansSwitchCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.DeadMansSwitch; } }
        protected override string Art { get { return "deadman"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DefensiveBlue; } }

        protected override string GetDescription()
        {
            // The 0.75s window is written both here and in the "Window" stat, so a change to the
            // timing text has to be made in both strings.
            return "Block within 0.75s of taking damage to push enemies and bullets away.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Pulse", "On block"),
                Stat(false, "Window", "0.75s"),
            };
        }
    }
}
