/*
 * Sets up a small game world for the plug-in and makes the game calls that the plug-in hooks. The
 * constructor works in a fixed order: it registers the plug-in and runs its Awake, fills the item
 * tiers and the catalog, starts a run, makes the masters, and last lets the trial selector fill
 * its selection from one TrialController per scene. The plug-in therefore finishes Awake before
 * any of those game calls run. StartTrial and CompleteTrial share currentTrial and currentVariant,
 * so CompleteTrial needs a StartTrial that succeeded first. Reward, Picker and BossRush each build
 * fresh objects and call the hooked methods on them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ConfigurableTrialPlugin.Example
{
	// The game's part: its load and content, and its calls into the hooked methods, for the example and the tests
	public class Game
	{
		// The trial scenes and their variants
		public static readonly (string scene, string[] variants)[] Scenes =
		{
			("sad1", new[] { "MakingMoneyAndDollars", "BreakTheTargets", "OpenTheChests" }),
			("soul1", new[] { "SpeedRunVariant_A", "SpeedRunVariant_B", "SpeedRunVariant_C" }),
			("surv2", new[] { "UmbraVariant", "ProcCityVariant", "MonstersOffMapVariant" }),
		};

		// Tiers that mods add, past the game's own
		private const ItemTier VoidLunarTier = (ItemTier)20;
		private const ItemTier OtherModdedTier = (ItemTier)21;

		public readonly ConfigurableTrials plugin;
		public readonly CharacterMaster player;
		public readonly CharacterMaster ally;
		public readonly DLC4TrialSelector selector;
		public readonly List<TrialController> trials = new();
		public Run run;
		/// <summary>
		/// Set only by a StartTrial that returns true, and never cleared. Until then both are null,
		/// and CompleteTrial would throw on currentVariant.
		/// </summary>
		public TrialController currentTrial;
		public TrialVariantEventRelay currentVariant;

		public Game()
		{
			// Set first, so any check of NetworkServer.active made while the plug-in loads sees
			// this process as the server.
			NetworkServer.active = true;
			// With the options mod's GUID registered, a lookup in Chainloader.PluginInfos finds
			// it, as when both mods are installed.
			Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
			Chainloader.PluginInfos[ConfigurableTrials.PluginGUID] = new PluginInfo();
			// BaseUnityPlugin's constructor opens BepInEx/config/<GUID>.cfg under the working
			// directory, so values saved by an earlier process are read back in.
			plugin = new GameObject(ConfigurableTrials.PluginName).AddComponent<ConfigurableTrials>();
			plugin.Awake();

			// Only these two tiers get an ItemTierDef, so GetItemTierDef returns null for the
			// game's own tiers, such as Tier1.
			ItemTierCatalog.itemTierDefs.Add(new ItemTierDef { name = "VoidLunarTierDef", tier = VoidLunarTier });
			ItemTierCatalog.itemTierDefs.Add(new ItemTierDef { name = "OtherModdedTierDef", tier = OtherModdedTier });
			// Must come before StartRun, which builds the drop lists from the catalog, and before
			// the variants below, which look up SprintDamage by name. Indexes follow the list
			// order, so SprintDamage is 3.
			ItemCatalog.SetItemDefs(Items());
			StartRun();
			player = Master("Player", true);
			ally = Master("Ally", false);

			selector = new GameObject("DLC4TrialSelector").AddComponent<DLC4TrialSelector>();
			selector.trialsSceneCollection = new SceneCollection { sceneDefs = Scenes.Select(s => new SceneDef { name = s.scene, cachedName = s.scene }).ToArray() };
			foreach (var sceneDef in selector.trialsSceneCollection.sceneDefs)
			{
				var trial = new GameObject(sceneDef.cachedName).AddComponent<TrialController>();
				trial.sceneDef = sceneDef;
				// Only the sad1 variants grant items. Each scene's variants are looked up by its
				// cachedName.
				trial.trialVariants = Scenes.First(s => s.scene == sceneDef.cachedName).variants.Select(v => Variant(v, sceneDef.cachedName == "sad1")).ToArray();
				trials.Add(trial);
			}
			// Called last, so the run, the catalog and the trial controllers all exist when the
			// selection is filled.
			selector.Awake();
		}

		// Items of several tiers named as in the default item lists, hexes, and fillers
		private static ItemDef[] Items()
		{
			// This expansion is never added to run.enabledExpansions, so IsExpansionEnabled
			// reports false for the cola that requires it.
			var disabledExpansion = new ExpansionDef { name = "DisabledExpansion" };
			var items = new List<ItemDef>
			{
				Item("GoldenGoose", ItemTier.Tier1),
				Item("RechargeableJump", ItemTier.Tier1),
				Item("ITEM_HORSE_HOOF", ItemTier.Tier1),
				Item("SprintDamage", ItemTier.Tier1),
				Item("MinersHelmet", ItemTier.Tier2),
				Item("JetBoots", ItemTier.Tier2),
				Item("MintCondition", ItemTier.Tier2),
				Item("BloodTester", ItemTier.Tier3),
				Item("SwiftSkateboard", ItemTier.Tier3),
				Item("GuardingAmulet", ItemTier.Lunar),
				Item("DroidHead", ItemTier.Boss),
				Item("LITLegacyREPULSIONARMOR", VoidLunarTier),
				Item("OtherModdedItem", OtherModdedTier),
				new() { name = "ITEM_TSUNAMI_IONIC_COLA", tier = ItemTier.Tier2, requiredExpansion = disabledExpansion },
				new() { name = "HiddenCounter", tier = ItemTier.Tier1, hidden = true },
				new() { name = "ConsumedWatch", tier = ItemTier.Tier1, isConsumed = true },
				new() { name = "BoundCharm", tier = ItemTier.Tier1, canRemove = false },
				Item("HexOfFrailty", ItemTier.AssignedAtStage),
				Item("HexOfSloth", ItemTier.AssignedAtStage),
				new() { name = "HexOfGreed", tier = ItemTier.AssignedAtStage, tags = new[] { ItemTag.RandomlyAppliesBuff } },
			};
			// The fillers take indexes 20 to 34, after the 20 named items. i % 3 gives five
			// fillers each of Tier1, Tier2 and Tier3: for example, Filler1 is Tier2, Filler2 is
			// Tier3 and Filler3 is Tier1.
			for (int i = 1; i <= 15; i++) items.Add(new ItemDef { name = "Filler" + i, tier = (ItemTier)(i % 3) });
			return items.ToArray();
		}

		private static ItemDef Item(string name, ItemTier tier) => new() { name = name, tier = tier };

		/// <summary>
		/// Both masters are on the player team. The ally has no body and no
		/// PlayerCharacterMasterController, so a grant with playerControlledOnly skips it.
		/// </summary>
		private static CharacterMaster Master(string name, bool isPlayer)
		{
			var gameObject = new GameObject(name);
			var master = gameObject.AddComponent<CharacterMaster>();
			master.teamIndex = TeamIndex.Player;
			master.inventory = gameObject.AddComponent<Inventory>();
			if (isPlayer)
			{
				master.playerCharacterMasterController = gameObject.AddComponent<PlayerCharacterMasterController>();
				master.body = new GameObject(name + "Body").AddComponent<CharacterBody>();
			}
			return master;
		}

		// The variants of sad1 give their reward items through a GrantItemsToTeam
		private static TrialVariantEventRelay Variant(string customName, bool grantsItems)
		{
			var gameObject = new GameObject(customName);
			var variant = gameObject.AddComponent<TrialVariantEventRelay>();
			variant.customName = customName;
			variant.exhaustOnSuccess = true;
			if (grantsItems)
			{
				variant.grantItemsToTeam = gameObject.AddComponent<GrantItemsToTeam>();
				variant.grantItemsToTeam.affectedTeam = TeamIndex.Player;
				variant.grantItemsToTeam.playerControlledOnly = true;
				variant.grantItemsToTeam.isPickup = true;
				variant.grantItemsToTeam.items = new[] { ItemCatalog.FindItemIndex("SprintDamage") };
			}
			return variant;
		}

		public void StartRun()
		{
			// Each call makes a new Run that becomes Run.instance, so flags set on the old run,
			// such as exhausted variants, stop counting. The selector and the trials are kept as
			// they are.
			run = new GameObject("Run").AddComponent<Run>();
			run.seed = 77;
			run.Start();
		}

		public TrialVariantEventRelay FindVariant(string customName) => trials.SelectMany(t => t.trialVariants).FirstOrDefault(v => v.customName == customName);

		// The trial of that variant starts; false when the variant is not available
		public bool StartTrial(TrialVariantEventRelay variant)
		{
			var trial = trials.First(t => t.trialVariants.Contains(variant));
			// The trial is announced as if its scene had loaded before availability is checked, so
			// this happens even when false is returned.
			trial.OnEnable();
			if (!variant.IsAvailableServer()) return false;
			currentTrial = trial;
			currentVariant = variant;
			// The state change raises onTrialStateChangeGlobal before OnVariantChosen runs. For
			// sad1, OnVariantChosen then grants SprintDamage to the player.
			trial.trialState = TrialController.TrialControllerState.InTrial;
			variant.OnVariantChosen();
			return true;
		}

		// The current trial is won
		public void CompleteTrial()
		{
			// The flag is set before the state change and the removal, so handlers of either
			// already find the variant exhausted.
			if (currentVariant.exhaustOnSuccess) run.SetEventFlag(currentVariant.customName + "_Exhausted");
			currentTrial.trialState = TrialController.TrialControllerState.InTrialComplete;
			selector.RemoveTrialSceneFromCollectionServer(currentTrial);
		}

		public static IEnumerable<string> Selection(DLC4TrialSelector trialSelector)
		{
			// Reads the selector's private selection by reflection. Scene names come out in the
			// order they were added.
			var field = typeof(DLC4TrialSelector).GetField("_trialSelection", BindingFlags.NonPublic | BindingFlags.Instance);
			return ((WeightedSelection<SceneDef>)field.GetValue(trialSelector)).choices.Select(s => s.cachedName);
		}

		// A trial reward dropper with those items picked up: the droplets it makes
		public List<GenericPickupController.CreatePickupInfo> Reward(params string[] pickedUp)
		{
			var dropper = new GameObject("TrialRewardDropper").AddComponent<CreateItemPotentialFromPickedUpItems>();
			dropper.pickupPrefab = new GameObject("TrialPotentialBlessing");
			// Names not in the catalog give ItemIndex.None and are dropped. Each remaining name
			// becomes its item's pickup index.
			dropper.pickedUpItems.AddRange(pickedUp.Select(ItemCatalog.FindItemIndex).Where(i => i != ItemIndex.None).Select(PickupCatalog.FindPickupIndex));
			// The list is shared and static: it is cleared here and then returned itself, so a
			// later Reward call empties the list an earlier call returned.
			PickupDropletController.droplets.Clear();
			if (dropper.PreparePickupSpawns()) dropper.SpawnDroplet(new Vector3 { y = 20f });
			return PickupDropletController.droplets;
		}

		public static IEnumerable<ItemIndex> RentalItems => ItemCatalog.allItems.Where(i => ItemCatalog.GetItemDef(i).tags.Contains(ItemTag.RandomlyAppliesBuff));

		// That many options, going round the items marked rental
		public static PickupPickerController.Option[] RentalOptions(int count)
		{
			var rentals = RentalItems.ToList();
			// Options cycle through the rental items by index modulo their count. With HexOfGreed
			// as the only rental item, RentalOptions(3) gives three HexOfGreed options. With no
			// rental item and a count above 0, the modulo divides by zero.
			return Enumerable.Range(0, count).Select(i => Option(rentals[i % rentals.Count])).ToArray();
		}

		public static PickupPickerController.Option Option(ItemIndex item) => new() { available = true, pickup = new UniquePickup(PickupCatalog.FindPickupIndex(item)) };

		// A picker panel over a scroll view with a scrollbar and a viewport that wide, given those options: its grid
		public static GridLayoutGroup Picker(PickupPickerController.Option[] options, float width, float cellSize = 96f, string pickerName = "TrialPotentialInitialPickup(Clone)")
		{
			// Builds the hierarchy PickupPickerPanel > ScrollView > (Scrollbar, Viewport > Grid).
			// The viewport is as wide as the width argument and 400 high.
			var panel = new GameObject("PickupPickerPanel", typeof(RectTransform)).AddComponent<PickupPickerPanel>();
			panel.pickerController = new GameObject(pickerName).AddComponent<PickupPickerController>();
			var scroll = Child<ScrollRect>("ScrollView", panel.transform);
			scroll.verticalScrollbar = Child<Scrollbar>("Scrollbar", scroll.transform);
			scroll.viewport = Child<RectMask2D>("Viewport", scroll.transform).rectTransform;
			scroll.viewport.rect = new Rect { width = width, height = 400f };
			var grid = Child<GridLayoutGroup>("Grid", scroll.viewport);
			grid.cellSize = new Vector2(cellSize, cellSize);
			grid.spacing = new Vector2(10f, 10f);
			// Options are set last, so a hook on SetPickupOptions finds the whole hierarchy with
			// its sizes already set.
			panel.SetPickupOptions(options);
			return grid;
		}

		private static T Child<T>(string name, Transform parent) where T : Component, new()
		{
			var gameObject = new GameObject(name, typeof(RectTransform));
			gameObject.transform.SetParent(parent);
			return gameObject.AddComponent<T>();
		}

		// A doom timer with that much left, or paused at that run time, is hidden; then the reaper fight completes
		public static void BossRush(float seconds, float? pausedAt)
		{
			var doomTimer = new GameObject("DoomTimer").AddComponent<DoomTimer>();
			// The failure time is the run's fixedTime plus seconds, and StartTimer clears any
			// pause. PauseTimer then fixes the pause at the given run time.
			doomTimer.StartTimer(seconds);
			if (pausedAt.HasValue) doomTimer.PauseTimer(pausedAt.Value);
			doomTimer.HideTimersServer();
			new GameObject("ChampRushMissionController").AddComponent<ChampRushMissionController>().CompleteReaperFight();
		}
	}
}
