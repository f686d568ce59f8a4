/*
 * Defines a pick that adds an effect beyond its labels: after the shared base setup runs, it calls
 * Bipolar.Split with the player and this class's CardInfo. The other members only supply display
 * data: the Bipolar weapon value, the "bipolar" art key, the pink theme, the description and three
 * stat lines.
 */
using System;
using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    public class BipolarCard : TelletixCard
    {
        /// <summary>
        /// A static CardInfo shared by every instance of the class, which OnAddCard passes to Split
        /// on each pick.
        /// </summary>
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Bipolar; } }
        protected override string Art { get { return "bipolar"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.MagicPink; } }

        protected override string GetDescription()
        {
            return "A twin joins every battle on your team with your cards, moving, jumping, blocking and firing when you do.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Twin", "A real second player"),
                Stat(true, "Controls", "Shared"),
                Stat(false, "Twin dies", "With you"),
            };
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            base.OnAddCard(player, gun, gunAmmo, data, health, gravity, block, characterStats);

            // Called after the base call, so the base setup for the pick is already done when the
            // split starts.
            JaldaVia.Runtime.Bipolar.Split(player, Card);
        }
    }
}
