using UnityEngine;

namespace JaldaVia.Runtime
{
    /// <summary>
    /// Marks the bullet a Bullet Rider is riding, on every peer. Ride removes it when the ride ends.
    /// </summary>
    internal sealed class RiddenBullet : MonoBehaviour
    {
        // Finds the marker already on the bullet, so marking twice leaves one.
        internal static RiddenBullet Mark(GameObject bullet)
        {
            RiddenBullet r = bullet.GetComponent<RiddenBullet>();
            return r != null ? r : bullet.AddComponent<RiddenBullet>();
        }
    }
}
