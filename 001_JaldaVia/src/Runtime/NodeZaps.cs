/*
 * Makes each NodeHazard of a player fire when that player shoots, ignoring repeat calls for the
 * same player within 0.05 seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// A player's NodeHazards strike whenever that player fires.
    /// </summary>
    internal static class NodeZaps
    {
        /// <summary>
        /// Time of the last accepted shot, keyed by player ID.
        /// </summary>
        private static readonly Dictionary<int, float> Last
            = new Dictionary<int, float>();

        internal static void OnShot(Player p)
        {
            float t;
            if (Last.TryGetValue(p.playerID, out t)
                && Time.time - t < 0.05f) return;
            Last[p.playerID] = Time.time;
            foreach (NodeHazard h in NodeHazard.Of(p.playerID)) h.Fire();
        }
    }
}
