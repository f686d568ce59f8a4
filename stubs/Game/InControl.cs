// Stand-in for InControl's input actions and devices, as the game's PlayerActions use them,
// so the plug-ins run without the game.
using System.Collections.Generic;
using UnityEngine;

namespace InControl
{
    /// <summary>One button-like control. IsPressed is settable (stand-in: the host or a test presses it).</summary>
    public class OneAxisInputControl
    {
        bool _held, _last, _now;
        public List<KeyCode> Keys = new List<KeyCode>();
        public int Mouse = -1;

        public bool IsPressed
        {
            get
            {
                if (_held) return true;
                foreach (KeyCode k in Keys) if (Input.GetKey(k)) return true;
                return Mouse >= 0 && Input.GetMouseButton(Mouse);
            }
            set => _held = value;
        }

        public float Value => IsPressed ? 1f : 0f;
        public bool WasPressed => _now && !_last;
        public bool WasReleased => !_now && _last;

        /// <summary>Once a frame: last frame's state is kept for WasPressed / WasReleased.</summary>
        internal void Tick() { _last = _now; _now = IsPressed; }
    }

    public class PlayerAction : OneAxisInputControl
    {
        public string Name { get; }
        public PlayerAction(string name) { Name = name; }
    }

    /// <summary>A stick made of the four direction actions.</summary>
    public class TwoAxisInputControl
    {
        readonly PlayerActions _owner;
        float? _x, _y;
        public TwoAxisInputControl(PlayerActions owner) { _owner = owner; }

        /// <summary>Right minus left, unless set directly (stand-in).</summary>
        public float X { get => _x ?? (_owner.Right.Value - _owner.Left.Value); set => _x = value; }
        public float Y { get => _y ?? (_owner.Up.Value - _owner.Down.Value); set => _y = value; }
        public Vector2 Value => new Vector2(X, Y);
        public void Release() { _x = null; _y = null; }
    }

    public class InputDevice
    {
        public string Name { get; }
        public InputDevice(string name) { Name = name; }
    }
}
