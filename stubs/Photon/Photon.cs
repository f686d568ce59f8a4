// Stand-in for Photon PUN's networking (one offline room, this machine only), so the plug-ins run without it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public bool IsLocal => this == Photon.Pun.PhotonNetwork.LocalPlayer;
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static readonly Photon.Realtime.Player LocalPlayer = new Photon.Realtime.Player(1);
        public static bool OfflineMode { get; set; } = true;
        public static bool IsMasterClient => true;
        public static Photon.Realtime.Player[] PlayerList => new[] { LocalPlayer };

        /// <summary>
        /// Stand-in: prefab name → factory making a live object at (position, rotation). The game registers
        /// its player and bullet prefabs here; Instantiate builds through them.
        /// </summary>
        public static readonly Dictionary<string, Func<Vector3, Quaternion, GameObject>> Prefabs = new Dictionary<string, Func<Vector3, Quaternion, GameObject>>();

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (prefabName == null || !Prefabs.TryGetValue(prefabName, out var make))
                throw new ArgumentException("PhotonNetwork.Instantiate: no prefab named '" + prefabName + "'");
            GameObject go = make(position, rotation);
            if (go == null) return null;
            go.transform.position = position;
            go.transform.rotation = rotation;
            PhotonView view = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
            view.Owner = LocalPlayer;
            _ = view.ViewID;
            return go;
        }

        public static void Destroy(GameObject go) { if (go != null) UnityEngine.Object.Destroy(go); }
        public static void Destroy(PhotonView view) { if (view != null) UnityEngine.Object.Destroy(view.gameObject); }
        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);
    }

    /// <summary>Network identity of an object. View ids are unique while the object lives.</summary>
    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        static int _next = 1000;
        int _viewID;

        public Photon.Realtime.Player Owner { get; set; } = PhotonNetwork.LocalPlayer;
        public bool IsMine => Owner == null || Owner.IsLocal;

        public int ViewID
        {
            get { if (_viewID == 0) ViewID = ++_next; return _viewID; }
            set
            {
                if (_viewID != 0 && Views.TryGetValue(_viewID, out var old) && old == this) Views.Remove(_viewID);
                _viewID = value;
                if (value != 0) Views[value] = this;
            }
        }

        void Awake() { _ = ViewID; }
        void OnDestroy() { if (_viewID != 0 && Views.TryGetValue(_viewID, out var v) && ReferenceEquals(v, this)) Views.Remove(_viewID); }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var v) && v != null ? v : null;

        /// <summary>Stand-in: forget every view (the world was cleared).</summary>
        public static void ResetAll() { Views.Clear(); _next = 1000; }
    }
}
