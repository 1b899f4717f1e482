/*
 * Customises the game's trial events through config entries bound in Awake and On.* detours
 * registered there. When a variant is chosen, currentTrial is set so the GrantItemsServer detour
 * can swap the rented starting items for the configured list, and random hexes are added.
 * Completed trials are counted in trialsCompleted, and every rewardMilestone trials the hex and
 * reward rolls use better odds. Trial rewards can become a random chest-style item or a three-way
 * selector, and selector panels with more than 20 options get a resized grid. The trial timer is
 * set when the selector wakes and is extended on stage clears, loops and leftover boss-rush time,
 * through the shared activeTrialSelector and bossRushLeftoverTime.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using BepInEx.Configuration;

namespace ConfigurableTrialPlugin
{
	/// <summary>
	/// Plugin entry point. Its state is static and shared by all detours, and everything is wired
	/// up once in Awake. RiskOfOptions is a soft dependency, so the plugin still loads without it.
	/// </summary>
	[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
	[BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
	public class ConfigurableTrials : BaseUnityPlugin
	{
		public const string PluginGUID = "GarvotroIsSad." + PluginName;
		public const string PluginAuthor = "GarvotroVK";
		public const string PluginName = "ConfigurableTrials";
		public const string PluginVersion = "0.7.77";

		// Available variants per trial category & their display names
		private static readonly Dictionary<string, (string menuName, (string customName, string displayName)[] variants)> SceneVariants = new()
		{
			{ "sad1",		("Winnowing of Predation",	new[] {
				("MakingMoneyAndDollars", 	"Trial of Infernal Greed"),
				("BreakTheTargets",			"Trial of Broken Glass"),
				("OpenTheChests",			"Trial of the Scavenger's Dream"),
			} ) },
			{ "soul1",		("Winnowing of Mortality",	new[] {
				("SpeedRunVariant_A",		"Trial of the Agile"),
				("SpeedRunVariant_B",		"Trial of the Fleet-Footed"),
				("SpeedRunVariant_C",		"Trial of the Conduit"),
			} ) },
			{ "surv2",		("Winnowing of Survival",	new[] {
				("UmbraVariant",			"Trial of the Lesser Echoes"),
				("ProcCityVariant",			"Trial of Casualty"),
				("MonstersOffMapVariant",   "Trial of the Abyss"),
			} ) },
		};

		// Stores the bool for if each trial variant option can roll at all
		private static readonly Dictionary<string, ConfigEntry<bool>> trialVariantToggle = new();

		// Tiers for items that are allowed in trials by default
		private static readonly HashSet<ItemTier> vanillaTiers = new()
		{
			ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3,
			ItemTier.Boss, ItemTier.Lunar,
			ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3,
			ItemTier.VoidBoss, ItemTier.FoodTier, ItemTier.AssignedAtRuntime,
		};

		// Tier defs that we'll load from modded tiers if detected
		private static readonly HashSet<string> customTiers = new() { "Core", "VoidLunarTierDef" };

		// Stores the item strings of each trial var
		private static readonly Dictionary<string, ConfigEntry<string>> trialStartItems = new();

		// Default item entries, e.g. "ItemName:Count, ItemName2:Count2"
		private static readonly Dictionary<string, string> customStartItems = new()
		{
			{ "MakingMoneyAndDollars",	"GoldenGoose:3, MysticsItems_Idol, MinersHelmet:3, ITEM_PERMASPIKE, ITEM_ECONOMYWEAPON, CLASSICITEMSRETURNS_ITEM_JEWEL:2, CLASSICITEMSRETURNS_ITEM_WEAKENONCONTACT:3, BloodTester:5, LITLegacyGOLDENGUN" } ,
			{ "BreakTheTargets",		"RechargeableJump, ITEM_HORSE_HOOF, _4_TON_JETPACK_FAITHFUL_4TON_JETPACK_ITEM, MintCondition" } ,
			{ "OpenTheChests",			"SwiftSkateboard, ITEM_TSUNAMI_IONIC_COLA, ITEM_HORSE_HOOF" } ,
			
			{ "SpeedRunVariant_A",		"RechargeableJump, _4_TON_JETPACK_FAITHFUL_4TON_JETPACK_ITEM, JetBoots" } ,
			{ "SpeedRunVariant_B",		"RechargeableJump, JumpDamageStrike, SwiftSkateboard, MysticsItems_Flow:3, ITEM_TSUNAMI_IONIC_COLA" } ,
			{ "SpeedRunVariant_C",		"RechargeableJump, WatchMetronome:2, ITEM_SANDSWEPT_TORN_FEATHER, MintCondition" } ,
			
			{ "UmbraVariant",			"DroidHead, ExplorersScarf:3, ITEM_BLUELEMURIAN:3, ITEM_TSUNAMI_SUPPRESSOR, ITEM_PLATINUM_FISTS, ITEM_SANDSWEPT_UNIVERSAL_VIP_PASS:2, MysticsItems_KeepShopTerminalOpen:2, ITEM_DISCOUNTCARDNEW:2" } ,
			{ "ProcCityVariant",		"Clover, LowHealthOrbSpawner, ITEM_TSUNAMI_SUPPRESSOR, CLASSICITEMSRETURNS_ITEM_WEAKENONCONTACT:3, ITEM_DOUBLE_BAND, ITEM_SANDSWEPT_UNIVERSAL_VIP_PASS:2, MysticsItems_KeepShopTerminalOpen:2, ITEM_DISCOUNTCARDNEW:2" } ,
			{ "MonstersOffMapVariant",  "SprintDamage:10, ITEM_SANDSWEPT_MAKESHIFT_PLATE, MysticsItems_BackArmor:5, ITEM_HORSE_HOOF, MATTER_ACCELERATOR_FAITHFUL_MATTER_ACCELERATOR_ITEM:3, GuardingAmulet:5, LITLegacyREPULSIONARMOR" } ,
		};

		// Timer Reflection Info
		private static readonly PropertyInfo timeTilDoomsday = typeof(DoomTimer).GetProperty("timeUntilFailure", BindingFlags.NonPublic | BindingFlags.Instance);
		/// <summary>
		/// Reflection handles to DoomTimer's non-public timeUntilFailure property and pauseTime
		/// field, read in DoomTimer_HideTimersServer. If either member is absent, GetProperty or
		/// GetField yields null.
		/// </summary>
		private static readonly FieldInfo timePause = typeof(DoomTimer).GetField("pauseTime", BindingFlags.NonPublic | BindingFlags.Instance);
		/// <summary>
		/// Set by DoomTimer_HideTimersServer and consumed and zeroed by
		/// ChampRush_CompleteReaperFight, so each capture is refunded at most once.
		/// </summary>
		private static float bossRushLeftoverTime = 0f;
		/// <summary>
		/// Holds the most recent DLC4TrialSelector passed to its Awake detour. The timer detours
		/// use it and skip their work when it is null or destroyed.
		/// </summary>
		private static DLC4TrialSelector activeTrialSelector = null;

		// Singular Item Grant Ref Info
		private static string currentTrial = null;
		/// <summary>
		/// Reset in OnVariantChosen and set by the GrantItemsServer detour. It tells
		/// OnVariantChosen whether the configured items were already granted during orig, which
		/// keeps them from being granted twice.
		/// </summary>
		private static bool trialRentalGrant = false;

		/// <summary>
		/// Seconds the selector timer starts at. It is applied once, in DLC4TrialSelector_Awake.
		/// </summary>
		public static ConfigEntry<float> startingTimer;
		public static ConfigEntry<float> timeAddedStage;
		public static ConfigEntry<float> timeAddedLoop;
		public static ConfigEntry<bool> timeAddedBossRush;

		public static ConfigEntry<bool> enableCustomStartItems;
		public static ConfigEntry<bool> enableDebuff;

		// Trial Reward Mode
		public enum TrialRewardVersion
		{
			Pickup,
			Selector,
			Random,
		}

		// Trial Reward Configs
		public static ConfigEntry<TrialRewardVersion> trialRewardMode;
		/// <summary>
		/// Every this many trials is a milestone trial, and 0 turns milestones off. Hexes test
		/// (trialsCompleted + 1) because they are granted before the trial ends, while rewards test
		/// trialsCompleted itself.
		/// </summary>
		public static ConfigEntry<int> rewardMilestone;
		/// <summary>
		/// Counted only on the server and reset to 0 on each run start.
		/// </summary>
		private static int trialsCompleted = 0;
		/// <summary>
		/// Number of options rolled for Selector mode.
		/// </summary>
		private const int selectorOptions = 3;

		// Item Detect Implementations
		private static bool IsTrialSelector(PickupPickerPanel panel, PickupPickerController.Option[] options)
		{
			// Matches only pickers whose controller name starts with the trial prefix and whose
			// options all carry the rental marker tag. Other pickers keep their vanilla layout.
			var controller = panel.pickerController;
			if (!controller) return false;
			if (!controller.name.StartsWith("TrialPotentialInitialPickup")) return false;
			return IsRentalSelector(options);
		}

		// Adjust GridLayoutGroup
		private const int itemsRowBase = 5;
		/// <summary>
		/// Grid sizing: five columns up to 20 items, one more column per extra 4 items, capped at 8
		/// columns, with cells no smaller than 48 units.
		/// </summary>
		private const int rowExpandThreshold = 4;
		private const int itemsDisplay = 20;
		private const int expandLimit = 8;
		private const float minItemSize = 48f;
		/// <summary>
		/// Keyed weakly by grid, this remembers each grid's first-seen cellSize. Repeated
		/// SetPickupOptions calls therefore scale from the original size, not from an already
		/// shrunk one.
		/// </summary>
		private static readonly ConditionalWeakTable<GridLayoutGroup, object> originalItemSizes = new();

		// Helpers
		// Returns number of columns we need the scrolls to use
		private static int GetColumnCount(int itemCount)
		{
			// Example: 21 items give ceil(1/4) = 1 extra column, so 6 columns. 30 items give
			// ceil(10/4) = 3, so 8. From 29 items up, the cap of 8 applies.
			if (itemCount <= itemsDisplay) return itemsRowBase;
			int extraColumns = Mathf.CeilToInt((itemCount - itemsDisplay) / (float)rowExpandThreshold);
			return Mathf.Min(itemsRowBase + extraColumns, expandLimit);
		}

		// Returns true if all options are rental items
		private static bool IsRentalSelector(PickupPickerController.Option[] options)
		{
			// An empty array returns true. A single option that is not an item, or lacks
			// RandomlyAppliesBuff, makes it false.
			foreach (var option in options)
			{
				var pickupDef = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
				if (pickupDef == null || pickupDef.itemIndex == ItemIndex.None) return false;
				var def = ItemCatalog.GetItemDef(pickupDef.itemIndex);
				// RandomlyAppliesBuff serves as the rental marker that ItemCatalog_SetItemDefs
				// adds to eligible items.
				if (!def || !def.tags.Contains(ItemTag.RandomlyAppliesBuff)) return false;
			}
			return true;
		}

		private static void HideScrollbar(ScrollRect scroll)
		{
			if (!scroll) return;
			// Deactivates the bar and detaches it from the ScrollRect. With Permanent visibility,
			// the ScrollRect no longer resizes the viewport to show or hide a bar.
			if (scroll.verticalScrollbar) scroll.verticalScrollbar.gameObject.SetActive(false);
			scroll.verticalScrollbar = null;
			scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
		}

		// Find what the grid layout group uses for width
		private static RectTransform FindViewport(GridLayoutGroup grid)
		{
			// Width source in priority order: the nearest RectMask2D, then Mask, then the
			// ScrollRect's viewport, then the ScrollRect's own transform. Null yields a width of 0
			// in the caller.
			var rectMask = grid.GetComponentInParent<RectMask2D>();
			if (rectMask) return rectMask.rectTransform;
			var mask = grid.GetComponentInParent<Mask>();
			if (mask) return mask.rectTransform;
			var scr = grid.GetComponentInParent<ScrollRect>();
			if (scr && scr.viewport) return scr.viewport;
			return scr ? scr.transform as RectTransform : null;
		}

		private void PickupPickerPanel_SetPickupOptions(On.RoR2.UI.PickupPickerPanel.orig_SetPickupOptions orig, PickupPickerPanel self, PickupPickerController.Option[] options)
		{
			// Vanilla populates the panel first, and the grid is only re-laid out afterwards.
			// Panels with 20 or fewer options, or non-trial panels, are left untouched.
			orig(self, options);

			if (options == null || options.Length <= itemsDisplay || !IsTrialSelector(self, options)) return;
			var grid = self.GetComponentInChildren<GridLayoutGroup>(true);
			if (!grid) return;

			// GetValue stores the cell size boxed on the first visit and returns that stored size
			// afterwards.
			var origCellSize = (Vector2)originalItemSizes.GetValue(grid, g => g.cellSize);
			float spacing = grid.spacing.x;

			// Hide scrollbar, give scrollrect space back
			HideScrollbar(grid.GetComponentInParent<ScrollRect>());

			var viewport = FindViewport(grid);
			// The layout is rebuilt first, so rect.width reflects the current frame and not a
			// stale size.
			if (viewport) LayoutRebuilder.ForceRebuildLayoutImmediate(viewport);
			float viewWidth = viewport ? viewport.rect.width - grid.padding.horizontal : 0f;
			// rowFloor is the width of five original cells plus spacing. For example, with
			// 100-unit cells and spacing 10, rowFloor is 540, and a narrower or missing viewport
			// is widened to 540 + 40 = 580.
			float rowFloor = origCellSize.x * itemsRowBase + spacing * (itemsRowBase - 1);
			// Small breathing room for wider trials
			if (viewWidth < rowFloor) viewWidth = rowFloor + origCellSize.x * 0.4f;

			int columns = GetColumnCount(options.Length);
			// Continuing the example, 6 columns give (580 - 50) / 6 ≈ 88.3 units per cell.
			float cell = (viewWidth - spacing * (columns - 1)) / columns;

			// Shrink columns if too small
			if (cell < minItemSize)
			{
				// When cells would fall below 48, the code fits as many 48-unit cells as the width
				// allows, but never fewer than five columns, so cells can still end up under 48.
				columns = Mathf.Max(itemsRowBase, Mathf.FloorToInt((viewWidth + spacing) / (minItemSize + spacing)));
				cell = (viewWidth - spacing * (columns - 1)) / columns;
			}

			// Dont scale up
			cell = Mathf.Min(cell, origCellSize.x);

			grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
			grid.constraintCount = columns;
			// Height keeps the original aspect ratio. The forced rebuild applies the new
			// constraint in the same frame.
			grid.cellSize = new Vector2(cell, cell * (origCellSize.y / origCellSize.x));
			LayoutRebuilder.ForceRebuildLayoutImmediate(grid.transform as RectTransform);
		}

		// Ignore perm-rental items
		private static void ItemCatalog_SetItemDefs(On.RoR2.ItemCatalog.orig_SetItemDefs orig, ItemDef[] newItemDefs)
		{
			// Runs before the catalog stores its item definitions, so tag changes are in place
			// when the catalog is built.
			foreach (var def in newItemDefs)
			{
				if (!def) continue;

				// Always exclude rental tier, idc if i beat it they are resealed by other mods and 99% are ones i dont want or are too easy, can always add too
				if (def.tier == ItemTier.AssignedAtStage)
				{
					// Only strip if we added it
					if (def.tags != null && def.tags.Contains(ItemTag.RandomlyAppliesBuff)) def.tags = def.tags.Where(t => t != ItemTag.RandomlyAppliesBuff).ToArray();
					// AssignedAtStage items are the hex pool used by GetHexList. They lose the
					// marker tag so they never pass IsRentalSelector.
					continue;
				}

				// Only for rentable items
				if (def.hidden || !def.canRemove || def.isConsumed) continue;

				// Rental tiers that aren't part of a base game trial
				if (!IsRentalTier(def) || def.tags.Contains(ItemTag.RandomlyAppliesBuff)) continue;

				// Only items of an allowed tier that lack the tag get it appended, so duplicate
				// definitions or repeated calls add the tag at most once.
				def.tags = def.tags.Append(ItemTag.RandomlyAppliesBuff).ToArray();
			}
			orig(newItemDefs);
		}

		// Whether the item's tier may be rented in trials
		private static bool IsRentalTier(ItemDef def)
		{
			// Side effect: null tags become an empty array. The caller relies on this when it
			// calls def.tags.Contains right after a true result.
			def.tags ??= Array.Empty<ItemTag>();
			if (vanillaTiers.Contains(def.tier)) return true;
			// Modded tiers are matched by the name of their ItemTierDef, looked up in customTiers.
			var tierDef = ItemTierCatalog.GetItemTierDef(def.tier);
			return tierDef && customTiers.Contains(tierDef.name);
		}

		// Store variant info before it rolls its reward items
		private void TrialVariantEventRelay_OnVariantChosen(On.RoR2.TrialVariantEventRelay.orig_OnVariantChosen orig, TrialVariantEventRelay self)
		{
			// Published before orig, so the GrantItemsServer detour invoked inside orig knows
			// which variant is running.
			currentTrial = self.customName;
			trialRentalGrant = false;

			try
			{
				orig(self);

				// Std. version doesnt use GrantItems, only gives back player item(s), so manually grant
				if (NetworkServer.active && !trialRentalGrant && trialStartItems.ContainsKey(self.customName)) GrantConfigItems(self.customName, TeamIndex.Player, true, true);

				// Hexes are rolled for every chosen variant, whether or not it has a config entry,
				// and are gated only by enableDebuff, the server check and an active run.
				GrantRandomHexes();
			}
			finally
			{
				// Cleared even if orig throws, so later GrantItemsServer calls outside a trial
				// fall through to vanilla.
				currentTrial = null;
			}
		}

		// Start rolling start items for stages using <variantName>:<count>
		private void GrantItemsToTeam_GrantItemsServer(On.RoR2.GrantItemsToTeam.orig_GrantItemsServer orig, GrantItemsToTeam self)
		{
			// Vanilla runs unless a configured trial is being chosen on the server with custom
			// items enabled.
			if (!NetworkServer.active || currentTrial == null || !trialStartItems.ContainsKey(currentTrial) || !enableCustomStartItems.Value)
			{
				orig(self); // I hate how vanilla does this, why didnt they just include a boolean of whether we give count of 1 using isPickup variable smh
				return;
			}

			// The vanilla grant is replaced entirely, because orig is not called. The team,
			// player-only and pickup flags of the vanilla component are kept.
			trialRentalGrant = true;
			GrantConfigItems(currentTrial, self.affectedTeam, self.playerControlledOnly, self.isPickup);
		}

		// Weve got 2 types that call GrantItemsServer, DLC1Content.TrialReward_GiveUnclaimedPickedUpItems (PlayerOnly) and DLC1Content.TrialReward_GiveMegaException (AllyOnly), this doesnt matter but ill add them to both since its convenient
		private static void GrantConfigItems(string variant, TeamIndex team, bool playerOnly, bool isPickup)
		{
			// Callers must have checked that trialStartItems contains variant, since the indexer
			// below throws on a missing key.
			if (!enableCustomStartItems.Value) return;

			var list = ParseItems(trialStartItems[variant].Value, variant);
			if (list.Count == 0) return;

			foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
			{
				if (!master || master.teamIndex != team) continue;

				// Masters with a PlayerCharacterMasterController count as players. Dead players
				// still receive the items but no pickup event, because their body is null.
				bool isPlayer = master.playerCharacterMasterController;
				if (playerOnly && !isPlayer) continue;

				var body = master.GetBody();
				foreach (var (idx, count) in list)
				{
					// Every item in the list goes to every matching master.
					master.inventory.GiveItemRented(idx, count);
					if (isPickup && body)
						GlobalEventManager.OnCharacterPickupItem(
							body,
							PickupCatalog.FindPickupIndex(idx),
							count
						);
				}
			}
		}

		// Parse item code string, used for both variant items & hexes
		private static List<(ItemIndex, int)> ParseItems(string raw, string label)
		{
			var result = new List<(ItemIndex, int)>();
			// Null, empty or whitespace input yields an empty list, and the callers then grant
			// nothing.
			if (string.IsNullOrWhiteSpace(raw)) return result;

			foreach (string entry in raw.Split(','))
			{
				string trimmed = entry.Trim();
				if (trimmed.Length == 0) continue;

				// Examples: "GoldenGoose:3" gives a count of 3, "ITEM_HORSE_HOOF" and "X:" give 1,
				// "X:abc" and "X:0" are dropped, and in "X:2:5" only the 2 is read.
				string[] parts = trimmed.Split(':');
				string name = parts[0].Trim();
				int count = 1;

				if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) && !int.TryParse(parts[1].Trim(), out count))
				{
					continue;
				}

				// Names unknown to ItemCatalog.FindItemIndex are skipped silently.
				var index = ItemCatalog.FindItemIndex(name);
				if (index == ItemIndex.None) continue;

				var def = ItemCatalog.GetItemDef(index);
				// Items that need an expansion are dropped when there is no run or the run has
				// that expansion disabled.
				if (def.requiredExpansion && (!Run.instance || !Run.instance.IsExpansionEnabled(def.requiredExpansion))) continue;
				if (count < 1) continue;

				result.Add((index, count));
			}

			return result;
		}

		// Cache available hexes in list
		private static List<ItemIndex> hexList = null;
		private static List<ItemIndex> GetHexList()
		{
			// The result is cached only when non-empty. A call made before the catalog holds hexes
			// retries on the next call.
			if (hexList != null) return hexList;

			var list = new List<ItemIndex>();
			foreach (ItemIndex idx in ItemCatalog.allItems)
			{
				ItemDef def = ItemCatalog.GetItemDef(idx);
				// The hex pool is every item of tier AssignedAtStage.
				if (!def || def.tier != ItemTier.AssignedAtStage) continue;
				list.Add(idx);
			}

			// Only cache if we actually built something
			if (list.Count > 0) hexList = list;
			return list;
		}

		// Use treasure roll, give weaker hex but on loop milestone trials give better ones
		private static void GrantRandomHexes()
		{
			if (!enableDebuff.Value || !NetworkServer.active || !Run.instance) return;

			// The expansion filter is applied on each call and not in the cache, because enabled
			// expansions vary between runs.
			var available = GetHexList().Where(idx =>
			{
				var def = ItemCatalog.GetItemDef(idx);
				return !def.requiredExpansion || Run.instance.IsExpansionEnabled(def.requiredExpansion);
			}).ToList();
			if (available.Count == 0) return;

			int milestone = rewardMilestone.Value;
			// The trial being started counts as trialsCompleted + 1. With milestone 5, the 5th,
			// 10th and later trials are milestone trials.
			bool milestoneTrial = milestone > 0 && (trialsCompleted + 1) % milestone == 0;

			// A child generator seeded from the run's treasureRng. It advances treasureRng once
			// per call, which keeps the rolls tied to the run seed.
			var rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
			// RangeInt's upper bound is exclusive, so this gives 1 to 3 rolls, or 3 to 5 on
			// milestone trials.
			int rolls = milestoneTrial ? rng.RangeInt(3, 6) : rng.RangeInt(1, 4);

			var picked = new Dictionary<ItemIndex, int>();
			for (int i = 0; i < rolls; i++)
			{
				var pick = rng.NextElementUniform(available);
				// Repeated picks stack. For example, rolling the same hex twice grants it with a
				// count of 2.
				picked[pick] = picked.TryGetValue(pick, out int c) ? c + 1 : 1;
			}

			foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
			{
				// Only player-controlled masters on the player team receive hexes.
				if (!master || master.teamIndex != TeamIndex.Player || !master.playerCharacterMasterController) continue;
				var body = master.GetBody();
				foreach (var (idx, count) in picked)
				{
					master.inventory.GiveItemRented(idx, count);
					if (body) GlobalEventManager.OnCharacterPickupItem(body, PickupCatalog.FindPickupIndex(idx), count);
				}
			}
		}

		// Track completed trials for bonus (milestone) rolls
		private static void OnTrialControllerDiscovered(TrialController controller)
		{
			// Removing the handler before adding it keeps one subscription per controller, even if
			// the same controller is discovered again.
			controller.onTrialStateChangeGlobal -= OnTrialStateChanged;
			controller.onTrialStateChangeGlobal += OnTrialStateChanged;
		}

		private static void OnTrialStateChanged(TrialController.TrialControllerState oldState, TrialController.TrialControllerState newState)
		{
			if (!NetworkServer.active) return;
			// Only a transition into InTrialComplete from another state counts, so a repeated
			// complete state adds nothing.
			if (newState == TrialController.TrialControllerState.InTrialComplete && oldState != TrialController.TrialControllerState.InTrialComplete) trialsCompleted++;
		}

		// Mutator reward that also works for pickup reward
		private static bool IsTrialRewardDropper(CreateItemPotentialFromPickedUpItems self)
		{
			// Identifies trial reward droppers by their pickup prefab's name prefix. Other
			// item-potential droppers keep vanilla behaviour.
			return self.pickupPrefab && self.pickupPrefab.name.StartsWith("TrialPotentialBlessing");
		}

		private bool TrialReward_Prepare(On.RoR2.CreateItemPotentialFromPickedUpItems.orig_PreparePickupSpawns orig, CreateItemPotentialFromPickedUpItems self)
		{
			bool result = orig(self);
			// In Random or Selector mode, a trial dropper still reports something to spawn when
			// orig finds nothing, so the SpawnDroplet detour runs and rolls its own reward.
			if (!result && trialRewardMode.Value != TrialRewardVersion.Pickup && IsTrialRewardDropper(self)) return true;
			return result;
		}

		private void TrialReward_SpawnDroplet(On.RoR2.CreateItemPotentialFromPickedUpItems.orig_SpawnDroplet orig, CreateItemPotentialFromPickedUpItems self, Vector3 velocity)
		{
			// Pickup mode, and any non-trial dropper, go straight to vanilla.
			if (trialRewardMode.Value == TrialRewardVersion.Pickup || !IsTrialRewardDropper(self))
			{
				orig(self, velocity);
				return;
			}

			bool singleReward = trialRewardMode.Value == TrialRewardVersion.Random;
			var options = RollRewardOptions(singleReward ? 1 : selectorOptions);
			// When no item could be rolled, nothing spawns and vanilla is skipped, so that trial
			// gives no reward.
			if (options.Length == 0) return;

			Transform spawn = self.pickupSpawnPoint ? self.pickupSpawnPoint : self.transform;

			if (singleReward)
			{
				PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
				{
					pickup = options[0].pickup,
					rotation = Quaternion.identity,
					position = spawn.position
				}, spawn.position, velocity);
			}
			else
			{
				// The droplet shows the highest tier among the options, compared by ItemTier's
				// enum order. For example, T1, T1 and T3 options show T3.
				ItemTier maximumTier = ItemTier.NoTier;
				foreach (PickupPickerController.Option option in options)
				{
					PickupDef itemPickupDef = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
					if (itemPickupDef != null && (maximumTier == ItemTier.NoTier || itemPickupDef.itemTier > maximumTier)) maximumTier = itemPickupDef.itemTier;
				}
				// The droplet carries the tier pickup, while the choice comes from pickerOptions,
				// capped by the dropper's own maxOptions.
				var pickup = new UniquePickup(PickupCatalog.FindPickupIndex(maximumTier));
				pickup.ignoreArtifactBasedPickupReplacements = self.ignoreArtifactPickupReplacements;

				PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
				{
					pickup = pickup,
					pickerOptions = options,
					maxOptionCount = Mathf.Min(options.Length, self.maxOptions),
					rotation = Quaternion.identity,
					position = spawn.position,
					prefabOverride = self.pickupPrefab
				}, spawn.position, velocity);
			}
		}

		// Normal random, N'kuhana milestone uses better tier lists and odds. Also better hex odds at higher levels in GrantRandomHexes()
		private static PickupPickerController.Option[] RollRewardOptions(int count)
		{
			Run instance = Run.instance;
			var rng = new Xoroshiro128Plus(instance.treasureRng.nextUlong);

			int milestone = rewardMilestone.Value;
			// Unlike the hex check, this uses trialsCompleted itself and skips the count of 0.
			// With milestone 5, counts of 5, 10 and so on use the upgraded pool.
			bool milestoneTrial = milestone > 0 && trialsCompleted > 0 && trialsCompleted % milestone == 0;

			// Milestone pools weigh T2 against T3 as 80 to 20. Normal pools use 79.2, 19.8 and
			// 0.99, for a total of 99.99.
			var tiers = milestoneTrial
				? new[] { (instance.availableTier2DropList, 80f, "T2"), (instance.availableTier3DropList, 20f, "T3") }
				: new[] { (instance.availableTier1DropList, 79.2f, "T1"), (instance.availableTier2DropList, 19.8f, "T2"), (instance.availableTier3DropList, .99f, "T3") };
			float totalWeight = tiers.Sum(t => t.Item2);

			var chosen = new List<PickupIndex>();
			int safety = 0;

			// Each pass counts against safety, so at most count × 20 passes run. When the pools
			// are too small, fewer than count options are returned.
			while (chosen.Count < count && safety < count * itemsDisplay)
			{
				// Weighted pick: with a total of 99.99 and a normalized roll of 0.85, the roll is
				// 84.99. Subtracting 79.2 leaves 5.79, and subtracting 19.8 reaches zero or below,
				// so T2 is chosen.
				float roll = rng.nextNormalizedFloat * totalWeight;
				// Defaults to the last tier in case float rounding leaves the roll just above zero
				// after all subtractions.
				var tier = tiers[tiers.Length - 1];
				foreach (var t in tiers)
				{
					roll -= t.Item2;
					if (roll <= 0f) { tier = t; break; }
				}

				// Already chosen pickups are excluded, so the options never repeat.
				var available = tier.Item1.Where(p => !chosen.Contains(p)).ToList();
				if (available.Count == 0) { safety++; continue; }

				var picked = rng.NextElementUniform(available);
				chosen.Add(picked);
				safety++;
			}

			return chosen.Select(p => new PickupPickerController.Option { available = true, pickup = new UniquePickup(p) }).ToArray();
		}

		// Check overall & individual variant toggles
		private static bool IsVariantEnabled(string customName)
		{
			// Variants missing from the toggle table count as enabled.
			return !trialVariantToggle.TryGetValue(customName, out var cfg) || cfg.Value;
		}

		// Disable whole trial if all variants toggled off
		private bool DLC4TrialSelector_CanAddTrial(On.RoR2.DLC4TrialSelector.orig_CanAddTrial orig, DLC4TrialSelector self, SceneDef sceneDef)
		{
			if (!orig(self, sceneDef)) return false;
			// Scenes are matched by cachedName. A scene listed in SceneVariants stays in the pool
			// only while at least one of its variants is toggled on.
			if (SceneVariants.TryGetValue(sceneDef.cachedName, out var menuVariants)) return menuVariants.variants.Any(v => IsVariantEnabled(v.customName));
			return true;
		}

		// Then let it through individually
		private bool TrialVariantEventRelay_IsAvailableServer(On.RoR2.TrialVariantEventRelay.orig_IsAvailableServer orig, TrialVariantEventRelay self)
		{
			// The per-variant toggle is combined with vanilla availability, so it can only remove
			// variants, never add them.
			return orig(self) && IsVariantEnabled(self.customName);
		}

		// Cache reflected stuff for speed
		private static readonly FieldInfo trialSelectionField = typeof(DLC4TrialSelector).GetField("_trialSelection", BindingFlags.NonPublic | BindingFlags.Instance);
		/// <summary>
		/// Reflection handles to the selector's private weighted selection and to CanAddTrial.
		/// CanAddTrial is bound as a predicate so a refill applies the same filters, including the
		/// detour above.
		/// </summary>
		private static readonly MethodInfo canAddTrialMethod = typeof(DLC4TrialSelector).GetMethod("CanAddTrial", BindingFlags.NonPublic | BindingFlags.Instance);

		// Force refill of trial pool if all are disabled using exhaust flag
		private void DLC4TrialSelector_RemoveTrialSceneFromCollectionServer(On.RoR2.DLC4TrialSelector.orig_RemoveTrialSceneFromCollectionServer orig, DLC4TrialSelector self, TrialController trialController)
		{
			orig(self, trialController);
			if (!NetworkServer.active || !Run.instance) return;

			foreach (var trialVariantEventRelay in trialController.trialVariants)
			{
				// For each variant that exhausts on success, its "<customName>_Exhausted" run flag
				// is cleared so the variant can be rolled again.
				if (trialVariantEventRelay.exhaustOnSuccess) Run.instance.ResetEventFlag(trialVariantEventRelay.customName + "_Exhausted");
			}

			// The pool is refilled only once no trial remains available.
			if (self.IsAnyTrialAvailableServer(null)) return;

			var selection = (WeightedSelection<SceneDef>)trialSelectionField.GetValue(self);
			var predicate = (Func<SceneDef, bool>)Delegate.CreateDelegate(typeof(Func<SceneDef, bool>), self, canAddTrialMethod);
			// The removed scenes are re-added from the full collection, filtered through
			// CanAddTrial, so disabled scenes stay out.
			self.trialsSceneCollection.AddToWeightedSelection(selection, predicate);
		}

		public void Awake()
		{
			// Logging is initialised before anything else in Awake runs.
			Log.Init(Logger);

			startingTimer = Config.Bind("Timer", "Initial time limit for trials", 210f,
				new ConfigDescription("Starting timer for N’kuhana Trials, in seconds. Vanilla is 210s (3:30)", new AcceptableValueRange<float>(0f, 2592000f)));
			timeAddedStage = Config.Bind("Timer", "Time added per stage cleared", 0f,
				new ConfigDescription("For each stage you clear, the timer increases by this value. Set it to 0 to disable", new AcceptableValueRange<float>(0f, 86400f)));
			timeAddedLoop = Config.Bind("Timer", "Time added per loop finished", 0f,
				new ConfigDescription("For each time you loop, the timer increases by this value. Set it to 0 to disable", new AcceptableValueRange<float>(0f, 86400f)));
			timeAddedBossRush = Config.Bind("Timer", "Time added for clearing boss rush", false,
				new ConfigDescription("Upon finishing Soulbound Threshold, leftover time from the boss rush portion is refunded to the timer.", null));

			enableCustomStartItems = Config.Bind("Trial Items", "Enable custom starting items per trial", false,
				new ConfigDescription("Allows for changing items that are temporarily given to the player for doing trial challenges. Strongly recommended to look at/edit the entry fields if you have a lot of item mods enabled.", null));
			enableDebuff = Config.Bind("Trial Items", "Enable Hexes per trial", false,
				new ConfigDescription("Gives temporary hexes to the player at the start of a trial.\n'Upgrade reward pool threshold' also works with this feature to increase number of hexes given on every x number of trials", null));

			trialRewardMode = Config.Bind("Trial Rewards", "Rewards given", TrialRewardVersion.Selector,
				new ConfigDescription("How items are given for trial completion.\nPickup: Take 1 item picked up in trial (Vanilla)\nRandom: A random item as if a chest\nSelector: Choice between 3 items, alike Void Potentials", null));
			// The slider's upper bound reuses itemsDisplay, so the range is 0 to 20.
			rewardMilestone = Config.Bind("Trial Rewards", "Upgrade reward pool threshold", 5,
				new ConfigDescription($"Upon clearing x number of trials, upgrades the rewards for random & selector modes. " + $"These rewards based on a Large Chest's item weights. Set 0 to disable this feature", new AcceptableValueRange<int>(0, itemsDisplay)));

			// Menu variants + defaults
			foreach (var (menuName, variants) in SceneVariants.Values)
			{
				// For each variant, two entries are bound: an on/off toggle in its menu's section
				// and an item string under "Trial Items". Variants missing from customStartItems
				// default to an empty string.
				foreach (var (customName, displayName) in variants)
				{
					// Holy solids list
					trialVariantToggle[customName] = Config.Bind(menuName, customName, true,
						$"Allows the '{displayName}' to appear");
					// Item configs + defaults
					trialStartItems[customName] = Config.Bind("Trial Items", customName, customStartItems.TryGetValue(customName, out var def) ? def : "",
						$"Ethereal items for use in the '{displayName}'.\n\n" + $"Formatted like so: ItemID:Count, ItemID:Count\nExample: SprintDamage, Hoof:5\n");
				}
			}

			// Configure the RiskOfOptions entries if its installed
			if (RiskOfOptionsCompat.Enabled)
			{
				RiskOfOptionsCompat.AddFloatField(startingTimer);
				RiskOfOptionsCompat.AddFloatField(timeAddedStage);
				RiskOfOptionsCompat.AddFloatField(timeAddedLoop);
				RiskOfOptionsCompat.AddCheckbox(timeAddedBossRush, requiresRestart: true);

				RiskOfOptionsCompat.AddCheckbox(enableCustomStartItems, requiresRestart: true);
				RiskOfOptionsCompat.AddCheckbox(enableDebuff, requiresRestart: false);

				RiskOfOptionsCompat.AddChoice(trialRewardMode);
				RiskOfOptionsCompat.AddIntSlider(rewardMilestone);

				foreach (var cfg in trialVariantToggle.Values) RiskOfOptionsCompat.AddCheckbox(cfg, requiresRestart: true);
				foreach (var cfg in trialStartItems.Values) RiskOfOptionsCompat.AddStringField(cfg);
			}

			// Hooks
			On.RoR2.Run.AdvanceStage += Run_AdvanceStage;
			On.RoR2.TrialVariantEventRelay.IsAvailableServer += TrialVariantEventRelay_IsAvailableServer;
			On.RoR2.DoomTimer.HideTimersServer += DoomTimer_HideTimersServer;
			On.RoR2.ChampRushMissionController.CompleteReaperFight += ChampRush_CompleteReaperFight;

			On.RoR2.UI.PickupPickerPanel.SetPickupOptions += PickupPickerPanel_SetPickupOptions;

			On.RoR2.TrialVariantEventRelay.OnVariantChosen += TrialVariantEventRelay_OnVariantChosen;
			On.RoR2.GrantItemsToTeam.GrantItemsServer += GrantItemsToTeam_GrantItemsServer;

			On.RoR2.ItemCatalog.SetItemDefs += ItemCatalog_SetItemDefs;
			On.RoR2.CreateItemPotentialFromPickedUpItems.PreparePickupSpawns += TrialReward_Prepare;
			On.RoR2.CreateItemPotentialFromPickedUpItems.SpawnDroplet += TrialReward_SpawnDroplet;

			TrialController.onInstanceDiscovered += OnTrialControllerDiscovered;
			// The completed-trial count restarts with each run, so milestones are counted per run.
			Run.onRunStartGlobal += _ => trialsCompleted = 0;

			On.RoR2.DLC4TrialSelector.Awake += DLC4TrialSelector_Awake;
			On.RoR2.DLC4TrialSelector.CanAddTrial += DLC4TrialSelector_CanAddTrial;
			On.RoR2.DLC4TrialSelector.RemoveTrialSceneFromCollectionServer += DLC4TrialSelector_RemoveTrialSceneFromCollectionServer;
		}

		private void DLC4TrialSelector_Awake(On.RoR2.DLC4TrialSelector.orig_Awake orig, DLC4TrialSelector self)
		{
			orig(self);
			// Later timer detours use this instance.
			activeTrialSelector = self;

			// Set custom timer right away, stops it from opening at 3:30 then possibly setting lower
			if (NetworkServer.active) self.SetRemainingTrialTimeServer(startingTimer.Value);
		}

		// Extend trial timer, needs to go before orig
		private void Run_AdvanceStage(On.RoR2.Run.orig_AdvanceStage orig, Run self, SceneDef nextScene)
		{
			// Counts are read before orig, and the growth in clear counts after orig shows whether
			// a stage or a loop was cleared. For example, clearing a stage that also finishes a
			// loop adds the stage bonus plus the loop bonus.
			int oldStages = self.stageClearCount;
			int oldLoops = self.loopClearCount;
			orig(self, nextScene);

			if (!NetworkServer.active || !activeTrialSelector) return;

			float bonus = 0f;
			if (self.stageClearCount > oldStages) bonus += timeAddedStage.Value;
			if (self.loopClearCount > oldLoops) bonus += timeAddedLoop.Value;
			if (bonus <= 0f) return;

			float remaining = activeTrialSelector.GetRemainingTrialTimeServer();
			// Timers that have expired or are not running are not extended.
			if (remaining <= 0f) return;
			activeTrialSelector.SetRemainingTrialTimeServer(remaining + bonus);
		}

		// Capture leftover timer value for boss rush
		private void DoomTimer_HideTimersServer(On.RoR2.DoomTimer.orig_HideTimersServer orig, DoomTimer self)
		{
			if (timeAddedBossRush.Value && NetworkServer.active)
			{
				// Read before orig, while the timer still holds its remaining time.
				var value = timeTilDoomsday.GetValue(self);
				if (value != null)
				{
					var time  = (Run.FixedTimeStamp)value;
					var pause = (Run.FixedTimeStamp)timePause.GetValue(self);
					// With no pause set, this uses the clamped time until failure. When paused, it
					// uses the time between the pause and the failure stamp, for example a failure
					// at 500 and a pause at 440 leave 60 seconds.
					float leftover = pause.isNegativeInfinity ? time.timeUntilClamped : time.t - pause.t;
					if (leftover > 0f) bossRushLeftoverTime = leftover;
				}
			}
			orig(self);
		}

		// Carry over leftover time
		private void ChampRush_CompleteReaperFight(On.RoR2.ChampRushMissionController.orig_CompleteReaperFight orig, ChampRushMissionController self)
		{
			orig(self);
			float leftover = bossRushLeftoverTime;
			// The capture is cleared before any checks, so a value is refunded at most once and
			// never carried into a later reaper fight.
			bossRushLeftoverTime = 0f;

			if (!timeAddedBossRush.Value || leftover <= 0f || !NetworkServer.active || !activeTrialSelector) return;
			float remaining = activeTrialSelector.GetRemainingTrialTimeServer();
			// The refund goes only to a trial timer that still has time left.
			if (remaining > 0f) activeTrialSelector.SetRemainingTrialTimeServer(remaining + leftover);
		}
	}
}
