/*
 * Names the hazard kinds with explicit values from 1 to 6, so a zeroed value matches none of them.
 */
using JaldaVia.Core;
using Photon.Pun;
using UnboundLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JaldaVia.Runtime
{
    internal enum HazardKind { Charge = 1, Saw = 2, Well = 3, Shards = 4, Shockwave = 5, Node = 6 }
}
