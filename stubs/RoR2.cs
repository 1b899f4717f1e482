// Stand-in of the game (RoR2, RoR2.UI), written from the plug-in's calls: catalogs, a run with its masters,
// the trial selector and the trial parts with their vanilla behaviour, where the game's host can reach them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace RoR2
{
	public enum ItemTier
	{
		Tier1,
		Tier2,
		Tier3,
		Lunar,
		Boss,
		NoTier,
		VoidTier1,
		VoidTier2,
		VoidTier3,
		VoidBoss,
		FoodTier,
		AssignedAtRuntime,
		AssignedAtStage,
	}

	public enum ItemTag
	{
		Any,
		Damage,
		RandomlyAppliesBuff,
	}

	public enum ItemIndex
	{
		None = -1,
	}

	public enum TeamIndex
	{
		None = -1,
		Neutral,
		Player,
		Monster,
	}

	public class ExpansionDef : ScriptableObject
	{
	}

	public class ItemDef : ScriptableObject
	{
		public ItemTier tier;
		public ItemTag[] tags = Array.Empty<ItemTag>();
		public bool hidden;
		public bool canRemove = true;
		public bool isConsumed;
		public ExpansionDef requiredExpansion;
	}

	public class ItemTierDef : ScriptableObject
	{
		public ItemTier tier;
	}

	public static class ItemTierCatalog
	{
		public static readonly List<ItemTierDef> itemTierDefs = new();

		public static ItemTierDef GetItemTierDef(ItemTier itemTier) => itemTierDefs.Find(def => def.tier == itemTier);
	}

	public static class ItemCatalog
	{
		private static ItemDef[] itemDefs = Array.Empty<ItemDef>();

		public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, itemDefs.Length).Select(i => (ItemIndex)i);

		// Vanilla indexes the defs in order
		public static void SetItemDefs(ItemDef[] newItemDefs) => On.RoR2.ItemCatalog.InvokeSetItemDefs(defs => itemDefs = defs, newItemDefs);

		public static ItemIndex FindItemIndex(string name) => (ItemIndex)Array.FindIndex(itemDefs, def => def.name == name);

		public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;
	}

	// An item's pickup has the item's index as its value; a tier's own pickup is below -1
	public struct PickupIndex
	{
		public readonly int value;

		public PickupIndex(int value)
		{
			this.value = value;
		}
	}

	public class PickupDef
	{
		public ItemIndex itemIndex = ItemIndex.None;
		public ItemTier itemTier = ItemTier.NoTier;
	}

	public static class PickupCatalog
	{
		public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => new((int)itemIndex);

		public static PickupIndex FindPickupIndex(ItemTier tier) => new(-2 - (int)tier);

		public static PickupDef GetPickupDef(PickupIndex pickupIndex)
		{
			if (pickupIndex.value < -1) return new PickupDef { itemTier = (ItemTier)(-2 - pickupIndex.value) };
			var def = ItemCatalog.GetItemDef((ItemIndex)pickupIndex.value);
			return def ? new PickupDef { itemIndex = (ItemIndex)pickupIndex.value, itemTier = def.tier } : null;
		}
	}

	public struct UniquePickup
	{
		public PickupIndex pickupIndex;
		public bool ignoreArtifactBasedPickupReplacements;

		public UniquePickup(PickupIndex pickupIndex)
		{
			this.pickupIndex = pickupIndex;
			ignoreArtifactBasedPickupReplacements = false;
		}
	}

	public class PickupPickerController : MonoBehaviour
	{
		public struct Option
		{
			public bool available;
			public UniquePickup pickup;
		}
	}

	public class GenericPickupController : MonoBehaviour
	{
		public struct CreatePickupInfo
		{
			public UniquePickup pickup;
			public PickupPickerController.Option[] pickerOptions;
			public int? maxOptionCount;
			public Quaternion rotation;
			public Vector3 position;
			public GameObject prefabOverride;
		}
	}

	public static class PickupDropletController
	{
		public static readonly List<GenericPickupController.CreatePickupInfo> droplets = new();

		/// <summary>
		/// Records the droplet's info and ignores position and velocity, while the game spawns a
		/// droplet that flies off and lands as a pickup.
		/// </summary>
		public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity) => droplets.Add(pickupInfo);
	}

	public class CharacterBody : MonoBehaviour
	{
	}

	public class PlayerCharacterMasterController : MonoBehaviour
	{
	}

	public class Inventory : MonoBehaviour
	{
		public readonly Dictionary<ItemIndex, int> rentedItems = new();

		public void GiveItemRented(ItemIndex itemIndex, int count) => rentedItems[itemIndex] = rentedItems.TryGetValue(itemIndex, out int had) ? had + count : count;
	}

	public class CharacterMaster : MonoBehaviour
	{
		private static readonly List<CharacterMaster> instancesList = new();
		public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

		public TeamIndex teamIndex;
		public PlayerCharacterMasterController playerCharacterMasterController;
		public Inventory inventory;
		public CharacterBody body;

		public CharacterMaster()
		{
			// Joins the list when constructed and never leaves it. The game adds a master when it
			// is enabled and removes it when it is disabled.
			instancesList.Add(this);
		}

		public CharacterBody GetBody() => body;
	}

	public static class GlobalEventManager
	{
		// The pickup notices the game would show
		public static readonly List<(CharacterBody body, PickupIndex pickupIndex, int count)> pickupNotices = new();

		public static void OnCharacterPickupItem(CharacterBody body, PickupIndex pickupIndex, int count) => pickupNotices.Add((body, pickupIndex, count));
	}

	// A real xoroshiro128+ generator, seeded through splitmix64
	public class Xoroshiro128Plus
	{
		private ulong state0;
		private ulong state1;

		public Xoroshiro128Plus(ulong seed)
		{
			state0 = SplitMix64(ref seed);
			state1 = SplitMix64(ref seed);
		}

		private static ulong SplitMix64(ref ulong seed)
		{
			ulong z = seed += 0x9E3779B97F4A7C15UL;
			z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
			z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
			return z ^ (z >> 31);
		}

		private static ulong RotateLeft(ulong x, int k) => (x << k) | (x >> (64 - k));

		public ulong nextUlong
		{
			get
			{
				ulong s0 = state0, s1 = state1, result = s0 + s1;
				s1 ^= s0;
				state0 = RotateLeft(s0, 24) ^ s1 ^ (s1 << 16);
				state1 = RotateLeft(s1, 37);
				return result;
			}
		}

		// In [0, 1), from the top 24 bits
		public float nextNormalizedFloat => (nextUlong >> 40) / 16777216f;

		public int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));

		public T NextElementUniform<T>(List<T> list) => list[RangeInt(0, list.Count)];
	}

	public class Run : MonoBehaviour
	{
		public struct FixedTimeStamp
		{
			public readonly float t;

			public FixedTimeStamp(float t)
			{
				this.t = t;
			}

			public static FixedTimeStamp negativeInfinity => new(float.NegativeInfinity);

			public bool isNegativeInfinity => float.IsNegativeInfinity(t);
			public float timeUntilClamped => Math.Max(t - instance.fixedTime, 0f);
		}

		public static Run instance;
		public static event Action<Run> onRunStartGlobal;

		public ulong seed;
		public float fixedTime;
		public Xoroshiro128Plus treasureRng;
		public List<PickupIndex> availableTier1DropList;
		public List<PickupIndex> availableTier2DropList;
		public List<PickupIndex> availableTier3DropList;
		public int stageClearCount;
		public int loopClearCount;
		public readonly HashSet<ExpansionDef> enabledExpansions = new();
		private readonly HashSet<string> eventFlags = new();

		// The engine's start of a run: it becomes the instance, with drop lists of the catalog's items that can drop
		public void Start()
		{
			// The game's Run.Start also builds equipment, lunar, boss and void drop lists, among
			// much else, which this stub leaves out.
			instance = this;
			treasureRng = new Xoroshiro128Plus(seed);
			availableTier1DropList = DropList(ItemTier.Tier1);
			availableTier2DropList = DropList(ItemTier.Tier2);
			availableTier3DropList = DropList(ItemTier.Tier3);
			onRunStartGlobal?.Invoke(this);
		}

		/// <summary>
		/// Leaves out only hidden and consumed items. The game's drop lists also skip items whose
		/// required expansion is not enabled in the run.
		/// </summary>
		private static List<PickupIndex> DropList(ItemTier tier) => ItemCatalog.allItems.Where(i => ItemCatalog.GetItemDef(i) is { hidden: false, isConsumed: false } def && def.tier == tier).Select(PickupCatalog.FindPickupIndex).ToList();

		public bool IsExpansionEnabled(ExpansionDef expansionDef) => enabledExpansions.Contains(expansionDef);

		public bool GetEventFlag(string name) => eventFlags.Contains(name);

		public void SetEventFlag(string name) => eventFlags.Add(name);

		public void ResetEventFlag(string name) => eventFlags.Remove(name);

		// Vanilla: one more stage cleared; every fifth clears a loop
		public void AdvanceStage(SceneDef nextScene) => On.RoR2.Run.InvokeAdvanceStage((self, next) =>
		{
			self.stageClearCount++;
			if (self.stageClearCount % 5 == 0) self.loopClearCount++;
		}, this, nextScene);
	}

	public class SceneDef : ScriptableObject
	{
		public string cachedName;
	}

	public class WeightedSelection<T>
	{
		/// <summary>
		/// Holds bare values without weights. The game's WeightedSelection keeps a weight with each
		/// choice and picks by weight.
		/// </summary>
		public readonly List<T> choices = new();
	}

	public class SceneCollection : ScriptableObject
	{
		public SceneDef[] sceneDefs;

		public void AddToWeightedSelection(WeightedSelection<SceneDef> selection, Func<SceneDef, bool> predicate) => selection.choices.AddRange(sceneDefs.Where(predicate));
	}

	public class DoomTimer : MonoBehaviour
	{
		private Run.FixedTimeStamp timeUntilFailure { get; set; }
		private Run.FixedTimeStamp pauseTime = Run.FixedTimeStamp.negativeInfinity;

		// The host's start and pause of the countdown, against the run's clock
		public void StartTimer(float seconds)
		{
			timeUntilFailure = new Run.FixedTimeStamp(Run.instance.fixedTime + seconds);
			pauseTime = Run.FixedTimeStamp.negativeInfinity;
		}

		public void PauseTimer(float at) => pauseTime = new Run.FixedTimeStamp(at);

		public void HideTimersServer() => On.RoR2.DoomTimer.InvokeHideTimersServer(_ => { }, this);
	}

	public class ChampRushMissionController : MonoBehaviour
	{
		public void CompleteReaperFight() => On.RoR2.ChampRushMissionController.InvokeCompleteReaperFight(_ => { }, this);
	}

	public class TrialController : MonoBehaviour
	{
		public enum TrialControllerState
		{
			Idle,
			InTrial,
			InTrialComplete,
		}

		public static event Action<TrialController> onInstanceDiscovered;
		public event Action<TrialControllerState, TrialControllerState> onTrialStateChangeGlobal;

		public SceneDef sceneDef;
		public TrialVariantEventRelay[] trialVariants;
		private TrialControllerState state;

		public TrialControllerState trialState
		{
			get => state;
			set
			{
				var oldState = state;
				state = value;
				onTrialStateChangeGlobal?.Invoke(oldState, value);
			}
		}

		// The engine enables it when its scene loads
		public void OnEnable() => onInstanceDiscovered?.Invoke(this);
	}

	public class TrialVariantEventRelay : MonoBehaviour
	{
		public string customName;
		public bool exhaustOnSuccess;
		public GrantItemsToTeam grantItemsToTeam;

		// Vanilla: available while its exhausted flag is unset
		public bool IsAvailableServer() => On.RoR2.TrialVariantEventRelay.InvokeIsAvailableServer(self => !Run.instance.GetEventFlag(self.customName + "_Exhausted"), this);

		public void OnVariantChosen() => On.RoR2.TrialVariantEventRelay.InvokeOnVariantChosen(self =>
		{
			if (self.grantItemsToTeam) self.grantItemsToTeam.GrantItemsServer();
		}, this);
	}

	public class GrantItemsToTeam : MonoBehaviour
	{
		public TeamIndex affectedTeam;
		public bool playerControlledOnly;
		public bool isPickup;
		public ItemIndex[] items = Array.Empty<ItemIndex>();

		// Vanilla: one of each of its own items to the masters of its team
		public void GrantItemsServer() => On.RoR2.GrantItemsToTeam.InvokeGrantItemsServer(self =>
		{
			foreach (var master in CharacterMaster.readOnlyInstancesList)
			{
				if (master.teamIndex != self.affectedTeam || (self.playerControlledOnly && !master.playerCharacterMasterController)) continue;
				foreach (var item in self.items) master.inventory.GiveItemRented(item, 1);
			}
		}, this);
	}

	public class CreateItemPotentialFromPickedUpItems : MonoBehaviour
	{
		public GameObject pickupPrefab;
		public Transform pickupSpawnPoint;
		public int maxOptions = 3;
		public bool ignoreArtifactPickupReplacements;
		public readonly List<PickupIndex> pickedUpItems = new();

		// Vanilla: a spawn only when anything was picked up in the trial
		public bool PreparePickupSpawns() => On.RoR2.CreateItemPotentialFromPickedUpItems.InvokePreparePickupSpawns(self => self.pickedUpItems.Count > 0, this);

		// Vanilla: a picker droplet of the items picked up
		public void SpawnDroplet(Vector3 velocity) => On.RoR2.CreateItemPotentialFromPickedUpItems.InvokeSpawnDroplet((self, v) =>
		{
			var options = self.pickedUpItems.Select(p => new PickupPickerController.Option { available = true, pickup = new UniquePickup(p) }).ToArray();
			PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
			{
				pickup = options[0].pickup,
				pickerOptions = options,
				maxOptionCount = self.maxOptions,
				position = self.transform.position,
				prefabOverride = self.pickupPrefab
			}, self.transform.position, v);
		}, this, velocity);
	}

	public class DLC4TrialSelector : MonoBehaviour
	{
		public SceneCollection trialsSceneCollection;
		private readonly WeightedSelection<SceneDef> _trialSelection = new();
		private float remainingTrialTime = 210f;

		// Vanilla: fills the selection from the collection, through CanAddTrial
		public void Awake() => On.RoR2.DLC4TrialSelector.InvokeAwake(self => self.trialsSceneCollection.AddToWeightedSelection(self._trialSelection, self.CanAddTrial), this);

		// Vanilla: a scene goes in once
		private bool CanAddTrial(SceneDef sceneDef) => On.RoR2.DLC4TrialSelector.InvokeCanAddTrial((self, scene) => !self._trialSelection.choices.Contains(scene), this, sceneDef);

		public void RemoveTrialSceneFromCollectionServer(TrialController trialController) => On.RoR2.DLC4TrialSelector.InvokeRemoveTrialSceneFromCollectionServer((self, trial) => self._trialSelection.choices.Remove(trial.sceneDef), this, trialController);

		public bool IsAnyTrialAvailableServer(Func<SceneDef, bool> predicate) => _trialSelection.choices.Any(scene => predicate == null || predicate(scene));

		public float GetRemainingTrialTimeServer() => remainingTrialTime;

		public void SetRemainingTrialTimeServer(float time) => remainingTrialTime = time;
	}
}

namespace RoR2.UI
{
	public class PickupPickerPanel : MonoBehaviour
	{
		public PickupPickerController pickerController;
		public PickupPickerController.Option[] options;

		// Vanilla: keeps the options, for the engine to lay out
		public void SetPickupOptions(PickupPickerController.Option[] newOptions) => On.RoR2.UI.PickupPickerPanel.InvokeSetPickupOptions((self, o) => self.options = o, this, newOptions);
	}
}
