/*
 * Abstract base for owned, damaging scene objects: subclasses call Register to record owner,
 * damage and spawn time and to join Hazards.Live, and Remove or destruction takes them out again.
 */
using UnityEngine;
using System.Collections.Generic;
using UnboundLib;
using JaldaVia.Core;

namespace JaldaVia.Runtime
{
    internal abstract class Hazard : MonoBehaviour
    {
        internal Player Owner;
        internal int OwnerId;
        internal float Damage;
        internal float Born;
        internal abstract HazardKind Kind { get; }

        protected void Register(Player owner, float damage)
        {
            Owner = owner;
            OwnerId = owner.playerID;
            Damage = damage;
            Born = Time.time;
            Hazards.Live.Add(this);
        }

        internal void Remove()
        {
            Hazards.Live.Remove(this);
            Object.Destroy(gameObject);
        }

        /// <summary>
        /// Overrides should call this base so a hazard destroyed by other means still leaves
        /// Hazards.Live.
        /// </summary>
        protected virtual void OnDestroy()
        {
            Hazards.Live.Remove(this);
        }
    }
}
