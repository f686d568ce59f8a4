/*
 * Builds a pulsing marker from a ring sprite and a thin vertical pin, both tinted with the given
 * colour and parented to this object. Each frame it animates the ring's size and opacity.
 */
namespace JaldaVia.Runtime
{
    internal sealed class ExitMarker : UnityEngine.MonoBehaviour
    {
        private UnityEngine.SpriteRenderer _ring;
        private UnityEngine.SpriteRenderer _pin;
        private UnityEngine.Color _c;

        internal void Init(UnityEngine.Color c)
        {
            _c = c;
            _ring = Fx.MakeSprite("ring", Fx.Ring, new UnityEngine.Color(c.r, c.g, c.b, 0.8f), 5);
            _ring.transform.SetParent(this.transform, false);
            _pin = Fx.MakeSprite("pin", Fx.Pixel, new UnityEngine.Color(c.r, c.g, c.b, 0.6f), 5);
            _pin.transform.SetParent(this.transform, false);
            _pin.transform.localScale = new UnityEngine.Vector3(0.08f, 1.4f, 1f);
        }

        private void Update()
        {
            // Update does nothing until Init has created the sprites.
            if (_ring == null)
            {
                return;
            }
            // p oscillates between 0 and 1 about every 1.57 s, so the ring scale runs from 1.2 to
            // 1.45 and alpha from 0.5 to 0.9.
            float p = 0.5f + (0.5f * UnityEngine.Mathf.Sin(UnityEngine.Time.time * 4f));
            _ring.transform.localScale = UnityEngine.Vector3.one * (1.2f + (0.25f * p));
            _ring.color = new UnityEngine.Color(_c.r, _c.g, _c.b, 0.5f + (0.4f * p));
        }
    }
}
