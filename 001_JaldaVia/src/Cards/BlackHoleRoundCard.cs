/*
 * Builds the slow orb card: display data plus a Setup that scales the gun's projectile speed,
 * which is the only gun value this class sets.
 */
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class BlackHoleRoundCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.BlackHoleRound; } }
        /// <summary>
        /// The art key "blackhole" is not the class name in lowercase, so it can't be derived from
        /// the name.
        /// </summary>
        protected override string Art { get { return "blackhole"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.MagicPink; } }

        protected override string GetDescription()
        {
            return "A slow orb that swallows bullets and drags enemies into whatever it hits.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Swallows", "Bullets"),
                Stat(false, "Bullet speed", "-55%"),
            };
        }

        protected override void Setup(Gun gun)
        {
            // 0.45 gives the "-55%" stat line, since 1 − 0.45 = 0.55, so shots travel at 45% of
            // their speed without the card.
            gun.projectileSpeed = 0.45f;
        }
    }
}
