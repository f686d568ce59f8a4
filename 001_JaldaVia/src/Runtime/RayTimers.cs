namespace JaldaVia.Runtime
{
    // Per-slot cooldown timers: a slot is ready again once its interval has elapsed.
    internal sealed class RayTimers
    {
        private readonly float[] _next = new float[8];

        /// <summary>
        /// Slot must be 0 to 7. A successful check also re-arms the slot, so checking readiness
        /// uses it up.
        /// </summary>
        internal bool Ready(int slot, float now, float interval)
        {
            if (now < _next[slot]) return false;
            _next[slot] = now + interval;
            return true;
        }

        internal void Reset()
        {
            for (int i = 0; i < _next.Length; i++) _next[i] = 0f;
        }
    }
}
