/*
 * Draws a short-lived electric bolt between two points as nine line sprites, each doubled by a
 * glow sprite, plus four short side branches. Init stores the endpoints and lifetime, creates
 * every sprite and places them once. Update ages the bolt and redraws its jagged path each frame
 * until the lifetime runs out, then destroys the object. OnDestroy removes the sprites created in
 * Init.
 */
using System.Collections.Generic;

namespace JaldaVia.Runtime
{
    /// <summary>A jagged stepped line, re-rolled every frame.</summary>
    internal sealed class Zap : UnityEngine.MonoBehaviour
    {
        private const int Pieces = 9;
        private readonly List<UnityEngine.SpriteRenderer> _core = [];
        private readonly List<UnityEngine.SpriteRenderer> _glow = [];
        private readonly List<UnityEngine.SpriteRenderer> _branch = [];
        private UnityEngine.Vector2 _a;
        private UnityEngine.Vector2 _b;
        private float _life;
        private float _age;

        internal void Init(UnityEngine.Vector2 a, UnityEngine.Vector2 b, float life)
        {
            this._a = a;
            this._b = b;
            this._life = life;
            for (int i = 0; i < Pieces; i++)
            {
                this._glow.Add(Fx.MakeSprite("zapGlow", Fx.SoftLine, new UnityEngine.Color(0.4f, 0.75f, 1f, 0.5f), 6));
                this._core.Add(Fx.MakeSprite("zapCore", Fx.Pixel, new UnityEngine.Color(0.9f, 0.97f, 1f, 1f), 7));
            }
            for (int j = 0; j < 4; j++)
            {
                this._branch.Add(Fx.MakeSprite("zapBranch", Fx.Pixel, new UnityEngine.Color(0.6f, 0.9f, 1f, 0.9f), 7));
            }
            this.Rejag();
        }

        private void Rejag()
        {
            var axis = this._b - this._a;
            var perp = new UnityEngine.Vector2(-axis.y, axis.x).normalized;
            // Sideways offset grows with bolt length but is clamped: a length of 5 gives 0.4, a
            // length of 1 gives 0.2, and a length of 20 gives 0.7.
            float jitter = UnityEngine.Mathf.Clamp(axis.magnitude * 0.08f, 0.2f, 0.7f);
            // Ten points bound the nine pieces, and point i sits at i/9 along the axis.
            var pts = new UnityEngine.Vector2[10];
            for (int i = 0; i <= Pieces; i++)
            {
                float f = i / 9f;
                // Both endpoints get no offset, so the bolt always starts and ends exactly at _a
                // and _b.
                pts[i] = UnityEngine.Vector2.Lerp(this._a, this._b, f) + (i > 0 && i < Pieces ? perp * UnityEngine.Random.Range(-jitter, jitter) : UnityEngine.Vector2.zero);
            }

            // Linear fade from 1 at spawn toward 0 at the end of the lifetime, applied to every
            // alpha below.
            float fade = 1f - (this._age / this._life);
            // About three frames in four are bright. Dim frames use the smaller line argument and
            // half alpha, which makes the core flicker.
            bool bright = UnityEngine.Random.Range(0f, 1f) > 0.25f;
            for (int k = 0; k < Pieces; k++)
            {
                Fx.PlaceLine(this._glow[k], pts[k], pts[k + 1], 0.9f);
                Fx.PlaceLine(this._core[k], pts[k], pts[k + 1], !bright ? 0.06f : 0.12f);
                this._glow[k].color = new UnityEngine.Color(0.4f, 0.75f, 1f, 0.5f * fade);
                this._core[k].color = new UnityEngine.Color(0.9f, 0.97f, 1f, (!bright ? 0.5f : 1f) * fade);
            }
            for (int l = 0; l < this._branch.Count; l++)
            {
                // The float range 1 to 9 is cast and clamped to 1 through 8, so branches start
                // only at interior points, never at the endpoints.
                var org = pts[UnityEngine.Mathf.Clamp((int)UnityEngine.Random.Range(1f, 9f), 1, 8)];
                // Branch direction stays roughly along the bolt, tilted by up to 1.2 times the
                // perpendicular.
                var dir = (axis.normalized + (perp * UnityEngine.Random.Range(-1.2f, 1.2f))).normalized;
                Fx.PlaceLine(this._branch[l], org, org + dir * UnityEngine.Random.Range(0.4f, 1.1f), 0.05f);
                this._branch[l].color = new UnityEngine.Color(0.6f, 0.9f, 1f, 0.8f * fade);
            }
        }

        private void Update()
        {
            this._age += UnityEngine.Time.deltaTime;
            if (this._age >= this._life)
            {
                UnityEngine.Object.Destroy(this.gameObject);
                return;
            }
            this.Rejag();
        }

        /// <summary>
        /// The sprites come from Fx.MakeSprite and are not parented to this object here, so each
        /// one is destroyed explicitly. The null checks skip any sprite that is already gone.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var c in this._core)
            {
                if (c != null)
                {
                    UnityEngine.Object.Destroy(c.gameObject);
                }
            }

            foreach (var g in this._glow)
            {
                if (g != null)
                {
                    UnityEngine.Object.Destroy(g.gameObject);
                }
            }

            foreach (var b in this._branch)
            {
                if (b != null)
                {
                    UnityEngine.Object.Destroy(b.gameObject);
                }
            }
        }
    }
}
