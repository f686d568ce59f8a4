/*
 * Declares the Hot Potato card for TelletixCard with a red theme, "potato" art, a description and
 * stat rows. It adds no gun setup of its own.
 */
using JaldaVia.Core;
using JaldaVia.Runtime;
using UnityEngine;

namespace JaldaVia.Cards
{
    public class HotPotatoCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.HotPotato; } }
        protected override string Art { get { return "potato"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DestructiveRed; } }

        protected override string GetDescription()
        {
            return "First hit after a reload sticks a bomb on them. Touch to pass it on.";
        }

        /// <summary>
        /// The "250% dmg" and "5s" figures are literal strings. Nothing in this class ties them to
        /// any gun or timer value.
        /// </summary>
        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Bomb", "250% dmg"),
                Stat(false, "Fuse", "5s, never resets")
            };
        }
    }
}
