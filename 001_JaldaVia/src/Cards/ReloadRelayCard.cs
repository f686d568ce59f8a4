using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    // A reload that someone actually has to catch. Toss it, catch it, full
    // ammo. Miss it and you just reload the boring way.
    public class ReloadRelayCard : TelletixCard
    {
        /// <summary>
        /// Static and never assigned in this class, so it stays null until something outside sets
        /// it.
        /// </summary>
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.ReloadRelay; } }
        protected override string Art { get { return "relay"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.FirepowerYellow; } }

        protected override string GetDescription()
        {
            return "Reloading throws out a glowing magazine. Catch it to reload at once.";
        }

        protected override CardInfoStat[] GetStats()
        {
            // A new array is built on every call, so a caller that edits it can't change later
            // results.
            return new CardInfoStat[]
            {
                Stat(true, "Catch", "Instant reload"),
                Stat(false, "Miss", "Normal reload"),
            };
        }
    }
}
