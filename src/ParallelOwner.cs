/*
 * Marks a networked interactable as belonging to one player. The server sets the owner through
 * SetOwner, and OwnershipTracker then flips it between private and shared through
 * ServerUpdateState. Only the owner's user net id and the private flag are replicated. The server
 * limits a private object's observers to the owner's connection. Every machine with a local player
 * also hides a private object it does not own, by forcing renderers off and disabling colliders,
 * lights, highlights and price holograms. It records what it turned off so Show can restore
 * exactly that, and LateUpdate keeps re-applying the hiding while hidden.
 */
using System.Collections;
using System.Collections.Generic;
using HG;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace ArtifactOfParallel
{
    public class ParallelOwner : NetworkBehaviour
    {
        /// <summary>
        /// The only dirty bit used. Any set bit makes OnSerialize send the full state.
        /// </summary>
        private const uint OwnerDirtyBit = 1;

        /// <summary>
        /// Registry of enabled instances, read by OwnershipTracker each pass.
        /// </summary>
        private static readonly List<ParallelOwner> instances = new List<ParallelOwner>();

        /// <summary>
        /// Replicated. Clients compare their users against this value in IsOwnedBy. It is Invalid
        /// when there is no owner or the owner is absent.
        /// </summary>
        private NetworkInstanceId ownerNetId = NetworkInstanceId.Invalid;

        /// <summary>
        /// Server-side only. This value is not serialized, so on clients it stays at its default.
        /// </summary>
        private NetworkUserId ownerId;

        /// <summary>
        /// Set only by SetOwner, which the server calls. The flag is not replicated, so clients
        /// rely on ownerNetId instead.
        /// </summary>
        private bool hasOwner;

        private bool isPrivate;

        private const float RescanInterval = 0.25f;

        /// <summary>
        /// The three hidden sets record exactly what Hide switched off, so Show restores only those
        /// parts and not parts that were already off.
        /// </summary>
        private readonly HashSet<Behaviour> hiddenBehaviours = new HashSet<Behaviour>();

        private readonly HashSet<Renderer> hiddenRenderers = new HashSet<Renderer>();

        private readonly HashSet<Collider> hiddenColliders = new HashSet<Collider>();

        private bool locallyHidden;

        private float rescanTimer;

        public static IReadOnlyList<ParallelOwner> Instances => instances;

        public bool IsPrivate => isPrivate;

        public bool HasOwner => hasOwner;

        public NetworkUserId OwnerId => ownerId;

        public NetworkInstanceId OwnerNetId => ownerNetId;

        private void OnEnable()
        {
            instances.Add(this);
        }

        private void OnDisable()
        {
            instances.Remove(this);
        }

        /// <summary>
        /// Owned objects start private. A multishop passes the same owner to each of its terminals
        /// that has its own ParallelOwner.
        /// </summary>
        public void SetOwner(NetworkUser owner)
        {
            hasOwner = owner;
            ownerId = owner ? owner.id : default;
            ApplyState(hasOwner, owner ? owner.netId : NetworkInstanceId.Invalid);

            if (TryGetComponent(out MultiShopController shopController))
            {
                ReadOnlyArray<GameObject> terminals = shopController.terminalGameObjectsList;

                for (int i = 0; i < terminals.Length; i++)
                {
                    if (terminals[i] && terminals[i].TryGetComponent(out ParallelOwner terminal))
                    {
                        terminal.SetOwner(owner);
                    }
                }
            }
        }

        /// <summary>
        /// Unowned objects are skipped, and so are used ones, so a purchased object keeps its last
        /// state. Private needs both a connected owner and shared == false. Example: when the owner
        /// disconnects, currentOwner is null, which gives private false and an Invalid net id.
        /// </summary>
        public void ServerUpdateState(NetworkUser currentOwner, bool shared)
        {
            if (!hasOwner || IsUsed())
            {
                return;
            }

            bool newPrivate = !shared && currentOwner;
            NetworkInstanceId newOwnerNetId = currentOwner ? currentOwner.netId : NetworkInstanceId.Invalid;

            // Applying only on a real change avoids setting the dirty bit and rebuilding observers
            // on every tracker pass.
            if (newPrivate != isPrivate || newOwnerNetId != ownerNetId)
            {
                ApplyState(newPrivate, newOwnerNetId);
            }
        }

        private void ApplyState(bool newPrivate, NetworkInstanceId newOwnerNetId)
        {
            isPrivate = newPrivate;
            ownerNetId = newOwnerNetId;

            // Rebuilding observers makes the network layer add or remove this object on each
            // connection to match the new privacy.
            if (isServer)
            {
                SetDirtyBit(OwnerDirtyBit);
                GetComponent<NetworkIdentity>().RebuildObservers(false);
            }

            RefreshLocalVisibility();
        }

        /// <summary>
        /// A purchasable object counts as used once it is unavailable. A multishop counts as used
        /// only when it lists at least one terminal and none is still available, so an empty
        /// terminal list counts as unused.
        /// </summary>
        private bool IsUsed()
        {
            if (TryGetComponent(out PurchaseInteraction purchase))
            {
                return !purchase.available;
            }

            if (TryGetComponent(out MultiShopController shop))
            {
                ReadOnlyArray<GameObject> terminals = shop.terminalGameObjectsList;

                for (int i = 0; i < terminals.Length; i++)
                {
                    if (terminals[i] && terminals[i].TryGetComponent(out PurchaseInteraction terminal) && terminal.available)
                    {
                        return false;
                    }
                }

                return terminals.Length > 0;
            }

            return false;
        }

        /// <summary>
        /// Clients never receive ownerId, so they compare the replicated net id. The server
        /// compares the stored user id, which does not depend on which NetworkUser object currently
        /// holds that id.
        /// </summary>
        public bool IsOwnedBy(NetworkUser user)
        {
            if (!user)
            {
                return false;
            }

            if (!NetworkServer.active)
            {
                return user.netId == ownerNetId;
            }

            return hasOwner && user.id.Equals(ownerId);
        }

        /// <summary>
        /// A non-player activator resolves to a null user, so it can use the object only while the
        /// object is not private.
        /// </summary>
        public bool CanBeUsedBy(Interactor activator)
        {
            return CanBeUsedBy(UserOf(activator ? activator.GetComponent<CharacterBody>() : null));
        }

        public bool CanBeUsedBy(NetworkUser user)
        {
            return !isPrivate || IsOwnedBy(user);
        }

        public static NetworkUser UserOf(CharacterBody body)
        {
            CharacterMaster master = body ? body.master : null;
            PlayerCharacterMasterController controller = master ? master.playerCharacterMasterController : null;

            return controller ? controller.networkUser : null;
        }

        /// <summary>
        /// Any one local player is enough, which covers several local players on one machine.
        /// </summary>
        public bool IsVisibleToLocalPlayer()
        {
            if (!isPrivate)
            {
                return true;
            }

            foreach (NetworkUser user in NetworkUser.readOnlyLocalPlayersList)
            {
                if (IsOwnedBy(user))
                {
                    return true;
                }
            }

            return false;
        }

        public string OwnerName()
        {
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (IsOwnedBy(user))
                {
                    return user.userName;
                }
            }

            // An owner that is known but not matched to any present user is reported as absent. On
            // clients only ownerNetId can signal an owner.
            return hasOwner || ownerNetId != NetworkInstanceId.Invalid ? "absent player" : "none";
        }

        /// <summary>
        /// Debug summary. It counts renderers that are actually drawing, and shows observers as "-"
        /// off the server.
        /// </summary>
        public string Describe()
        {
            int rendererCount = 0;

            foreach (Renderer renderer in Parts<Renderer>(false))
            {
                if (renderer.enabled && !renderer.forceRenderingOff)
                {
                    rendererCount++;
                }
            }

            NetworkIdentity identity = GetComponent<NetworkIdentity>();
            string observerCount = !NetworkServer.active || !identity || identity.observers == null
                ? "-"
                : identity.observers.Count.ToString();

            return $"{name} netId={netId} private={isPrivate} owner={OwnerName()} ownerNetId={ownerNetId} " +
                   $"visibleToLocal={IsVisibleToLocalPlayer()} hidden={locallyHidden} renderersOn={rendererCount} observers={observerCount} pos={transform.position}";
        }

        /// <summary>
        /// The network layer calls this for each connection, so a private object is observed only
        /// by its owner's connection.
        /// </summary>
        public override bool OnCheckObserver(NetworkConnection conn)
        {
            return !isPrivate || IsOwnerConnection(conn);
        }

        /// <summary>
        /// The observer set is built from scratch over remote and local connections. Returning true
        /// makes the network layer use this set.
        /// </summary>
        public override bool OnRebuildObservers(HashSet<NetworkConnection> observers, bool initialize)
        {
            AddObservers(NetworkServer.connections, observers);
            AddObservers(NetworkServer.localConnections, observers);

            return true;
        }

        /// <summary>
        /// The vis argument is ignored, and the object's own ownership check decides the hiding
        /// instead.
        /// </summary>
        public override void OnSetLocalVisibility(bool vis)
        {
            RefreshLocalVisibility();
        }

        private void AddObservers(IList<NetworkConnection> connections, HashSet<NetworkConnection> observers)
        {
            foreach (NetworkConnection conn in connections)
            {
                // Connections that are not ready are left out.
                if (conn != null && conn.isReady && OnCheckObserver(conn))
                {
                    observers.Add(conn);
                }
            }
        }

        /// <summary>
        /// Matches a connection to an owner through the NetworkUser whose connectionToClient it is.
        /// </summary>
        private bool IsOwnerConnection(NetworkConnection conn)
        {
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user.connectionToClient == conn && IsOwnedBy(user))
                {
                    return true;
                }
            }

            return false;
        }

        private void Start()
        {
            RefreshLocalVisibility();
        }

        public void RefreshLocalVisibility()
        {
            // With no local players, nothing is ever hidden.
            bool hidden = NetworkUser.readOnlyLocalPlayersList.Count > 0 && !IsVisibleToLocalPlayer();

            // Hide, Show, the ping rebuild and the event run only when the hidden state actually
            // changes.
            if (hidden == locallyHidden)
            {
                return;
            }

            locallyHidden = hidden;

            if (DebugLog.Enabled)
            {
                DebugLog.Info($"Visibility: {name} (owner {OwnerName()}) is now {(hidden ? "hidden" : "visible")} here");
            }

            if (hidden)
            {
                Hide();
            }
            else
            {
                Show();
            }

            // Pings that target this object or its children are rebuilt so they match the new
            // visibility.
            foreach (PingIndicator indicator in PingIndicator.instancesList.ToArray())
            {
                if (indicator && indicator.pingTarget && indicator.pingTarget.GetComponentInParent<ParallelOwner>() == this)
                {
                    indicator.RebuildPing();
                }
            }

            ParallelApi.RaiseLocalVisibilityChanged(gameObject, !hidden);
        }

        /// <summary>
        /// True once more than two seconds have passed since the current stage was entered.
        /// </summary>
        private static bool IsMidStage
        {
            get
            {
                return Run.instance && Stage.instance && Stage.instance.entryTime.timeSince > 2f;
            }
        }

        /// <summary>
        /// A pure client receives this object whenever it spawns here. Arrivals after the first two
        /// seconds of a stage are reported as becoming visible, while earlier ones count as stage
        /// setup.
        /// </summary>
        public override void OnStartClient()
        {
            if (!NetworkServer.active && IsMidStage)
            {
                ParallelApi.RaiseLocalVisibilityChanged(gameObject, true);
            }
        }

        /// <summary>
        /// This mirrors OnStartClient: a removal later in the stage is reported as the object
        /// turning invisible.
        /// </summary>
        public override void OnNetworkDestroy()
        {
            if (!NetworkServer.active && IsMidStage)
            {
                ParallelApi.RaiseLocalVisibilityChanged(gameObject, false);
            }
        }

        public bool IsLocallyHidden => locallyHidden;

        /// <summary>
        /// While hidden, Hide is rerun every RescanInterval to pick up new parts. Every frame, any
        /// recorded part that other code switched back on is switched off again.
        /// </summary>
        private void LateUpdate()
        {
            if (!locallyHidden)
            {
                return;
            }

            rescanTimer -= Time.deltaTime;

            if (rescanTimer <= 0f)
            {
                rescanTimer = RescanInterval;
                Hide();
            }

            int restored = 0;

            foreach (Renderer renderer in hiddenRenderers)
            {
                if (renderer && !renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = true;
                    restored++;
                }
            }

            foreach (Collider collider in hiddenColliders)
            {
                if (collider && collider.enabled)
                {
                    collider.enabled = false;
                    restored++;
                }
            }

            foreach (Behaviour behaviour in hiddenBehaviours)
            {
                if (behaviour && behaviour.enabled)
                {
                    behaviour.enabled = false;
                    restored++;

                    // A projector that was switched back on may have spawned new price content, so
                    // that content is destroyed again.
                    if (behaviour is Hologram.HologramProjector projector && projector.hologramContentInstance)
                    {
                        Destroy(projector.hologramContentInstance);
                        projector.hologramContentInstance = null;
                    }
                }
            }

            if (restored > 0 && DebugLog.Enabled)
            {
                DebugLog.Once(
                    "rehide:" + GetInstanceID(),
                    $"Hiding: {name} (owner {OwnerName()}) had {restored} hidden parts switched back on (e.g. Drifter grab or throw); hid them again.");
            }
        }

        /// <summary>
        /// Collects components from this object's children, and also from the model hierarchy when
        /// a ModelLocator's model is not under this transform. Example: 3 own renderers and 2 in a
        /// detached model give an array of 5. A model under this transform is skipped to avoid
        /// counting its parts twice.
        /// </summary>
        private T[] Parts<T>(bool includeInactive = false) where T : Component
        {
            T[] own = GetComponentsInChildren<T>(includeInactive);

            ModelLocator model = GetComponent<ModelLocator>();
            Transform modelTransform = model ? model.modelTransform : null;

            if (!modelTransform || modelTransform.IsChildOf(transform))
            {
                return own;
            }

            T[] moved = modelTransform.GetComponentsInChildren<T>(includeInactive);

            if (moved.Length == 0)
            {
                return own;
            }

            T[] all = new T[own.Length + moved.Length];
            own.CopyTo(all, 0);
            moved.CopyTo(all, own.Length);

            return all;
        }

        /// <summary>
        /// Hiding is additive and can be repeated, and the hidden sets make each part count once.
        /// Renderers include inactive children and are recorded whatever their enabled state, since
        /// forceRenderingOff is separate from enabled. Colliders, highlights and projectors are
        /// recorded only if currently enabled, so Show never enables a part that started disabled.
        /// </summary>
        private void Hide()
        {
            int renderers = 0;
            int colliders = 0;
            int lights = 0;
            int holograms = 0;

            foreach (Renderer renderer in Parts<Renderer>(true))
            {
                if (hiddenRenderers.Add(renderer))
                {
                    renderer.forceRenderingOff = true;

                    renderers++;
                }
            }

            foreach (Collider collider in Parts<Collider>())
            {
                if (collider.enabled && hiddenColliders.Add(collider))
                {
                    collider.enabled = false;

                    colliders++;
                }
            }

            foreach (Light light in Parts<Light>())
            {
                if (light.enabled)
                {
                    hiddenBehaviours.Add(light);

                    light.enabled = false;
                    lights++;
                }
            }

            foreach (Highlight highlight in Parts<Highlight>())
            {
                // The highlight is turned off on every pass, even if it was already recorded.
                highlight.isOn = false;

                if (highlight.enabled && hiddenBehaviours.Add(highlight))
                {
                    highlight.enabled = false;
                }
            }

            foreach (Hologram.HologramProjector projector in Parts<Hologram.HologramProjector>())
            {
                // Price hologram content is destroyed rather than hidden, and the projector itself
                // is disabled below.
                if (projector.hologramContentInstance)
                {
                    Destroy(projector.hologramContentInstance);
                    projector.hologramContentInstance = null;
                    holograms++;
                }

                if (projector.enabled && hiddenBehaviours.Add(projector))
                {
                    projector.enabled = false;
                }
            }

            if (renderers + colliders + lights + holograms > 0 && DebugLog.Enabled)
            {
                DebugLog.Info($"Hiding: {name} (owner {OwnerName()}) renderers+{renderers} colliders+{colliders} lights+{lights} priceLabels+{holograms}");
            }
        }

        /// <summary>
        /// Only recorded parts are switched back on. The sets are then cleared so the next Hide
        /// starts fresh.
        /// </summary>
        private void Show()
        {
            foreach (Renderer renderer in hiddenRenderers)
            {
                if (renderer)
                {
                    renderer.forceRenderingOff = false;
                }
            }

            foreach (Collider collider in hiddenColliders)
            {
                if (collider)
                {
                    collider.enabled = true;
                }
            }

            foreach (Behaviour behaviour in hiddenBehaviours)
            {
                if (behaviour)
                {
                    behaviour.enabled = true;
                }
            }

            hiddenRenderers.Clear();
            hiddenColliders.Clear();
            hiddenBehaviours.Clear();
        }

        /// <summary>
        /// The initial state is written without a bit mask. A delta writes the mask first, then the
        /// state only if a bit is set. The return value reports whether anything changed.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (initialState)
            {
                WriteState(writer);

                return true;
            }

            uint dirtyBits = syncVarDirtyBits;
            writer.WritePackedUInt32(dirtyBits);

            if (dirtyBits != 0u)
            {
                WriteState(writer);
            }

            return dirtyBits != 0u;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            // Fields are read in the order WriteState writes them: owner net id, then the private
            // flag.
            if (initialState || reader.ReadPackedUInt32() != 0u)
            {
                ownerNetId = reader.ReadNetworkId();
                isPrivate = reader.ReadBoolean();

                // Clients re-run the visibility check whenever new state arrives.
                RefreshLocalVisibility();
            }
        }

        private void WriteState(NetworkWriter writer)
        {
            writer.Write(ownerNetId);
            writer.Write(isPrivate);
        }
    }
}
