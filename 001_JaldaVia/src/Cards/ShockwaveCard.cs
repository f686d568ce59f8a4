/*
 * Defines the shockwave card: display data plus a Setup that sets the gun's reload time addition.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class ShockwaveCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Shockwave; } }
        protected override string Art { get { return "shockwave"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.DefensiveBlue; } }

        protected override string GetDescription()
        {
            // The 50% blast in the stats is text; the reload cost is the only figure backed by a
            // value in this class.
            return "Bullets release a shockwave that throws everything away.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Blast", "50%"),
                Stat(false, "Reload time", "+0.5s"),
            };
        }

        protected override void Setup(Gun gun)
        {
            // 0.5 gives the "+0.5s" reload stat line, so a change here needs the matching stat
            // text changed as well.
            gun.reloadTimeAdd = 0.5f;
        }
    }
}
