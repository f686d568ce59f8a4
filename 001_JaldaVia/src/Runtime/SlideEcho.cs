/*
 * Attached to a moving object, it plays a looping scrape sound from its first frame, throws a
 * spark each 0.04 s while the transform keeps moving, and removes itself after 3 seconds, taking
 * the sound's object with it.
 */
using UnityEngine;
using UnboundLib;

namespace JaldaVia.Runtime
{
    // Behaviour part of the slide-echo hologram: scrape loop, sparks, lifetime.
    internal sealed class SlideEcho : MonoBehaviour
    {
        private AudioSource _scrape;
        private float _born;
        private float _nextSpark;
        private Vector2 _last;

        private void Start()
        {
            _born = Time.time;
            _last = transform.position;
            try
            {
                _scrape = Sfx.MakeSource(transform, "slide");
                _scrape.clip = Sfx.SlideLoop; _scrape.loop = true; _scrape.volume = 0.4f; _scrape.Play();
            }
            catch { }
        }

        private void Update()
        {
            if (Time.time - _born > 3f) { Destroy(this); return; }
            Vector2 now = transform.position;
            Vector2 delta = now - _last; _last = now;
            // Squared movement must pass 1e-4 (0.01 units in a frame), so a still echo throws no
            // sparks; sparks point against the movement.
            if (Time.time >= _nextSpark && delta.sqrMagnitude > 1e-4f)
            {
                _nextSpark = Time.time + 0.04f;
                Perks.Sparks(now, -delta.normalized, new Color(1f, 0.9f, 0.7f, 1f), 25f, 4f, 9f, 1, 0.2f, 0.05f, 20f);
            }
        }

        private void OnDestroy()
        {
            if (_scrape != null) Destroy(_scrape.gameObject);
        }
    }
}
