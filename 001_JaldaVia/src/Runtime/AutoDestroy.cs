using UnityEngine;

namespace JaldaVia.Runtime
{
    // Destroys its game object a set number of seconds after its first update.
    internal sealed class AutoDestroy : MonoBehaviour
    {
        /// <summary>
        /// Can be set right after AddComponent, since it is first read in Update.
        /// </summary>
        internal float Seconds = 2f;
        private float _born = -1f;

        private void Update()
        {
            // The timer starts at the first update, not at creation, so time before the object
            // first updates isn't counted.
            if (_born < 0f) _born = Time.time;
            if (Time.time - _born >= Seconds) Destroy(gameObject);
        }
    }
}
