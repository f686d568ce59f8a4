using System.Collections.Generic;
using JaldaVia.Core;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Registry and factory of the placed hazards. Spawn runs on every client; damage is dealt by
    /// the authority alone.
    /// </summary>
    internal static class Hazards
    {
        /// <summary>In placing order, so the first of an owner's charges is the oldest.</summary>
        internal static readonly List<Hazard> Live = new List<Hazard>();

        internal static void Spawn(HazardKind kind, Player owner, Vector2 at, Vector2 normal, Vector2 velocity, float damage)
        {
            // Every hazard registers under its owner.
            if (owner == null) return;
            if (kind == HazardKind.Shards)
            {
                // A pod that struck a surface fans its children back off it, not into it.
                if (normal.sqrMagnitude > 0.01f && Vector2.Dot(velocity, normal) < 0f) velocity = Vector2.Reflect(velocity, normal);
                Splitter.Split(owner, at + normal * 0.3f, velocity, damage);
                return;
            }
            // Placed before Init, which finds the charge's support and sets off the shockwave's
            // blast from here. A wave starts on the spot itself: rays and blades set it off on a
            // player's centre, which it throws up rather than down into the floor.
            GameObject go = new GameObject("CGC_" + kind);
            go.transform.position = at + normal * (kind == HazardKind.Charge ? ChargeHazard.Radius : kind == HazardKind.Shockwave ? 0f : 0.35f);
            switch (kind)
            {
                case HazardKind.Charge:
                    Weapon w = Loadout.Of(owner);
                    bool remote = (w & Weapon.RemoteCharges) != 0;
                    Cap(owner, Rules.HazardLimit(w));
                    // Without Remote Charges every charge is a mine; with both cards it is both.
                    go.AddComponent<ChargeHazard>().Init(owner, damage, !remote || (w & Weapon.Mines) != 0, remote, normal, velocity);
                    break;
                case HazardKind.Saw:
                    go.AddComponent<SawHazard>().Init(owner, damage, normal, velocity);
                    break;
                case HazardKind.Well:
                    go.AddComponent<WellHazard>().Init(owner, damage);
                    break;
                case HazardKind.Shockwave:
                    go.AddComponent<ShockwaveHazard>().Init(owner, damage);
                    break;
                case HazardKind.Node:
                    go.AddComponent<NodeHazard>().Init(owner, damage);
                    // The node crackles for as long as it lives.
                    try
                    {
                        AudioSource hum = Sfx.MakeSource(go.transform, "CGC_NodeHum");
                        hum.clip = Sfx.NodeHum;
                        hum.loop = true;
                        hum.volume = 0.15f;
                        hum.Play();
                    }
                    catch
                    {
                    }
                    break;
                default:
                    Object.Destroy(go);
                    break;
            }
        }

        // At the limit, the owner's oldest charges make room for the new one.
        private static void Cap(Player owner, int limit)
        {
            List<Hazard> mine = Live.FindAll(h => h is ChargeHazard && h.OwnerId == owner.playerID);
            for (int i = 0; i <= mine.Count - limit; i++) mine[i].Remove();
        }

        /// <summary>An explosion: every enemy of the owner within the radius.</summary>
        internal static void BlastDamage(Player owner, Vector2 centre, float radius, float damage, bool knock)
        {
            if (!Util.IsAuthority() || PlayerManager.instance == null) return;
            foreach (Player p in PlayerManager.instance.players)
            {
                if (!Util.Alive(p) || !Util.IsEnemy(owner, p)) continue;
                Vector2 d = (Vector2)p.transform.position - centre;
                if (d.magnitude > radius) continue;
                Util.Damage(p, damage, centre, owner);
                // Thrown out and a little up, harder the nearer the centre: 6000 there, 2500 at
                // the edge.
                if (knock) Util.Push(p, ((d.sqrMagnitude < 0.01f ? Vector2.up : d.normalized) + Vector2.up * 0.3f).normalized * Mathf.Lerp(6000f, 2500f, d.magnitude / radius), 0.5f);
            }
        }

        /// <summary>
        /// A block sets off the owner's armed remote charges. The block arrives on every client; as
        /// with proximity, the authority decides and each charge goes through RPCA_Consume.
        /// </summary>
        internal static void DetonateRemote(Player owner)
        {
            if (owner == null) return;
            bool any = false;
            // A copy: offline the RPC runs at once and the charge leaves Live.
            foreach (Hazard h in Live.ToArray())
            {
                ChargeHazard c = h as ChargeHazard;
                if (c == null || c.OwnerId != owner.playerID || !c.Remote || !c.Armed) continue;
                any = true;
                if (Util.IsAuthority()) NetworkingManager.RPC(typeof(Net), nameof(Net.RPCA_Consume), c.OwnerId, c.transform.position.x, c.transform.position.y);
            }
            if (any) Sfx.Play(Sfx.RadioClick, 0.5f);
        }

        internal static void ClearAll()
        {
            // Destroy is deferred, so Live is emptied here; the later removals in OnDestroy find
            // nothing.
            foreach (Hazard h in Live.ToArray()) if (h != null) Object.Destroy(h.gameObject);
            Live.Clear();
        }
    }
}
