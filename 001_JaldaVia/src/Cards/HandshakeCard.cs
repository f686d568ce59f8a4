using ModdingUtils.RoundsEffects;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Runtime;

namespace JaldaVia.Cards
{
    // A trade, not a steal. Give one random card, get one random card, both
    // ways, until the next trade comes along.
    public class HandshakeCard : TelletixCard
    {
        internal static CardInfo Card;

        protected internal override Weapon Weapon { get { return Weapon.Handshake; } }
        protected override string Art { get { return "handshake"; } }
        protected override CardThemeColor.CardThemeColorType Theme { get { return CardThemeColor.CardThemeColorType.MagicPink; } }

        protected override string GetDescription()
        {
            return "Touch an enemy to trade one random card with them until the next trade.";
        }

        protected override CardInfoStat[] GetStats()
        {
            return new CardInfoStat[]
            {
                Stat(true, "Trade", "1 random card"),
                Stat(false, "Could lose", "Your best"),
            };
        }
    }
}
