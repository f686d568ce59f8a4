/*
 * A plain value struct grouping a katana's tuning numbers. Assigning it copies every field, so
 * changing a copy leaves the original unchanged.
 */
using JaldaVia.Core;
using ModdingUtils.RoundsEffects;
using Photon.Pun;
using UnboundLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JaldaVia.Runtime
{
    internal struct KatanaStats
    {
        internal float Damage;
        internal float Arc;
        internal float Reach;
        internal float Parry;
        internal float Cooldown;
        internal int Converted;
        internal int ExtraRounds;
        internal bool LaserBlade;
        internal float BeamReach;
        internal float BeamDamage;
    }
}
