/*
 * Keeps a player copy tied to the player who owns it. On the client that controls the copy, Update
 * first calls ShareInput to hand over the owner's action set and input type. If the owner is null
 * or not alive while the copy is in play, Update marks the copy as dying and calls Kill each frame
 * until the copy is no longer alive. Kill retries damage at most every 0.25 seconds, and after
 * three seconds it sends an RPC to remove the copy. On every client, Draw keeps a pulsing ring and
 * a dot sized to the copy.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnboundLib;
using UnityEngine;

namespace JaldaVia.Runtime
{
    // Twin: a copy of a player that is driven by its owner's input and draws a ring and a dot
    // around itself. When the owner is gone or out of the round, the copy is killed; if it still
    // lives after a few seconds it is removed outright.
    internal sealed class Twin : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles are shared by all instances and looked up once by Resolve. _resolved
        /// stays true even if the lookup failed, so a missing field is not searched for again.
        /// </summary>
        private static System.Reflection.FieldInfo _inputField;
        private static System.Reflection.FieldInfo _inputTypeField;
        private static bool _resolved;

        private Player _self;
        private Player _owner;
        /// <summary>
        /// Cached at Init as -1 when there is no owner, so the id stays readable after the owner
        /// reference is lost.
        /// </summary>
        private int _ownerId;
        private bool _dying;
        /// <summary>
        /// Time at which dying began; Kill measures its 0.3s and 3s stages from it.
        /// </summary>
        private float _dieAt;
        private float _nextKill;
        private SpriteRenderer _ring;
        private SpriteRenderer _dot;
        private float _born;

        internal Player Owner { get { return _owner; } }
        internal int OwnerId { get { return _ownerId; } }
        internal bool Alive { get { return _self != null && Util.Alive(_self); } }
        /// <summary>
        /// With no copy present, Aim falls back to the right and Muzzle falls back to the origin.
        /// </summary>
        internal Vector2 Aim { get { return _self ? Util.AimDirection(Util.GunOf(_self)) : Vector2.right; } }
        internal Vector2 Muzzle { get { return _self && Util.GunOf(_self) ? Util.Muzzle(Util.GunOf(_self)) : Vector2.zero; } }

        /// <summary>
        /// Until Init runs, _self is null and Update returns at once.
        /// </summary>
        internal void Init(Player self, Player owner)
        {
            _self = self;
            _owner = owner;
            _ownerId = owner != null ? owner.playerID : -1;
            _born = Time.time;
        }

        // playerActions and input.inputType are copied rather than the whole input.
        private static void Resolve()
        {
            if (_resolved) { return; }
            _resolved = true;
            _inputField = HarmonyLib.AccessTools.Field(typeof(CharacterData), "input");
            if (_inputField != null)
            {
                _inputTypeField = HarmonyLib.AccessTools.Field(_inputField.FieldType, "inputType");
            }
        }

        internal void ShareInput()
        {
            // If either player or its data is missing, there is nothing to copy.
            if (_self == null || _owner == null || _self.data == null || _owner.data == null) { return; }
            try
            {
                // After this assignment both players hold the same action set object; the check
                // avoids reassigning it every frame.
                if (_owner.data.playerActions != null && _self.data.playerActions != _owner.data.playerActions)
                {
                    _self.data.playerActions = _owner.data.playerActions;
                }
                Resolve();
                if (_inputField != null)
                {
                    object own = _inputField.GetValue(_self.data);
                    object host = _inputField.GetValue(_owner.data);
                    if (own != null && host != null)
                    {
                        if (_inputTypeField != null)
                        {
                            object v = _inputTypeField.GetValue(host);
                            // Only the inputType value is written, and only when it differs; the
                            // copy keeps its own input object.
                            if (!object.Equals(_inputTypeField.GetValue(own), v))
                            {
                                _inputTypeField.SetValue(own, v);
                            }
                        }
                        Behaviour b = own as Behaviour;
                        // The copy's input component is re-enabled whenever it is found disabled.
                        if (b != null && !b.enabled) { b.enabled = true; }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so Update still goes on to Draw.
                Controls.Note("Twin input share: " + e.Message);
            }
        }

        private void Update()
        {
            if (_self == null || _self.data == null) { return; }
            // Only the copy's own client drives it and decides when it dies.
            if (Util.IsMine(_self))
            {
                ShareInput();
                // The copy follows its owner out of the round.
                if (!_dying && _self.data.isPlaying)
                {
                    if (_owner == null || !Util.Alive(_owner))
                    {
                        if (Util.Alive(_self))
                        {
                            _dying = true;
                            _dieAt = Time.time;
                        }
                    }
                }
                // Called every frame while dying; Kill's own throttle limits it to four tries per
                // second.
                if (_dying && Util.Alive(_self)) { Kill(); }
            }
            Draw();
        }

        private void Kill()
        {
            if (Time.time < _nextKill) { return; }
            // For example, a call at t=10.1 blocks further tries until t=10.35.
            _nextKill = Time.time + 0.25f;
            try
            {
                Vector2 at = _self.transform.position;
                // Removing the copy outright if it hasn't died after 3s.
                if (Time.time - _dieAt > 3f)
                {
                    if (_self.data.view != null)
                    {
                        NetworkingManager.RPC(typeof(Bipolar), "RPCA_TwinRemove", _self.data.view.ViewID);
                    }
                    return;
                }
                // A very large upward damage vector, credited to the owner. Once more than 0.3s
                // have passed since dying began and the copy still lives, DoDamage is also applied
                // directly.
                _self.data.healthHandler.CallTakeDamage(new Vector2(0f, 100000f), at, null, _owner, true);
                if (Util.Alive(_self) && Time.time - _dieAt > 0.3f)
                {
                    _self.data.healthHandler.DoDamage(new Vector2(0f, 100000f), at, Color.white, null, _owner, false, true, true);
                }
            }
            catch { }
        }

        internal void ResetForBattle()
        {
            // Clears the dying flag so a later loss of the owner starts a fresh cycle, with _dieAt
            // set anew.
            _dying = false;
        }

        private void Draw()
        {
            bool on = Util.Alive(_self) && _self.data.isPlaying;
            // Sprites are created on the first Draw, tinted with the owner's colour, or with the
            // copy's own colour when there is no owner.
            if (_ring == null)
            {
                Color c = Util.ColourOf(_owner != null ? _owner : _self);
                _ring = Fx.MakeSprite("CGC_TwinRing", Fx.Ring, new Color(c.r, c.g, c.b, 0.55f), 5);
                _ring.transform.SetParent(transform, false);
                _dot = Fx.MakeSprite("CGC_TwinDot", Fx.Glow, new Color(1f, 1f, 1f, 0.5f), 5);
                _dot.transform.SetParent(transform, false);
            }
            _ring.enabled = on;
            _dot.enabled = on;
            if (on)
            {
                // Sized to the player's scale, compensating for this object's own scale.
                float size = Mathf.Clamp(Mathf.Abs(_self.transform.localScale.x), 0.5f, 3f);
                // Pulse swings between 0.94 and 1.06, about 0.8 times a second.
                float pulse = 1f + 0.06f * Mathf.Sin((Time.time - _born) * 5f);
                _ring.transform.localPosition = Vector3.zero;
                // The sprites are children of this transform, so dividing by its scale cancels it.
                // With size 1, pulse 1 and this object at scale 2, the local scale is 1.3, which
                // gives 2.6 in world space.
                _ring.transform.localScale = Vector3.one * 2.6f * size * pulse / Mathf.Max(0.01f, Mathf.Abs(transform.localScale.x));
                // The dot sits 1.25 × size above the centre in world units.
                _dot.transform.localPosition = new Vector3(0f, 1.25f * size / Mathf.Max(0.01f, Mathf.Abs(transform.localScale.y)), 0f);
                _dot.transform.localScale = Vector3.one * 0.5f;
            }
        }

        private void OnDestroy()
        {
            // Destroys the ring and dot objects if they were ever created.
            if (_ring != null) { UnityEngine.Object.Destroy(_ring.gameObject); }
            if (_dot != null) { UnityEngine.Object.Destroy(_dot.gameObject); }
        }
    }
}
