/*
 * Two Unity components: one keeps a glow sprite, sized from a multiplier, on its object and emits
 * sparks every 0.03s. The other waits a grace period after Start, then invokes a private
 * ProjectileHit method found by reflection, once.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using ModdingUtils.Extensions;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime;

internal sealed class LastWordRound : MonoBehaviour
{
    private SpriteRenderer _glow;
    private float _next;
    internal void Init(float mult)
    {
        _glow = Fx.MakeSprite("CGC_LastWord", Fx.Glow, new Color(1, 0.25f, 0.2f, 0.8f), 7);
        // Scale grows by 0.35 per multiplier step above 1, so a multiplier of 2 gives 1.25.
        _glow.transform.localScale = Vector3.one * (0.9f + 0.35f * (mult - 1));
    }
    private void Update()
    {
        if (_glow != null) _glow.transform.position = transform.position;
        if (Time.time >= _next) { _next = Time.time + 0.03f; Perks.Sparks(transform.position, Vector2.up, new Color(1, 0.45f, 0.25f, 1), 180, 1, 3, 1, 0.3f, 0.05f, 0); }
    }
    /// <summary>
    /// Destroys the glow's own GameObject along with this component.
    /// </summary>
    private void OnDestroy() { if (_glow != null) Destroy(_glow.gameObject); }
}

// 0.15s after a split bullet starts, vanilla's
// RemoveOwnPlayerFromPlayersHit is invoked on it once.
internal sealed class SplitSelfHit : MonoBehaviour
{
    private static MethodInfo _removeOwn;
    private static bool _resolved;
    private float _at;
    private bool _done;

    private void Start() => _at = Time.time + Splitter.OwnerGrace;

    private void Update()
    {
        if (_done || Time.time < _at) return;
        // Set before the work so that a throwing call is not retried every frame.
        _done = true;
        enabled = false;
        try
        {
            var hit = GetComponent<ProjectileHit>();
            if (hit == null) return;
            if (!_resolved)
            {
                // Marked resolved before the lookup, so the reflection search runs only once for
                // all instances even if it finds nothing. The result is then cached for every
                // instance.
                _resolved = true;
                _removeOwn = AccessTools.Method(typeof(ProjectileHit), "RemoveOwnPlayerFromPlayersHit");
            }
            _removeOwn?.Invoke(hit, null);
        }
        catch (Exception ex) { Plugin.Warn("Split bullet self-hit: " + ex.Message); }
    }
}
