/*
 * Builds a crown out of sprites under one new root object and returns that root to the caller.
 * Every part is placed by local offsets, so the crown moves as one piece.
 */
using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// The crown: a soft glow, a gold band, three spikes and a gem at each spike — a ruby in the centre
    /// and sapphires either side.
    /// </summary>
    internal sealed class CrownSprite
    {
        internal static GameObject Make()
        {
            // Each part below is attached with worldPositionStays false, so the local position,
            // rotation and scale set afterwards are measured from this root.
            GameObject root = new GameObject("CGC_Crown");
            SpriteRenderer halo = Fx.MakeSprite("glow", Fx.Glow, new Color(1f, 0.8f, 0.3f, 0.45f), 7);
            halo.transform.SetParent(root.transform, false);
            halo.transform.localScale = new Vector3(1.4f, 0.9f, 1f);

            SpriteRenderer band = Fx.MakeSprite("band", Fx.Pixel, new Color(1f, 0.82f, 0.25f, 1f), 9);
            band.transform.SetParent(root.transform, false);
            band.transform.localScale = new Vector3(0.8f, 0.2f, 1f);

            // i runs -1, 0, 1, so spikes sit at x -0.3, 0 and 0.3 and gems sit at -0.28, 0 and
            // 0.28.
            for (int i = -1; i <= 1; i++)
            {
                SpriteRenderer spike = Fx.MakeSprite("spike", Fx.Pixel, new Color(1f, 0.82f, 0.25f, 1f), 9);
                spike.transform.SetParent(root.transform, false);
                spike.transform.localPosition = new Vector3(i * 0.3f, 0.2f, 0f);
                // Turned 45 degrees, a square pixel reads as a diamond point.
                spike.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                spike.transform.localScale = new Vector3(0.2f, 0.2f, 1f);

                Color gem = i == 0 ? new Color(0.9f, 0.2f, 0.3f, 1f) : new Color(0.3f, 0.6f, 1f, 1f);
                SpriteRenderer jewel = Fx.MakeSprite("gem", Fx.Disc, gem, 10);
                jewel.transform.SetParent(root.transform, false);
                jewel.transform.localPosition = new Vector3(i * 0.28f, 0.0f, 0f);
                jewel.transform.localScale = Vector3.one * 0.1f;
            }

            return root;
        }
    }
}
