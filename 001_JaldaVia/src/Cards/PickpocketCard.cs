/*
 * Declares the Pickpocket card for TelletixCard with a yellow theme, "pickpocket" art, a
 * description and one positive and one negative stat row. It does no gun setup.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class PickpocketCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Pickpocket; } }
        protected override string Art { get { return "pickpocket"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.FirepowerYellow; } }

        protected override string GetDescription()
        {
            return "Brush past an opponent to steal one of their loaded rounds.";
        }

        /// <summary>
        /// "Every 3s" is shown as a negative row. Neither it nor "1 round" is enforced anywhere in
        /// this class.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Steal", "1 round"),
                Stat(false, "Per opponent", "Every 3s")
            };
        }
    }
}
