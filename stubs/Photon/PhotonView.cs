// A stand-in for Photon: PhotonView, a networked object's id, ownership, observed components and RPCs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using Photon.StandIn;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// Makes a GameObject networked. ViewIDs follow Photon's numbering: actor number x 1000 + n for objects a
    /// player instantiated, 1..999 for scene and room objects. A view woken in the scene with no ViewID gets
    /// the next free scene id, as the editor would have given it; a view in a copy made by a plain Instantiate
    /// keeps ViewID 0, and RPCs on it are refused. PhotonNetwork.Instantiate and InstantiateRoomObject give ids.
    /// </summary>
    public class PhotonView : MonoBehaviour
    {
        /// <summary>How many ViewIDs each actor has.</summary>
        internal const int MaxViewIds = 1000;

        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static readonly Dictionary<Type, MethodInfo[]> rpcMethods = new Dictionary<Type, MethodInfo[]>();

        private int viewId;
        private bool awoken;

        /// <summary>The actor who owns the view; 0 for scene and room objects (controlled by the master client).</summary>
        internal int ownerActorNr;

        /// <summary>Whether ObservedComponents is filled from the GameObject when the view wakes.</summary>
        public enum ObservableSearch
        {
            /// <summary>Only the components put in ObservedComponents.</summary>
            Manual,
            /// <summary>Every IPunObservable on the GameObject and its children, inactive ones too.</summary>
            AutoFindAll
        }

        /// <summary>The components that get OnPhotonSerializeView.</summary>
        public List<Component> ObservedComponents = new List<Component>();

        /// <summary>How the observed components' state is sent.</summary>
        public ViewSynchronization Synchronization = ViewSynchronization.Unreliable;

        /// <summary>Whether ownership may change.</summary>
        public OwnershipOption OwnershipTransfer = OwnershipOption.Fixed;

        /// <summary>Whether ObservedComponents is filled when the view wakes.</summary>
        public ObservableSearch observableSearch = ObservableSearch.Manual;

        /// <summary>
        /// The view's network id. Setting it also sets the owner to the actor whose range holds the id
        /// (id / 1000; 0 for scene ids), which is how a host or test makes a remote player's copy of a view.
        /// </summary>
        public int ViewID
        {
            get { return viewId; }
            set
            {
                Unregister();
                viewId = value;
                ownerActorNr = value / MaxViewIds;
                if (awoken && value != 0)
                    Register();
            }
        }

        /// <summary>
        /// Whether the local client controls the view: it owns it, or the view has no owner in the room (a
        /// scene or room object, or its owner left) and the local client is the master. Outside a room, views
        /// without an owner are the local client's.
        /// </summary>
        public bool IsMine
        {
            get
            {
                Player local = PhotonNetwork.LocalPlayer;
                if (!PhotonNetwork.InRoom)
                    return ownerActorNr == 0 || ownerActorNr == local.ActorNumber;
                return ControllerActorNr == local.ActorNumber;
            }
        }

        /// <summary>The player who owns the view, or null (scene and room objects, or an owner not in the room).</summary>
        public Player Owner { get { return PhotonNetwork.CurrentRoom?.GetPlayer(ownerActorNr); } }

        /// <summary>The actor who controls the view in the room: its owner while in the room, else the master client.</summary>
        internal int ControllerActorNr
        {
            get
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null)
                    return ownerActorNr;
                return ownerActorNr != 0 && room.GetPlayer(ownerActorNr) != null ? ownerActorNr : room.masterClientId;
            }
        }

        /// <summary>The live views by ViewID.</summary>
        internal static IEnumerable<PhotonView> All { get { return views.Values.Where(v => v).ToArray(); } }

        /// <summary>The view with the ViewID, or null.</summary>
        public static PhotonView Find(int viewID)
        {
            return views.TryGetValue(viewID, out PhotonView view) && view ? view : null;
        }

        /// <summary>
        /// Calls the [PunRPC] method of that name on the components of this view's GameObject. Targets that
        /// include the local client (All, AllBuffered, MasterClient on the master) run it at once; what goes
        /// to other players is recorded in LoopbackServer.SentRpcs.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SendRpc(this, methodName, target, null, parameters);
        }

        /// <summary>Calls the RPC on one player: at once when that is the local player, else recorded for the server.</summary>
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            PhotonNetwork.SendRpc(this, methodName, null, targetPlayer, parameters);
        }

        /// <summary>Takes ownership for the local player when OwnershipTransfer is Takeover (applied at once).</summary>
        public void RequestOwnership()
        {
            if (OwnershipTransfer != OwnershipOption.Takeover) {
                Debug.LogWarning("PhotonView " + viewId + ": RequestOwnership needs OwnershipTransfer Takeover; it is " + OwnershipTransfer + ".");
                return;
            }
            ownerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        }

        /// <summary>
        /// Hands ownership to a player (applied at once). Only when OwnershipTransfer is not Fixed, and only
        /// by the client that controls the view or the master client.
        /// </summary>
        public void TransferOwnership(Player newOwner)
        {
            if (newOwner == null)
                return;
            if (OwnershipTransfer == OwnershipOption.Fixed) {
                Debug.LogWarning("PhotonView " + viewId + ": TransferOwnership is ignored while OwnershipTransfer is Fixed.");
                return;
            }
            if (!IsMine && !PhotonNetwork.IsMasterClient) {
                Debug.LogWarning("PhotonView " + viewId + ": only the controller or the master client may transfer ownership.");
                return;
            }
            ownerActorNr = newOwner.ActorNumber;
        }

        /// <summary>Gives the view its id and owner before its GameObject wakes (PhotonNetwork.Instantiate).</summary>
        internal void SetUpInstantiated(int id, int owner)
        {
            Unregister();
            viewId = id;
            ownerActorNr = owner;
            Register();
        }

        /// <summary>The lowest free ViewID in an actor's range (actor 0: scene and room objects).</summary>
        internal static int AllocateViewId(int actorNumber)
        {
            for (int n = 1; n < MaxViewIds; n++) {
                int id = actorNumber * MaxViewIds + n;
                if (Find(id) == null)
                    return id;
            }
            throw new InvalidOperationException("All " + (MaxViewIds - 1) + " ViewIDs of actor " + actorNumber + " are in use.");
        }

        /// <summary>Forgets every view (LoopbackServer.Reset).</summary>
        internal static void ClearRegistry()
        {
            views.Clear();
        }

        /// <summary>Removes the view from the ViewID table.</summary>
        internal void Unregister()
        {
            if (viewId != 0 && views.TryGetValue(viewId, out PhotonView registered) && ReferenceEquals(registered, this))
                views.Remove(viewId);
        }

        private void Register()
        {
            if (views.TryGetValue(viewId, out PhotonView other) && other && !ReferenceEquals(other, this))
                Debug.LogError("PhotonView ID duplicate found: " + viewId + " on " + name + " and " + other.name + ".");
            views[viewId] = this;
            LoopbackServer.EnsureHooked();
        }

        private void Awake()
        {
            awoken = true;
            if (viewId == 0 && !EngineHost.IsCopy(gameObject)) {
                viewId = AllocateViewId(0);
                ownerActorNr = 0;
            }
            if (viewId != 0)
                Register();
            if (observableSearch == ObservableSearch.AutoFindAll) {
                foreach (IPunObservable observable in GetComponentsInChildren<IPunObservable>(true)) {
                    if (observable is Component c && !ObservedComponents.Contains(c))
                        ObservedComponents.Add(c);
                }
            }
        }

        private void OnDestroy()
        {
            Unregister();
        }

        /// <summary>The observed components that can serialize.</summary>
        internal IEnumerable<IPunObservable> Observables()
        {
            return ObservedComponents.Where(c => c).OfType<IPunObservable>().ToArray();
        }

        /// <summary>
        /// Runs an RPC on the components of the view's GameObject: on each component, the first [PunRPC]
        /// method of that name whose parameters take the arguments (plus an optional trailing PhotonMessageInfo).
        /// A method that returns IEnumerator runs as a coroutine.
        /// </summary>
        internal void ExecuteRpc(string methodName, object[] parameters, PhotonMessageInfo info)
        {
            parameters = parameters ?? new object[0];
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>()) {
                foreach (MethodInfo method in RpcMethods(behaviour.GetType())) {
                    if (method.Name != methodName)
                        continue;
                    object[] call = Bind(method.GetParameters(), parameters, info);
                    if (call == null)
                        continue;
                    found = true;
                    try {
                        object result = method.Invoke(behaviour, call);
                        if (result is IEnumerator routine)
                            behaviour.StartCoroutine(routine);
                    } catch (TargetInvocationException e) {
                        Debug.LogException(e.InnerException);
                    }
                    break;
                }
            }
            if (!found) {
                string types = string.Join(", ", parameters.Select(p => p == null ? "null" : p.GetType().Name));
                Debug.LogError("RPC method '" + methodName + "(" + types + ")' not found on object with PhotonView " + viewId + " (" + name + "). It must be a [PunRPC] instance method on a component of that GameObject with matching parameters.");
            }
        }

        private static MethodInfo[] RpcMethods(Type type)
        {
            if (!rpcMethods.TryGetValue(type, out MethodInfo[] methods)) {
                var found = new List<MethodInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        if (m.IsDefined(typeof(PunRPC), true) && !found.Any(f => f.GetBaseDefinition() == m.GetBaseDefinition()))
                            found.Add(m);
                    }
                }
                methods = found.ToArray();
                rpcMethods[type] = methods;
            }
            return methods;
        }

        private static object[] Bind(ParameterInfo[] parameters, object[] args, PhotonMessageInfo info)
        {
            bool takesInfo = parameters.Length > 0 && parameters[parameters.Length - 1].ParameterType == typeof(PhotonMessageInfo);
            int count = takesInfo ? parameters.Length - 1 : parameters.Length;
            if (count != args.Length)
                return null;
            var call = new object[parameters.Length];
            for (int i = 0; i < count; i++) {
                Type type = parameters[i].ParameterType;
                if (args[i] == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(args[i]))
                    return null;
                call[i] = args[i];
            }
            if (takesInfo)
                call[count] = info;
            return call;
        }
    }
}
