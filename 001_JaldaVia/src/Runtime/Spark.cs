using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// One short-lived streak: it flies off from where it was emitted, falls with its gravity,
    /// fades and removes itself. Perks.Sparks emits them in bursts.
    /// </summary>
    internal sealed class Spark : MonoBehaviour
    {
        private SpriteRenderer _sr;
        private Color _c;
        private Vector2 _vel;
        private float _life, _age, _width, _gravity;

        // A small quick spray around dir.
        internal static void Emit(Vector2 at, Vector2 dir, Color c)
        {
            Emit(at, dir, c, 0.8f, 3f, 9f, 0.12f, 0.3f, 0.05f);
        }

        internal static void Emit(Vector2 at, Vector2 dir, Color c, float spreadRadians, float minSpeed, float maxSpeed,
            float minLife, float maxLife, float width, float gravity = 0f)
        {
            // The spread is the whole cone, split evenly either side of dir; no direction means up.
            float a = (dir.sqrMagnitude > 1e-6f ? Mathf.Atan2(dir.y, dir.x) : Mathf.PI * 0.5f)
                + UnityEngine.Random.Range(-0.5f, 0.5f) * spreadRadians;
            SpriteRenderer sr = Fx.MakeSprite("CGC_Spark", Fx.Pixel, c, Fx.Sorting + 1);
            sr.transform.position = at;
            Spark s = sr.gameObject.AddComponent<Spark>();
            s._sr = sr;
            s._c = c;
            s._width = width;
            s._gravity = gravity;
            s._vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(minSpeed, maxSpeed);
            s._life = Mathf.Max(0.02f, UnityEngine.Random.Range(minLife, maxLife));
            s.Place();
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_age >= _life)
            {
                Destroy(gameObject);
                return;
            }
            _vel += Vector2.down * _gravity * Time.deltaTime;
            transform.position += (Vector3)(_vel * Time.deltaTime);
            Place();
        }

        // Stretched along its flight (a streak at 10 u/s is 0.3 long) and fading as it ages.
        private void Place()
        {
            transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(_vel.y, _vel.x) * Mathf.Rad2Deg);
            transform.localScale = new Vector3(Mathf.Max(_width, _vel.magnitude * 0.03f), _width, 1f);
            _sr.color = new Color(_c.r, _c.g, _c.b, _c.a * (1f - _age / _life));
        }
    }
}
