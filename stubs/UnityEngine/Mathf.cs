// Stand-in for UnityEngine's Mathf so the plug-ins run without the engine.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }
}
