using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ConfigurableTrialPlugin;
using ConfigurableTrialPlugin.Example;
using RiskOfOptions;
using RoR2;
using Xunit;

// The plug-in hooks static events in Awake, so the tests share one load, as the game loads it once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConfigurableTrialTests
{
	// Each test starts from the values loaded, on a new run, with empty inventories
	public abstract class PluginTest
	{
		protected static readonly Game game = Load();
		private static readonly (ConfigEntryBase entry, object value)[] loaded = ModSettingsManager.options.Select(o => (o.entry, o.entry.BoxedValue)).ToArray();

		// The cfg file is edited before load, as a user does
		private static Game Load()
		{
			Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
			File.WriteAllText(Path.Combine("BepInEx", "config", ConfigurableTrials.PluginGUID + ".cfg"), "[Timer]\nInitial time limit for trials = 150\n");
			return new Game();
		}

		protected PluginTest()
		{
			foreach (var (entry, value) in loaded) entry.BoxedValue = value;
			foreach (var grant in game.trials.SelectMany(t => t.trialVariants).Select(v => v.grantItemsToTeam).Where(g => g))
			{
				grant.playerControlledOnly = true;
				grant.isPickup = true;
			}
			game.StartRun();
			game.selector.Awake();
			game.player.inventory.rentedItems.Clear();
			game.ally.inventory.rentedItems.Clear();
			GlobalEventManager.pickupNotices.Clear();
		}

		protected static float RemainingTime => game.selector.GetRemainingTrialTimeServer();

		protected static ConfigEntry<T> Entry<T>(string key) => ModSettingsManager.options.Select(o => o.entry).OfType<ConfigEntry<T>>().Single(e => e.Key == key);

		protected static bool StartTrial(string variant) => game.StartTrial(game.FindVariant(variant));

		protected static void CompleteTrials(int count)
		{
			for (int i = 0; i < count; i++)
			{
				StartTrial("SpeedRunVariant_A");
				game.CompleteTrial();
			}
		}

		// A master's rented items, by name
		protected static string Rents(CharacterMaster master) => string.Join(", ", master.inventory.rentedItems.Select(r => $"{ItemCatalog.GetItemDef(r.Key).name} x{r.Value}").OrderBy(s => s));

		protected static ItemTier Tier(PickupIndex pickupIndex) => PickupCatalog.GetPickupDef(pickupIndex).itemTier;

		// The hexes the player gets at the start of each of that many trials
		protected static IEnumerable<int> HexRolls(int trials) => Enumerable.Range(0, trials).Select(_ =>
		{
			game.player.inventory.rentedItems.Clear();
			StartTrial("SpeedRunVariant_A");
			return game.player.inventory.rentedItems.Where(r => ItemCatalog.GetItemDef(r.Key).tier == ItemTier.AssignedAtStage).Sum(r => r.Value);
		}).ToList();

		// Whether three selector rewards offer any tier 1 item, as only a non-milestone roll does
		protected static bool RollsTier1() => Enumerable.Range(0, 3).SelectMany(_ => game.Reward().Single().pickerOptions.ToList()).Any(o => Tier(o.pickup.pickupIndex) == ItemTier.Tier1);
	}
}
