using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>Steers a paintball body to keep turning toward the nearest enemy, up to a turn rate and
    /// sight range; with no target it coasts straight. Added per paintball shot when the perk is held.</summary>
    internal sealed class PaintSeeker : MonoBehaviour
    {
        internal const float TurnRate = 70f;      // degrees per second
        internal const float Range = 25f;         // lock-on range

        private Player _owner;
        private MoveTransform _move;

        internal void Init(Player owner)
        {
            _owner = owner;
            _move = GetComponent<MoveTransform>();
        }

        private void Update()
        {
            if (_move == null || _owner == null)
            {
                return;
            }
            Vector2 vel = _move.velocity;
            // Nearly stopped bodies have no reliable heading, so they are left alone.
            if (vel.sqrMagnitude < 1f)
            {
                return;
            }
            Player target = Paint.NearestFor(_owner, transform.position, Range);
            if (target == null)
            {
                return; // no target: fly true
            }
            Vector2 to = (Vector2)target.transform.position - (Vector2)transform.position;
            float cur = Mathf.Atan2(vel.y, vel.x);
            float want = Mathf.Atan2(to.y, to.x);
            // Wraps into [-π, π) so it always turns the short way. Example: heading 170° and
            // target -170° give +20°.
            float delta = Mathf.Repeat(want - cur + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
            // 70°/s is about 1.17° per frame at 60 fps.
            float max = TurnRate * Mathf.Deg2Rad * Time.deltaTime;
            float turn = Mathf.Clamp(delta, -max, max);
            float ang = cur + turn;
            // Speed is kept and only the heading changes.
            _move.velocity = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * vel.magnitude;
        }
    }
}
