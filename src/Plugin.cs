using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using MonoMod.RuntimeDetour;
using R2API;
using R2API.Utils;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ArtifactOfParallel
{
	/// <summary>
	/// Every player must run the same version of this plugin, because ownership and the copied
	/// objects exist on the server and on each client.
	/// </summary>
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	[BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
	[BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
	[BepInDependency(RiskOfOptionsCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
	[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
	public class ArtifactOfParallelPlugin : BaseUnityPlugin
	{
		public const string PluginGuid = "elsanix.ArtifactOfParallel";
		public const string PluginName = "ArtifactOfParallel";
		public const string PluginVersion = "1.0.1";

		internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

		/// <summary>
		/// The order of these calls matters. Config is bound first because everything after reads
		/// it, and Log must be set before any hook is able to write through DebugLog.
		/// </summary>
		private void Awake()
		{
			Log = Logger;

			// ModConfig.Init has to come first; DebugLog.Enabled and the splitting code read these
			// entries and would hit null before it.
			ModConfig.Init(Config);
			DebugLog.Init();
			ParallelArtifact.Register();
			PrivatePrefabs.Init();
			InteractionHooks.Init();
			SceneModelCleanup.Init();
			LootAssigner.Init();
			OwnershipTracker.Init();
			RiskOfOptionsCompat.TryInit();
		}

		private void FixedUpdate()
		{
			OwnershipTracker.FixedUpdate();
		}
	}

	// Debug output, enabled with the config option. Info logs every time; Once logs each key
	// only once. The set of keys is cleared when a stage starts.
	internal static class DebugLog
	{
		private static readonly HashSet<string> logged = new HashSet<string>();

		public static bool Enabled => ModConfig.DebugLogging.Value;

		public static void Init()
		{
			Stage.onStageStartGlobal += _ => logged.Clear();
		}

		public static void Info(string message)
		{
			if (Enabled)
			{
				ArtifactOfParallelPlugin.Log.LogInfo(message);
			}
		}

		public static void Once(string key, string message)
		{
			if (Enabled && logged.Add(key))
			{
				ArtifactOfParallelPlugin.Log.LogInfo(message);
			}
		}
	}

	// Interaction side of the split. PurchaseInteraction checks each interactor and
	// SpecialObjectAttributes checks Tinkers and Drifter bag passengers.
	internal static class InteractionHooks
	{
		// Private list of renderers the ping outline is drawn from.
		private static readonly System.Reflection.FieldInfo PingTargetRenderers = typeof(RoR2.UI.PingIndicator)
			.GetField("pingTargetRenderers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

		private static Hook isTargetableHook;
		/// <summary>
		/// This is only valid while hasDrifterActor is true. A null value inside a scope still
		/// means a check made on someone's behalf, because the body may belong to no player.
		/// </summary>
		private static NetworkUser drifterActor;   // who someone's Drifter bag is buying or collecting for
		private static bool hasDrifterActor;

		public static void Init()
		{
			On.RoR2.PurchaseInteraction.GetInteractability += PurchaseInteraction_GetInteractability;
			On.RoR2.PurchaseInteraction.OnInteractionBegin += PurchaseInteraction_OnInteractionBegin;
			On.RoR2.DrifterBagController.AssignPassenger += DrifterBagController_AssignPassenger;
			On.RoR2.Projectile.TinkerProjectile.TransmuteTargetObject += TinkerProjectile_TransmuteTargetObject;
			On.RoR2.UI.PingIndicator.RebuildPing += PingIndicator_RebuildPing;

			isTargetableHook = new Hook(
				typeof(SpecialObjectAttributes).GetProperty("isTargetable").GetGetMethod(),
				new System.Func<System.Func<SpecialObjectAttributes, bool>, SpecialObjectAttributes, bool>(SpecialObjectAttributes_isTargetable));
		}

		private static Interactability PurchaseInteraction_GetInteractability(On.RoR2.PurchaseInteraction.orig_GetInteractability orig, PurchaseInteraction self, Interactor activator)
		{
			// Objects that have no ParallelOwner keep vanilla behaviour unchanged.
			if (self.TryGetComponent<ParallelOwner>(out var owner))
			{
				if (!owner.CanBeUsedBy(activator))
				{
					DebugLog.Once($"deny:{self.GetInstanceID()}:{ActorName(activator)}",
						$"Interact: refused {ActorName(activator)} on {self.name} (owner {owner.OwnerName()})");
					// Disabled hides the prompt completely rather than showing it greyed out as
					// unaffordable.
					return Interactability.Disabled;
				}

				// Remote Operation drones are interactors too. Let a drone through only on its
				// owner's private objects.
				if (owner.IsPrivate && activator && activator.isRemoteOp && !self.allowRemoteOpInteraction)
				{
					DebugLog.Once($"remoteop:{self.GetInstanceID()}",
						$"Interact: allowed {ActorName(activator)}'s Remote Operation drone on their own {self.name}");
					// The flag is changed only for this single call and restored in finally, so
					// the object's own setting comes back even when orig throws.
					self.allowRemoteOpInteraction = true;
					try { return orig(self, activator); }
					finally { self.allowRemoteOpInteraction = false; }
				}
			}

			return orig(self, activator);
		}

		private static void PurchaseInteraction_OnInteractionBegin(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor activator)
		{
			if (DebugLog.Enabled && self.TryGetComponent<ParallelOwner>(out var owner))
			{
				DebugLog.Info($"Interact: {ActorName(activator)}{(activator && activator.isRemoteOp ? " (Remote Operation)" : "")} " +
					$"used {self.name} at {self.transform.position} (owner {owner.OwnerName()}, {(owner.IsPrivate ? "private" : "shared")})");
			}
			orig(self, activator);
		}

		private static string ActorName(Interactor activator)
		{
			var user = ParallelOwner.UserOf(activator ? activator.GetComponent<CharacterBody>() : null);
			return user ? user.userName : (activator ? activator.name : "nobody");
		}

		// Drifter bag contents and TinkerProjectile hits check an owner's viewer. Set around the
		// vanilla code that picks them up.
		private readonly struct DrifterScope : System.IDisposable
		{
			public DrifterScope(CharacterBody body)
			{
				drifterActor = ParallelOwner.UserOf(body);
				hasDrifterActor = true;
			}

			public void Dispose()
			{
				drifterActor = null;
				hasDrifterActor = false;
			}
		}

		private static void PingIndicator_RebuildPing(On.RoR2.UI.PingIndicator.orig_RebuildPing orig, RoR2.UI.PingIndicator self)
		{
			orig(self);

			// Vanilla takes the ping outline from the target's renderers. The marker is enough on
			// its own, so drop the outline when the target is hidden on this game.
			var owner = self.pingTarget ? self.pingTarget.GetComponentInParent<ParallelOwner>() : null;
			// Clearing the private list works only because vanilla draws the outline from that
			// same list after RebuildPing. If the field is not found, GetValue throws instead of
			// skipping the step.
			if (owner && owner.IsLocallyHidden && PingTargetRenderers.GetValue(self) is List<Renderer> renderers)
			{
				renderers.Clear();
				DebugLog.Info($"Ping: removed the outline from hidden {owner.name} (owner {owner.OwnerName()}); the marker stays");
			}
		}

		private static bool SpecialObjectAttributes_isTargetable(System.Func<SpecialObjectAttributes, bool> orig, SpecialObjectAttributes self)
		{
			bool targetable = orig(self);

			// Not targetable anyway, or not a private copy.
			if (!targetable || !self.TryGetComponent<ParallelOwner>(out var owner) || !owner.IsPrivate)
			{
				return targetable;
			}

			// For who? Drifter bags act for the player carrying them, TinkerProjectiles for who fired them,
			// everything else for the local player.
			bool allowed;
			string who;
			// Outside a scope, the check runs on whichever game evaluates targeting. Inside a
			// Drifter or Tinker scope, the check runs on the server for the acting player.
			if (hasDrifterActor)
			{
				allowed = owner.CanBeUsedBy(drifterActor);
				who = drifterActor ? drifterActor.userName : "unknown player";
			}
			else
			{
				allowed = owner.IsVisibleToLocalPlayer();
				who = "local player";
			}

			if (!allowed)
			{
				DebugLog.Once($"drifter:{self.GetInstanceID()}:{who}:{hasDrifterActor}",
					$"Drifter: {self.name} (owner {owner.OwnerName()}) can't be grabbed or Tinkered by {who}" +
					(hasDrifterActor ? " (server check)" : " (targeting on this game)"));
			}

			return allowed;
		}

		private static void DrifterBagController_AssignPassenger(On.RoR2.DrifterBagController.orig_AssignPassenger orig, DrifterBagController self, GameObject passengerObject)
		{
			using (new DrifterScope(self.GetComponent<CharacterBody>()))
			{
				orig(self, passengerObject);
			}
		}

		private static void TinkerProjectile_TransmuteTargetObject(On.RoR2.Projectile.TinkerProjectile.orig_TransmuteTargetObject orig, RoR2.Projectile.TinkerProjectile self, GameObject targetObject)
		{
			var owner = self.TryGetComponent<RoR2.Projectile.ProjectileController>(out var p) ? p.owner : null;
			using (new DrifterScope(owner ? owner.GetComponent<CharacterBody>() : null))
			{
				orig(self, targetObject);
			}
		}
	}

	// Splits each stage's private loot between the players: the objects are shuffled and dealt
	// by value, and objects that would go too far over a player's share are removed. Purchasable
	// scene objects are copied for every player when they fit. Boxes that drop an item are
	// tracked while the scene is populated and belong to whoever holds the item.
	internal static class LootAssigner
	{
		private struct Spawned
		{
			public GameObject obj;
			public int value;
		}

		private struct Fixed
		{
			public GameObject obj;
			public InteractableSpawnCard card;
		}

		private static readonly List<Spawned> privateObjects = new List<Spawned>();
		private static readonly Dictionary<string, List<GameObject>> itemBoxes = new Dictionary<string, List<GameObject>>();

		private static int sharedValue;
		private static bool populating;

		// Stage-director spawns tallied by card, for the log.
		private static readonly SortedDictionary<string, (int count, int value)> sharedCounts = new SortedDictionary<string, (int, int)>();
		private static readonly SortedDictionary<string, (int count, int value)> privateCounts = new SortedDictionary<string, (int, int)>();

		public static void Init()
		{
			SceneDirector.onPrePopulateSceneServer += OnPrePopulate;
			SceneDirector.onSpawnInteractableServer += OnSpawnInteractable;
			SceneDirector.onPostPopulateSceneServer += OnPostPopulate;
			On.RoR2.DirectorCore.TrySpawnObject += DirectorCore_TrySpawnObject;
		}

		private static void OnPrePopulate(SceneDirector director)
		{
			privateObjects.Clear();
			itemBoxes.Clear();
			sharedCounts.Clear();
			privateCounts.Clear();
			sharedValue = 0;
			populating = true;
		}

		private static void OnSpawnInteractable(SceneDirector director, GameObject obj, DirectorCard card)
		{
			if (!obj || card == null)
			{
				return;
			}

			// The object counts as private only when its card is one of the private types and its
			// instance actually carries a ParallelOwner.
			bool isPrivate = PrivatePrefabs.IsPrivate(card.GetSpawnCard()) && obj.GetComponent<ParallelOwner>();

			// Tally for the log; counted as private only while the artifact is on.
			if (DebugLog.Enabled)
			{
				CountSpawn(isPrivate && ParallelArtifact.Enabled ? privateCounts : sharedCounts, card);
			}

			if (!ParallelArtifact.Enabled)
			{
				return;
			}

			if (isPrivate)
			{
				privateObjects.Add(new Spawned { obj = obj, value = card.cost });
			}
			else
			{
				sharedValue += card.cost;
			}
		}

		// Item boxes spawned while the scene is populated are kept by card name, so they can be
		// given owners after the split.
		private static GameObject DirectorCore_TrySpawnObject(On.RoR2.DirectorCore.orig_TrySpawnObject orig, DirectorCore self, DirectorSpawnRequest request)
		{
			var result = orig(self, request);

			// request.spawnCard is read after orig has run. If the spawn fails, result can be
			// null, and that null is stored in the list; AssignItemBoxes skips such entries.
			if (populating && request != null && PrivatePrefabs.IsItemBox(request.spawnCard))
			{
				string key = request.spawnCard.name;
				if (!itemBoxes.TryGetValue(key, out var list))
				{
					itemBoxes[key] = list = new List<GameObject>();
				}
				list.Add(result);
			}

			return result;
		}

		private static void OnPostPopulate(SceneDirector director)
		{
			populating = false;

			// Objects destroyed since they spawned are dropped here so that they don't count
			// toward the value being split.
			var entries = privateObjects.Where(spawned => spawned.obj).ToList();
			privateObjects.Clear();

			LogSpawnCounts();

			if (!ParallelArtifact.Enabled)
			{
				return;
			}

			// Show in the log what was set, since the settings can be changed through RiskOfOptions.
			DebugLog.Info($"Settings: {ModConfig.Summary()}");

			// Players with a master, in the users' original order.
			var players = NetworkUser.readOnlyInstancesList.Where(user => user && user.master).ToList();
			int privateValue = entries.Sum(spawned => spawned.value);

			var log = new StringBuilder();
			log.Append($"Stage {SceneCatalog.mostRecentSceneDef?.cachedName}: players={players.Count} shared={sharedValue} private={privateValue}");

			if (players.Count <= 1)
			{
				Log(log.Append(" (not split: fewer than 2 players)"));
				return;
			}

			// The seed comes from the run seed and the stage index, so every stage reshuffles in
			// its own way and a replay of the same run seed splits the loot the same way. Adding 1
			// makes the first stage's value nonzero, so the mix is not simply the run seed
			// unchanged.
			var rng = new Xoroshiro128Plus(Run.instance.seed ^ ((ulong)(Run.instance.stageClearCount + 1) * 0x9E3779B97F4A7C15UL));
			Shuffle(players, rng);

			// Purchasable objects that are part of the scene. Copied for every player when their
			// value still fits the target.
			var fixedObjects = FindFixedObjects();
			int fixedValue = fixedObjects.Sum(item => item.card.directorCreditCost);

			// Example: private value 300, fixed value 60, 3 players. The target is 120, and since
			// 60 ≤ 120 the fixed objects are copied. If the fixed value were 200, the target would
			// be 166.7, 200 > 166.7, and the target would fall back to 100.
			float target = (float)(privateValue + fixedValue) / players.Count;
			bool copyFixed = fixedObjects.Count > 0 && fixedValue <= target;
			if (!copyFixed)
			{
				// When nothing is copied, the fixed objects stay shared and are left out of
				// everyone's share.
				target = (float)privateValue / players.Count;
			}

			log.Append($" fixed={fixedValue} ({fixedObjects.Count} objects, {(fixedObjects.Count == 0 ? "none" : (copyFixed ? "copied" : "shared"))})");
			log.Append($" target={target:0.#}");

			var dealt = new int[players.Count];
			var count = new int[players.Count];

			if (copyFixed)
			{
				CopyFixedObjects(fixedObjects, players);

				for (int i = 0; i < players.Count; i++)
				{
					dealt[i] = fixedValue;
					count[i] = fixedObjects.Count;
				}
			}

			// Shuffle first so equal values don't always line up in the same order, then hand out
			// the most valuable objects first. Going too far over the target removes an object.
			Shuffle(entries, rng);
			// OrderByDescending is a stable sort, so objects of equal value keep the order the
			// shuffle gave them.
			entries = entries.OrderByDescending(spawned => spawned.value).ToList();

			int removedValue = 0;
			int removedCount = 0;
			var kept = new List<string>[players.Count];
			for (int i = 0; i < kept.Length; i++) kept[i] = new List<string>();
			var removed = new List<string>();

			foreach (var spawned in entries)
			{
				// Ties go to the lowest index. The shuffled player order is the thing that keeps
				// ties from always favouring the same player.
				int best = 0;
				for (int i = 1; i < dealt.Length; i++)
				{
					if (dealt[i] < dealt[best])
					{
						best = i;
					}
				}

				// An object is kept when it overshoots the target by at most half of its own
				// value. Example: target 100, dealt 80, value 40 gives 120 ≤ 120, so it is kept;
				// at value 30, 110 ≤ 115, also kept.
				if (dealt[best] + spawned.value <= target + spawned.value * 0.5f)
				{
					spawned.obj.GetComponent<ParallelOwner>().SetOwner(players[best]);
					dealt[best] += spawned.value;
					count[best]++;
					kept[best].Add(ShortName(spawned));
				}
				else
				{
					removedValue += spawned.value;
					removedCount++;
					removed.Add(ShortName(spawned));
					NetworkServer.Destroy(spawned.obj);
				}
			}

			for (int i = 0; i < players.Count; i++)
			{
				log.Append($"\n  {players[i].userName}: value={dealt[i]} objects={count[i]} [{string.Join(", ", kept[i])}]");
			}
			log.Append($"\n  removed: value={removedValue} objects={removedCount} [{string.Join(", ", removed)}]");

			AssignItemBoxes(log);

			Log(log);
		}

		// Available purchasables that are part of the scene itself rather than something the
		// director placed, and that have a known spawn card.
		private static List<Fixed> FindFixedObjects()
		{
			var results = new List<Fixed>();

			foreach (var purchase in Object.FindObjectsOfType<PurchaseInteraction>())
			{
				// Skips objects that are already used up, and the private copies this mod has
				// already made.
				if (!purchase.available || purchase.GetComponent<ParallelOwner>())
				{
					continue;
				}

				var network = purchase.GetComponent<NetworkIdentity>();
				// Only objects baked into the scene have a sceneId. Objects placed by the director
				// have none and are left out here.
				if (!network || network.sceneId.IsEmpty())
				{
					continue;
				}

				var card = PrivatePrefabs.FindCardForSceneObject(purchase);
				if (card)
				{
					results.Add(new Fixed { obj = purchase.gameObject, card = card });
				}
			}

			return results;
		}

		private static void CopyFixedObjects(List<Fixed> fixedObjects, List<NetworkUser> players)
		{
			foreach (var fixedObject in fixedObjects)
			{
				var t = fixedObject.obj.transform;

				foreach (var player in players)
				{
					var copy = Object.Instantiate(fixedObject.card.prefab, t.position, t.rotation);
					copy.GetComponent<ParallelOwner>().SetOwner(player);
					NetworkServer.Spawn(copy);
				}

				var network = fixedObject.obj.GetComponent<NetworkIdentity>();
				// Objects that were never network-spawned can only be removed locally.
				if (network && !network.netId.IsEmpty())
				{
					NetworkServer.Destroy(fixedObject.obj);
				}
				else
				{
					Object.Destroy(fixedObject.obj);
				}
			}
		}

		private static void AssignItemBoxes(StringBuilder log)
		{
			if (!ModConfig.PrivateItemBoxes.Value)
			{
				return;
			}

			AssignItemBoxes(log, "iscLockbox", RoR2Content.Items.TreasureCache);
			AssignItemBoxes(log, "iscLockboxVoid", DLC1Content.Items.TreasureCacheVoid);
			AssignItemBoxes(log, "iscFreeChest", DLC1Content.Items.FreeChest);
		}

		private static void AssignItemBoxes(StringBuilder log, string cardName, ItemDef item)
		{
			if (!item || !itemBoxes.TryGetValue(cardName, out var list))
			{
				return;
			}

			var masters = CharacterMaster.readOnlyInstancesList.Where(master => master.inventory && master.inventory.GetItemCountEffective(item) > 0).ToList();

			for (int i = 0; i < list.Count; i++)
			{
				var obj = list[i];
				if (!obj || !obj.TryGetComponent<ParallelOwner>(out var owner))
				{
					continue;
				}

				// Boxes are paired with key holders in list order, one box each. Boxes beyond the
				// number of holders stay shared.
				NetworkUser player = i < masters.Count ? PlayerFor(masters[i]) : null;
				if (player)
				{
					owner.SetOwner(player);
				}

				log.Append($"\n  {cardName}: {(player ? player.userName : "shared")}");
			}
		}

		private static NetworkUser PlayerFor(CharacterMaster master)
		{
			if (master.playerCharacterMasterController)
			{
				return master.playerCharacterMasterController.networkUser;
			}

			// A minion's key counts for the player who owns it.
			var owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
			if (owner && owner.playerCharacterMasterController)
			{
				return owner.playerCharacterMasterController.networkUser;
			}

			return null;
		}

		private static void Shuffle<T>(List<T> list, Xoroshiro128Plus rng)
		{
			// This is a Fisher–Yates shuffle. RangeInt's upper bound is exclusive, so j falls in
			// 0..i.
			for (int i = list.Count - 1; i > 0; i--)
			{
				int j = rng.RangeInt(0, i + 1);
				(list[i], list[j]) = (list[j], list[i]);
			}
		}

		private static string ShortName(Spawned spawned)
		{
			return $"{spawned.obj.name.Replace("(Clone)", "")} {spawned.value}";
		}

		private static void CountSpawn(SortedDictionary<string, (int count, int value)> counts, DirectorCard card)
		{
			var spawnCard = card.GetSpawnCard();
			string name = spawnCard ? spawnCard.name : "unknown";
			// A missing key leaves entry at (0, 0), and the first spawn then records count 1.
			counts.TryGetValue(name, out var entry);
			counts[name] = (entry.count + 1, entry.value + card.cost);
		}

		// Logs what the director spawned this stage, by card.
		private static void LogSpawnCounts()
		{
			if (!DebugLog.Enabled)
			{
				return;
			}

			int players = NetworkUser.readOnlyInstancesList.Count(user => user && user.master);

			var text = new StringBuilder();
			text.Append($"Director spawns on {SceneCatalog.mostRecentSceneDef?.cachedName} (artifact {(ParallelArtifact.Enabled ? "on" : "off")}, {players} players, before the split):");
			AppendCounts(text, "shared", sharedCounts);
			AppendCounts(text, "private", privateCounts);

			DebugLog.Info(text.ToString());
		}

		private static void AppendCounts(StringBuilder log, string label, SortedDictionary<string, (int count, int value)> counts)
		{
			log.Append($"\n  {label}: {counts.Values.Sum(entry => entry.count)} objects, value {counts.Values.Sum(entry => entry.value)}");
			foreach (var pair in counts)
			{
				log.Append($"\n    {pair.Key} x{pair.Value.count} (value {pair.Value.value})");
			}
		}

		private static void Log(StringBuilder text)
		{
			DebugLog.Info(text.ToString());
		}
	}
}
