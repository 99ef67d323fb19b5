// Stand-in for the game (namespaces RoR2, HG and Hologram): not the game, only the plain parts that the
// plug-in's code calls, with the game's side that its jobs need. A run on the server with players, each
// a NetworkUser with a master, an inventory and a body; a stage whose director spawns the cards handed
// to it and the item boxes that keys ask for; purchasables that players use; the console. The spawn
// cards and their credit costs are this stand-in's own values. The methods that the plug-in hooks run
// through MonoMod's Hook.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HG;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HG
{
    public readonly struct ReadOnlyArray<T>
    {
        private readonly T[] items;

        public ReadOnlyArray(T[] items) => this.items = items;

        public int Length => items?.Length ?? 0;

        public T this[int index] => items[index];

        public static implicit operator ReadOnlyArray<T>(T[] items) => new ReadOnlyArray<T>(items);
    }
}

namespace Hologram
{
    public class HologramProjector : MonoBehaviour
    {
        public GameObject hologramContentInstance;

        /// <summary>
        /// Shows the price label while the projector is on.
        /// </summary>
        private void OnEnable()
        {
            // The label is built as soon as the projector is enabled, whether or not anyone is
            // near. The game's HologramProjector shows and removes it in Update by each viewer's
            // distance.
            if (!hologramContentInstance)
            {
                hologramContentInstance = new GameObject("CostHologramContent", typeof(Renderer));
                hologramContentInstance.transform.parent = transform;
            }
        }
    }
}

namespace RoR2
{
    /// <summary>
    /// The game's assets as Addressables serves them: interactable spawn cards, each with a prefab
    /// built here.
    /// </summary>
    internal static class GameAssets
    {
        private static readonly Dictionary<string, int> costs = new Dictionary<string, int>
        {
            ["Base/Chest1/iscChest1"] = 15, ["Base/Chest1StealthedVariant/iscChest1Stealthed"] = 10, ["Base/Chest2/iscChest2"] = 30,
            ["Base/GoldChest/iscGoldChest"] = 50, ["Base/CategoryChest/iscCategoryChestDamage"] = 20, ["Base/CategoryChest/iscCategoryChestHealing"] = 20,
            ["Base/CategoryChest/iscCategoryChestUtility"] = 20, ["DLC1/CategoryChest2/iscCategoryChest2Damage"] = 40,
            ["DLC1/CategoryChest2/iscCategoryChest2Healing"] = 40, ["DLC1/CategoryChest2/iscCategoryChest2Utility"] = 40,
            ["Base/CasinoChest/iscCasinoChest"] = 20, ["Base/EquipmentBarrel/iscEquipmentBarrel"] = 8, ["Base/LunarChest/iscLunarChest"] = 25,
            ["DLC1/VoidChest/iscVoidChest"] = 20, ["DLC1/VoidChest/iscVoidChestSacrificeOn"] = 20, ["DLC1/VoidTriple/iscVoidTriple"] = 30,
            ["Base/ShrineChance/iscShrineChance"] = 20, ["Base/ShrineChance/iscShrineChanceSandy"] = 20, ["Base/ShrineChance/iscShrineChanceSnowy"] = 20,
            ["Base/TripleShop/iscTripleShop"] = 20, ["Base/TripleShopLarge/iscTripleShopLarge"] = 40, ["Base/TripleShopEquipment/iscTripleShopEquipment"] = 20,
            ["Junk/TreasureCache/iscLockbox"] = 0, ["DLC1/TreasureCacheVoid/iscLockboxVoid"] = 0, ["DLC1/FreeChest/iscFreeChest"] = 0,
            ["Base/ShrineBlood/iscShrineBlood"] = 20, ["Base/Duplicator/iscDuplicator"] = 30,
        };

        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static Object Load(string key)
        {
            string path = key != null && key.StartsWith("RoR2/") && key.EndsWith(".asset") ? key.Substring(5, key.Length - 11) : "";

            if (!loaded.TryGetValue(path, out Object asset) && costs.TryGetValue(path, out int cost))
            {
                string name = path.Substring(path.LastIndexOf('/') + 1);
                var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
                card.name = name;
                card.directorCreditCost = cost;
                card.prefab = Build(name.Substring(3), true);
                loaded[path] = asset = card;
            }

            return asset;
        }

        /// <summary>
        /// A purchasable with its model as a child, or a multishop whose terminals come from a
        /// purchasable prefab of their own.
        /// </summary>
        public static GameObject Build(string name, bool asset)
        {
            if (name.StartsWith("TripleShop"))
            {
                GameObject shop = GameObject.Asset(name, typeof(NetworkIdentity), typeof(MultiShopController));
                shop.GetComponent<MultiShopController>().terminalPrefab = Build("MultiShopTerminal", true);

                return shop;
            }

            GameObject obj = asset ? GameObject.Asset(name) : new GameObject(name);
            obj.AddComponent<NetworkIdentity>();
            obj.AddComponent<PurchaseInteraction>().displayNameToken = name.ToUpperInvariant() + "_NAME";
            obj.AddComponent<SpecialObjectAttributes>();
            obj.AddComponent<Highlight>();
            obj.AddComponent<Hologram.HologramProjector>();
            var model = new GameObject("mdl" + name, typeof(Renderer), typeof(Collider), typeof(Light));
            model.transform.parent = obj.transform;
            obj.AddComponent<ModelLocator>().modelTransform = model.transform;

            return obj;
        }
    }

    public class ArtifactDef : ScriptableObject
    {
        public string cachedName;

        public string nameToken;

        public string descriptionToken;

        public Sprite smallIconSelectedSprite;

        public Sprite smallIconDeselectedSprite;
    }

    public static class ArtifactCatalog
    {
        internal static readonly List<ArtifactDef> artifactDefs = new List<ArtifactDef>();

        public static ArtifactDef FindArtifactDef(string name) => artifactDefs.FirstOrDefault(def => def.cachedName == name);
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) => strings.TryGetValue(token, out string text) ? text : token;
    }

    public class ItemDef : ScriptableObject
    {
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef TreasureCache = new ItemDef { name = "TreasureCache" };
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static readonly ItemDef TreasureCacheVoid = new ItemDef { name = "TreasureCacheVoid" };

            public static readonly ItemDef FreeChest = new ItemDef { name = "FreeChest" };
        }
    }

    public class RunArtifactManager : MonoBehaviour
    {
        private readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        public static RunArtifactManager instance { get; private set; }

        private void Awake() => instance = this;

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => enabledArtifacts.Contains(artifactDef);

        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (newEnabled)
            {
                enabledArtifacts.Add(artifactDef);
            }
            else
            {
                enabledArtifacts.Remove(artifactDef);
            }
        }
    }

    public class Run : MonoBehaviour
    {
        private readonly List<GameObject> playerObjects = new List<GameObject>();

        public ulong seed;

        public int stageClearCount;

        public static Run instance { get; private set; }

        private void Awake() => instance = this;

        /// <summary>
        /// Starts a run on the server, ending the one before with its players and its scene.
        /// </summary>
        public static Run Begin(ulong seed)
        {
            if (instance)
            {
                instance.playerObjects.ForEach(Destroy);
                Destroy(instance.gameObject);
            }

            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList.ToArray())
            {
                Destroy(master.gameObject);
            }

            GameObject.UnloadScene();
            NetworkServer.connections.Clear();
            NetworkServer.localConnections.Clear();
            NetworkServer.active = NetworkClient.active = true;
            Run run = new GameObject("Run", typeof(RunArtifactManager)).AddComponent<Run>();
            DontDestroyOnLoad(run);
            run.seed = seed;

            return run;
        }

        /// <summary>
        /// A player joins with a living body: the first is the host's local player, on a local
        /// connection; the others connect from elsewhere.
        /// </summary>
        public NetworkUser AddPlayer(string userName)
        {
            bool host = NetworkServer.localConnections.Count == 0;
            var connection = new NetworkConnection();
            (host ? NetworkServer.localConnections : NetworkServer.connections).Add(connection);

            NetworkUser user = new GameObject(userName, typeof(NetworkIdentity)).AddComponent<NetworkUser>();
            user.userName = userName;
            user.id = new NetworkUserId { value = (ulong)user.GetInstanceID() };
            user.connectionToClient = connection;
            user.isLocalPlayer = host;
            NetworkServer.Spawn(user.gameObject);

            user.master = new GameObject(userName + "Master", typeof(Inventory), typeof(PlayerCharacterMasterController)).AddComponent<CharacterMaster>();
            user.master.playerCharacterMasterController.networkUser = user;
            CharacterBody body = user.master.SpawnBody(new Vector3(3f * playerObjects.Count, 0f, 0f), Quaternion.identity);

            playerObjects.AddRange(new[] { user.gameObject, user.master.gameObject, body.gameObject });
            playerObjects.ForEach(DontDestroyOnLoad);

            return user;
        }

        public struct FixedTimeStamp
        {
            public float t;

            /// <summary>
            /// Elapsed time is measured against Time.time here. The game's stamps count the run's
            /// own fixed time, which stops while the run is paused.
            /// </summary>
            public float timeSince => Time.time - t;
        }
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
    }

    public static class SceneCatalog
    {
        public static SceneDef mostRecentSceneDef { get; internal set; }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        public static event Action<Stage> onStageStartGlobal;

        public Run.FixedTimeStamp entryTime;

        /// <summary>
        /// Loads a scene holding the given placed purchasables (spawn card keys), starts the stage and
        /// lets its director populate it from the cards.
        /// </summary>
        public static Stage Begin(string sceneName, IEnumerable<DirectorCard> cards, params string[] placed)
        {
            if (instance)
            {
                Run.instance.stageClearCount++;
            }

            GameObject.UnloadScene();
            SceneCatalog.mostRecentSceneDef = new SceneDef { cachedName = sceneName };

            for (int i = 0; i < placed.Length; i++)
            {
                string name = placed[i].Substring(placed[i].LastIndexOf("/isc") + 4).Replace(".asset", "");
                GameObject obj = GameAssets.Build(name, false);
                obj.transform.position = new Vector3(3f * i, 0f, -10f);
                obj.GetComponent<NetworkIdentity>().sceneId = new NetworkSceneId((uint)i + 1);
                NetworkServer.Spawn(obj);
            }

            instance = new GameObject("Stage", typeof(DirectorCore)).AddComponent<Stage>();
            instance.entryTime.t = Time.time;
            onStageStartGlobal?.Invoke(instance);
            instance.gameObject.AddComponent<SceneDirector>().PopulateScene(cards);

            return instance;
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        private static readonly (ItemDef item, string key)[] itemBoxes =
        {
            (RoR2Content.Items.TreasureCache, "RoR2/Junk/TreasureCache/iscLockbox.asset"),
            (DLC1Content.Items.TreasureCacheVoid, "RoR2/DLC1/TreasureCacheVoid/iscLockboxVoid.asset"),
            (DLC1Content.Items.FreeChest, "RoR2/DLC1/FreeChest/iscFreeChest.asset"),
        };

        public static event Action<SceneDirector> onPrePopulateSceneServer;

        public static event Action<SceneDirector, GameObject, DirectorCard> onSpawnInteractableServer;

        public static event Action<SceneDirector> onPostPopulateSceneServer;

        /// <summary>
        /// Spawns each card, then one item box per master holding its item.
        /// </summary>
        public void PopulateScene(IEnumerable<DirectorCard> cards)
        {
            DirectorCore core = GetComponent<DirectorCore>();
            onPrePopulateSceneServer?.Invoke(this);

            // Every card is spawned once, in the order given, whatever its cost. The game's
            // director spends the stage's interactable credits on cards picked at random by
            // weight, so a card may appear several times or not at all.
            foreach (DirectorCard card in cards)
            {
                GameObject spawned = core.TrySpawnObject(new DirectorSpawnRequest(card.GetSpawnCard()));

                if (spawned)
                {
                    onSpawnInteractableServer?.Invoke(this, spawned, card);
                }
            }

            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList.ToArray())
            {
                foreach ((ItemDef item, string key) in itemBoxes)
                {
                    if (master.inventory && master.inventory.GetItemCountEffective(item) > 0)
                    {
                        core.TrySpawnObject(new DirectorSpawnRequest((SpawnCard)GameAssets.Load(key)));
                    }
                }
            }

            onPostPopulateSceneServer?.Invoke(this);
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        private int spawnCount;

        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest) =>
            Hook.Run<On.RoR2.DirectorCore.orig_TrySpawnObject>(MethodBase.GetCurrentMethod(), (self, request) => self.Spawn(request))(this, directorSpawnRequest);

        /// <summary>
        /// Places the card's prefab on the server, each spawn further along a row.
        /// </summary>
        private GameObject Spawn(DirectorSpawnRequest request)
        {
            if (!request.spawnCard || !request.spawnCard.prefab)
            {
                return null;
            }

            // Spawns go in a fixed row at z = 10, 4 units apart (the fifth spawn of a stage lands
            // at x = 16), and none is refused for lack of room. The game places each spawn by the
            // request's placement rule on the stage's node graph and gives null when that fails.
            GameObject obj = Instantiate(request.spawnCard.prefab, new Vector3(4f * spawnCount++, 0f, 10f), Quaternion.identity);
            NetworkServer.Spawn(obj);

            return obj;
        }
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;

        public DirectorSpawnRequest(SpawnCard spawnCard) => this.spawnCard = spawnCard;
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;

        public int cost => spawnCard.directorCreditCost;

        public SpawnCard GetSpawnCard() => spawnCard;
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;

        public int directorCreditCost;
    }

    public class InteractableSpawnCard : SpawnCard
    {
    }

    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available,
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken;

        /// <summary>
        /// Nothing here has a price, so GetInteractability never gives ConditionsNotMet. In the
        /// game it does when the interactor cannot pay the cost.
        /// </summary>
        public bool available = true;

        public bool allowRemoteOpInteraction;

        /// <summary>
        /// Available until used; a Remote Operation drone only where remote operation is allowed.
        /// </summary>
        public Interactability GetInteractability(Interactor activator) =>
            Hook.Run<On.RoR2.PurchaseInteraction.orig_GetInteractability>(MethodBase.GetCurrentMethod(), (self, interactor) =>
                !self.available || (interactor && interactor.isRemoteOp && !self.allowRemoteOpInteraction) ? Interactability.Disabled : Interactability.Available)(this, activator);

        /// <summary>
        /// Uses the purchase up.
        /// </summary>
        public void OnInteractionBegin(Interactor activator) =>
            Hook.Run<On.RoR2.PurchaseInteraction.orig_OnInteractionBegin>(MethodBase.GetCurrentMethod(), (self, interactor) => self.available = false)(this, activator);
    }

    public class Interactor : MonoBehaviour
    {
        public bool isRemoteOp;

        /// <summary>
        /// Uses the object when its purchase is available to this interactor.
        /// </summary>
        public void AttemptInteraction(GameObject interactableObject)
        {
            if (interactableObject && interactableObject.TryGetComponent(out PurchaseInteraction purchase)
                && purchase.GetInteractability(this) == Interactability.Available)
            {
                purchase.OnInteractionBegin(this);
            }
        }
    }

    public class MultiShopController : MonoBehaviour
    {
        public GameObject terminalPrefab;

        private GameObject[] terminals = Array.Empty<GameObject>();

        public ReadOnlyArray<GameObject> terminalGameObjectsList => terminals;

        /// <summary>
        /// The server makes the shop's three terminals with the shop, and removes them with it.
        /// </summary>
        private void Awake()
        {
            if (NetworkServer.active && terminalPrefab)
            {
                // The range -1..1 gives three terminals 1.5 units apart, centred on the shop. The
                // game's MultiShopController places one terminal at each of the prefab's terminal
                // positions.
                terminals = Enumerable.Range(-1, 3).Select(i => Instantiate(terminalPrefab, transform.position + new Vector3(1.5f * i, 0f, 0f), transform.rotation)).ToArray();
                Array.ForEach(terminals, NetworkServer.Spawn);
            }
        }

        private void OnDestroy() => Array.ForEach(terminals, Destroy);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;

        private void Start() => Hook.Run<On.RoR2.ModelLocator.orig_Start>(MethodBase.GetCurrentMethod(), self => { })(this);
    }

    public class Highlight : MonoBehaviour
    {
        public bool isOn;
    }

    public class SpecialObjectAttributes : MonoBehaviour
    {
        public bool isTargetable => Hook.Run<Func<SpecialObjectAttributes, bool>>(MethodBase.GetCurrentMethod(), self => self.enabled)(this);

        internal static bool Targetable(GameObject obj) => obj && obj.TryGetComponent(out SpecialObjectAttributes attributes) && attributes.isTargetable;
    }

    public class DrifterBagController : MonoBehaviour
    {
        public GameObject passenger;

        /// <summary>
        /// Takes the object into the bag when it can be targeted.
        /// </summary>
        public void AssignPassenger(GameObject passengerObject) =>
            Hook.Run<On.RoR2.DrifterBagController.orig_AssignPassenger>(MethodBase.GetCurrentMethod(), (self, obj) =>
            {
                if (SpecialObjectAttributes.Targetable(obj))
                {
                    self.passenger = obj;
                }
            })(this, passengerObject);
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();

        public string userName;

        public NetworkUserId id;

        public CharacterMaster master;

        public NetworkConnection connectionToClient;

        public bool isLocalPlayer;

        public static IReadOnlyList<NetworkUser> readOnlyInstancesList => instances;

        public static IReadOnlyList<NetworkUser> readOnlyLocalPlayersList => instances.Where(user => user.isLocalPlayer).ToList();

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);
    }

    public struct NetworkUserId
    {
        public ulong value;
    }

    public class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> instances = new List<CharacterMaster>();

        private CharacterBody body;

        public static IReadOnlyList<CharacterMaster> readOnlyInstancesList => instances;

        public Inventory inventory => GetComponent<Inventory>();

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var obj = new GameObject(name.Replace("Master", "Body"), typeof(InputBankTest), typeof(HealthComponent), typeof(Interactor), typeof(DrifterBagController));
            obj.transform.position = position;
            obj.transform.rotation = rotation;
            body = obj.AddComponent<CharacterBody>();
            body.master = this;
            body.inputBank.aimDirection = Vector3.forward;

            return body;
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();

        public void GiveItem(ItemDef itemDef, int count = 1) => items[itemDef] = GetItemCountEffective(itemDef) + count;

        public int GetItemCountEffective(ItemDef itemDef) => items.TryGetValue(itemDef, out int count) ? count : 0;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;

        public InputBankTest inputBank => GetComponent<InputBankTest>();

        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public Vector3 footPosition => transform.position;
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection;
    }

    public class HealthComponent : MonoBehaviour
    {
        public bool alive = true;
    }

    public class Xoroshiro128Plus
    {
        private ulong s0;

        private ulong s1;

        /// <summary>
        /// The state is filled from the seed with splitmix64.
        /// </summary>
        public Xoroshiro128Plus(ulong seed)
        {
            s0 = SplitMix(ref seed);
            s1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;

            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = (a << 24 | a >> 40) ^ b ^ (b << 16);
                s1 = b << 37 | b >> 27;

                return result;
            }
        }

        public int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
    }

    [Flags]
    public enum ConVarFlags
    {
        None = 0,
        ExecuteOnServer = 4,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;

        public ConVarFlags flags;

        public string helpText;
    }

    public struct ConCommandArgs
    {
        public NetworkUser sender;

        public CharacterBody senderBody => sender && sender.master ? sender.master.GetBody() : null;
    }

    public static class Console
    {
        /// <summary>
        /// Runs the [ConCommand] named by the line's first word, for its sender. Commands are looked
        /// for in the assemblies that build on the game.
        /// </summary>
        public static void SubmitCmd(NetworkUser sender, string cmd)
        {
            // Only the first word is read, no arguments reach the command, and the ExecuteOnServer
            // flag is ignored. The game's console splits out arguments, honours quotes and sends
            // ExecuteOnServer commands from a client to the server.
            string name = cmd.Trim().Split(' ')[0];
            string game = typeof(Console).Assembly.GetName().Name;
            MethodInfo command = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => assembly.GetReferencedAssemblies().Any(reference => reference.Name == game)).SelectMany(assembly => assembly.GetTypes())
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(method => method.GetCustomAttributes<ConCommandAttribute>().Any(attribute => attribute.commandName == name));

            if (command == null)
            {
                Debug.Log($"\"{name}\" is not a recognized ConCommand or ConVar.");
                return;
            }

            command.Invoke(null, new object[] { new ConCommandArgs { sender = sender } });
        }
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { mask = 1 };

        public int mask;
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
    }

    public class TinkerProjectile : MonoBehaviour
    {
        /// <summary>
        /// Transmutes the object away when it can be targeted.
        /// </summary>
        public void TransmuteTargetObject(GameObject targetObject) =>
            Hook.Run<On.RoR2.Projectile.TinkerProjectile.orig_TransmuteTargetObject>(MethodBase.GetCurrentMethod(), (self, obj) =>
            {
                if (SpecialObjectAttributes.Targetable(obj))
                {
                    Destroy(obj);
                }
            })(this, targetObject);
    }
}

namespace RoR2.UI
{
    public class PingIndicator : MonoBehaviour
    {
        public static readonly List<PingIndicator> instancesList = new List<PingIndicator>();

        public GameObject pingTarget;

        /// <summary>
        /// The renderers that the ping's outline is drawn from.
        /// </summary>
        private readonly List<Renderer> pingTargetRenderers = new List<Renderer>();

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);

        public void RebuildPing() =>
            Hook.Run<On.RoR2.UI.PingIndicator.orig_RebuildPing>(MethodBase.GetCurrentMethod(), self =>
            {
                self.pingTargetRenderers.Clear();
                self.pingTargetRenderers.AddRange(self.pingTarget ? self.pingTarget.GetComponentsInChildren<Renderer>() : new Renderer[0]);
            })(this);
    }
}
