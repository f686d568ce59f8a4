// Stand-in for Photon PUN's networking (one offline room, this machine only), so the plug-ins run without it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal => this == Photon.Pun.PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => IsLocal;
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public override string ToString() => "#" + ActorNumber + " '" + NickName + "'";
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public static class PhotonNetwork
    {
        public static readonly Photon.Realtime.Player LocalPlayer = new Photon.Realtime.Player(1, "Player");
        public static bool OfflineMode { get; set; } = true;
        public static bool IsMasterClient => true;
        public static Photon.Realtime.Player MasterClient => LocalPlayer;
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
            view.InstantiationData = data;
            view.Owner = LocalPlayer;
            _ = view.ViewID;
            return go;
        }

        public static void Destroy(GameObject go) { if (go != null) UnityEngine.Object.Destroy(go); }
        public static void Destroy(PhotonView view) { if (view != null) UnityEngine.Object.Destroy(view.gameObject); }
        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView _view;
        public PhotonView photonView => _view != null ? _view : (_view = GetComponent<PhotonView>());
    }

    /// <summary>Network identity of an object. View ids are unique while the object lives.</summary>
    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        static int _next = 1000;
        int _viewID;

        public object[] InstantiationData;
        public Photon.Realtime.Player Owner { get; set; } = PhotonNetwork.LocalPlayer;
        public Photon.Realtime.Player Controller => Owner;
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
        public static PhotonView Get(Component c) => c == null ? null : c.GetComponent<PhotonView>();
        public static PhotonView Get(GameObject go) => go == null ? null : go.GetComponent<PhotonView>();

        /// <summary>Calls the [PunRPC] (or same-named) method on this object's components here; no other machine exists to receive it.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            parameters ??= new object[0];
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                if (c == null) continue;
                MethodInfo m = FindRpc(c.GetType(), methodName, parameters);
                if (m == null) continue;
                try { m.Invoke(c, parameters); }
                catch (TargetInvocationException e) { throw e.InnerException ?? e; }
                return;
            }
            throw new MissingMethodException("PhotonView " + ViewID + ": no RPC method '" + methodName + "' with " + parameters.Length + " parameters");
        }

        public void RPC(string methodName, Photon.Realtime.Player target, params object[] parameters)
        { if (target == null || target.IsLocal) RPC(methodName, RpcTarget.All, parameters); }

        static MethodInfo FindRpc(Type t, string name, object[] args)
        {
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(F | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == args.Length && ps.Select((p, i) => args[i] == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(args[i])).All(b => b)) return m;
                }
            return null;
        }

        /// <summary>Stand-in: forget every view (the world was cleared).</summary>
        public static void ResetAll() { Views.Clear(); _next = 1000; }
    }
}
