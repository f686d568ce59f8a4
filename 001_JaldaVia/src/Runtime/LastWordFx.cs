/*
 * Shows a row of up to six pips under a player, one for each miss that Arsenal.MissesOf reports,
 * and none while the player is dead. Ensure attaches the component once per player. Update builds
 * the six pips on its first run, then shows and places them every frame, and removes the component
 * once the loadout lacks LastWord. OnDestroy deletes the pips.
 */
using System.Collections.Generic;
using UnityEngine;
using JaldaVia.Core;

namespace JaldaVia.Runtime
{
    // One pip per miss the player has left.
    internal sealed class LastWordFx : MonoBehaviour
    {
        internal static void Ensure(Player p)
        {
            // _p is set only when the component is added, so a second Ensure call for the same
            // player does nothing.
            if (p.GetComponent<LastWordFx>() == null) p.gameObject.AddComponent<LastWordFx>()._p = p;
        }

        private Player _p;
        private readonly List<SpriteRenderer> _pips = new List<SpriteRenderer>();

        private void Update()
        {
            if (_p == null) return;
            if (!Loadout.Has(_p, Weapon.LastWord)) { Destroy(this); return; }

            int left = Util.Alive(_p) ? Arsenal.MissesOf(_p) : 0;
            while (_pips.Count < 6)
            {
                var s = Fx.MakeSprite("CGC_LastWordPip", Fx.Disc, new Color(1f, 0.3f, 0.25f, 1f), 7);
                s.transform.SetParent(transform, false);
                _pips.Add(s);
            }
            for (int i = 0; i < _pips.Count; i++)
            {
                _pips[i].gameObject.SetActive(i < left);
                // Spacing is 0.22 around a centre of 2.5, so pip 0 sits at -0.55 and pip 5 at
                // +0.55.
                _pips[i].transform.localPosition = new Vector3((i - 2.5f) * 0.22f, -1.15f, 0f);
                _pips[i].transform.localScale = Vector3.one * 0.14f;
            }
        }

        private void OnDestroy()
        {
            foreach (var s in _pips) if (s != null) Destroy(s.gameObject);
        }
    }
}
