/*
 * Declares the Emergency Exit card: its weapon, pink theme, "exit" art, text and one positive and
 * one negative stat row. Everything else is inherited from TelletixCard.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class EmergencyExitCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.EmergencyExit; } }
        protected override string Art { get { return "exit"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.MagicPink; } }

        protected override string GetDescription()
        {
            return "Hold block to mark a spot. A lethal hit sends you back there on 1 HP.";
        }

        /// <summary>
        /// Stat's first argument sets the row's sign. Here "Saves you" is shown as positive and
        /// "Health" as negative.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Saves you", "Once per life"),
                Stat(false, "Health", "1 HP")
            };
        }
    }
}
