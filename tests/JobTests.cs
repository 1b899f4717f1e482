/*
 * Checks each job of the plug-in by driving the game objects and entry points where the game would
 * reach it: config binding and the settings menu, the trial timer, item marking, the rental picker
 * layout, start items and hexes, completion counting, rewards and the variant pool. Each test sets
 * entries on ConfigurableTrials, calls into the fixture that PluginTest supplies (game and the
 * static Game helpers), then asserts on what a player or the config file would see. The expected
 * numbers assume every test starts from the default settings, such as the 150 second timer.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ConfigurableTrialPlugin;
using ConfigurableTrialPlugin.Example;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ConfigurableTrialTests
{
	// One test for each job of the plug-in, started where the game starts it
	public class JobTests : PluginTest
	{
		[Fact]
		public void Settings_are_bound_with_defaults_and_the_edited_value_is_used()
		{
			string file = File.ReadAllText(game.plugin.Config.ConfigFilePath);
			Assert.Equal(150f, ConfigurableTrials.startingTimer.Value);
			// The split cuts the file at each line that opens with a section header, and Skip(1)
			// drops the text before the first one. Each remaining section then counts its lines
			// that are not comments and contain " = ". That gives six sections holding 4 + 11 + 2
			// + 3 + 3 + 3 = 26 settings, which is the same 26 that the settings menu test expects.
			Assert.Equal(new[] { 4, 11, 2, 3, 3, 3 }, Regex.Split(file, @"^\[", RegexOptions.Multiline).Skip(1).Select(s => Regex.Matches(s, "^[^#\n].* = ", RegexOptions.Multiline).Count));
			Assert.Contains("Initial time limit for trials = 150\n", file);
			Assert.Contains("Rewards given = Selector\n", file);
			Assert.Contains("[Winnowing of Survival]\n", file);
			Assert.Contains("OpenTheChests = SwiftSkateboard, ITEM_TSUNAMI_IONIC_COLA, ITEM_HORSE_HOOF\n", file);
		}

		[Fact]
		public void Settings_menu_gets_each_entry_as_its_option()
		{
			var options = ModSettingsManager.options.ToDictionary(o => o.entry);
			// Keyed by entry, so a config entry that got two options would throw on the duplicate
			// key here.
			Assert.Equal(26, options.Count);
			Assert.True(((CheckBoxConfig)options[ConfigurableTrials.enableCustomStartItems].config).restartRequired);
			Assert.False(((CheckBoxConfig)options[ConfigurableTrials.enableDebuff].config).restartRequired);
			Assert.IsType<ChoiceOption>(options[ConfigurableTrials.trialRewardMode]);
			var slider = (IntSliderConfig)options[ConfigurableTrials.rewardMilestone].config;
			Assert.Equal((0, 20), (slider.min, slider.max));
			// 3 float fields, 12 check boxes and 9 text fields, plus the one choice and the one
			// int slider above, make up all 26 options; 11 of the 12 check boxes need a restart.
			Assert.Equal((3, 12, 11, 9), (options.Values.OfType<FloatFieldOption>().Count(), options.Values.OfType<CheckBoxOption>().Count(), options.Values.Count(o => o.config is CheckBoxConfig { restartRequired: true }), options.Values.OfType<StringInputFieldOption>().Count()));
		}

		[Fact]
		public void Selector_opens_with_the_initial_time_limit()
		{
			ConfigurableTrials.startingTimer.Value = 95f;
			// Awake is called again after the edit because the selector takes its opening time
			// from the setting when it wakes.
			game.selector.Awake();
			Assert.Equal(95f, RemainingTime);
		}

		[Fact]
		public void Stage_and_loop_clears_add_time()
		{
			ConfigurableTrials.timeAddedStage.Value = 10f;
			ConfigurableTrials.timeAddedLoop.Value = 100f;
			for (int i = 0; i < 5; i++) game.run.AdvanceStage(null);
			// 150 + 5 × 10 + 100 = 300: every stage adds its bonus, and within these five advances
			// the loop bonus is added exactly once.
			Assert.Equal(150f + 5 * 10f + 100f, RemainingTime);
		}

		[Fact]
		public void Boss_rush_leftover_is_refunded()
		{
			ConfigurableTrials.timeAddedBossRush.Value = true;
			Game.BossRush(60f, null);
			// 150 at the start plus the 60 seconds left over from the boss rush.
			Assert.Equal(210f, RemainingTime);
		}

		[Fact]
		public void Removable_items_of_rental_tiers_are_marked()
		{
			static bool Marked(string name) => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name)).tags.Contains(ItemTag.RandomlyAppliesBuff);
			Assert.All(new[] { "GoldenGoose", "JetBoots", "GuardingAmulet", "DroidHead", "LITLegacyREPULSIONARMOR" }, name => Assert.True(Marked(name), name));
			// Counters, consumed items, the hexes and an unrelated modded item must stay untagged,
			// so marking cannot be done by item tier alone.
			Assert.All(new[] { "HiddenCounter", "ConsumedWatch", "BoundCharm", "OtherModdedItem", "HexOfFrailty", "HexOfGreed" }, name => Assert.False(Marked(name), name));
		}

		[Fact]
		public void Large_rental_selector_gets_more_smaller_columns_and_no_scrollbar()
		{
			// With 30 options in a 580 px wide panel the grid switches to 8 fixed columns. 8 ×
			// 63.75 + 7 × 10 = 580, so the expected cells fill the width when 10 px gaps are
			// allowed for.
			var grid = Game.Picker(Game.RentalOptions(30), 580f);
			Assert.Equal((GridLayoutGroup.Constraint.FixedColumnCount, 8), (grid.constraint, grid.constraintCount));
			Assert.Equal(63.75f, grid.cellSize.x, 2);
			Assert.Equal(63.75f, grid.cellSize.y, 2);
			// Passes only if no active Scrollbar is left under the picker's ScrollRect, since the
			// lookup gives null and null converts to false.
			Assert.False(grid.GetComponentInParent<ScrollRect>().GetComponentInChildren<Scrollbar>(false));
		}

		[Fact]
		public void Start_items_are_rented_once_to_each_player()
		{
			ConfigurableTrials.enableCustomStartItems.Value = true;
			Assert.True(StartTrial("SpeedRunVariant_A"));
			Assert.Equal("JetBoots x1, RechargeableJump x1", Rents(game.player));
			// Exactly one pickup notice for each of the two rented items, shown on the player's
			// body.
			Assert.Equal(2, GlobalEventManager.pickupNotices.Count(n => n.body == game.player.GetBody()));

			// Through the variant's GrantItemsToTeam, in place of its own items
			game.player.inventory.rentedItems.Clear();
			Assert.True(StartTrial("OpenTheChests"));
			// ITEM_TSUNAMI_IONIC_COLA from the default list is not rented, so only two of the
			// three names resolve to items.
			Assert.Equal("ITEM_HORSE_HOOF x1, SwiftSkateboard x1", Rents(game.player));
			// The ally gets nothing while the grant is limited to player-controlled bodies;
			// RuleTests turns that limit off to reach the ally.
			Assert.Equal("", Rents(game.ally));
		}

		[Fact]
		public void Players_get_one_to_three_hexes()
		{
			ConfigurableTrials.enableDebuff.Value = true;
			// Three rolls, each between one and three hexes.
			Assert.All(HexRolls(3), count => Assert.InRange(count, 1, 3));
			Assert.Equal("", Rents(game.ally));
		}

		[Fact]
		public void Completions_count_once_per_trial_and_reset_with_a_run()
		{
			// Reads the private static counter by reflection, so renaming trialsCompleted breaks
			// this test.
			static int Completions() => (int)typeof(ConfigurableTrials).GetField("trialsCompleted", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			// Each start finds the trial again, and the last says it is complete twice
			CompleteTrials(2);
			game.currentTrial.trialState = TrialController.TrialControllerState.InTrialComplete;
			// 2, not 3: setting the completed state again on a trial that is already counted adds
			// nothing.
			Assert.Equal(2, Completions());
			game.StartRun();
			Assert.Equal(0, Completions());
		}

		[Fact]
		public void Trial_reward_follows_its_mode()
		{
			// Random: one droplet of a rolled item, though nothing was picked up
			ConfigurableTrials.trialRewardMode.Value = ConfigurableTrials.TrialRewardVersion.Random;
			var droplet = Assert.Single(game.Reward());
			Assert.Null(droplet.pickerOptions);
			// The dropped pickup must resolve to a real item, not to ItemIndex.None.
			Assert.NotEqual(ItemIndex.None, PickupCatalog.GetPickupDef(droplet.pickup.pickupIndex).itemIndex);

			// Selector: 3 distinct items shown as their highest tier; a milestone rolls from tiers 2 and 3
			ConfigurableTrials.trialRewardMode.Value = ConfigurableTrials.TrialRewardVersion.Selector;
			ConfigurableTrials.rewardMilestone.Value = 1;
			// One completion reaches the milestone of 1, so these rolls come from tiers 2 and 3
			// only.
			CompleteTrials(1);
			// Repeated five times because the choices are random, and a single roll could pass by
			// chance.
			for (int i = 0; i < 5; i++)
			{
				droplet = Assert.Single(game.Reward());
				var tiers = droplet.pickerOptions.Select(o => Tier(o.pickup.pickupIndex)).ToList();
				Assert.Equal(3, droplet.pickerOptions.Select(o => o.pickup.pickupIndex).Distinct().Count());
				Assert.All(tiers, tier => Assert.InRange(tier, ItemTier.Tier2, ItemTier.Tier3));
				// The droplet itself is the pickup of the highest tier among its three options.
				Assert.Equal(PickupCatalog.FindPickupIndex(tiers.Max()), droplet.pickup.pickupIndex);
				Assert.Equal("TrialPotentialBlessing", droplet.prefabOverride.name);
			}
		}

		[Fact]
		public void Toggled_off_variants_never_roll()
		{
			Entry<bool>("SpeedRunVariant_A").Value = false;
			Assert.False(StartTrial("SpeedRunVariant_A"));
			Assert.True(StartTrial("SpeedRunVariant_B"));

			Entry<bool>("SpeedRunVariant_B").Value = false;
			Entry<bool>("SpeedRunVariant_C").Value = false;
			// A new selector is built after the toggles, because the pool is put together in
			// Awake.
			var selector = new GameObject("DLC4TrialSelector").AddComponent<DLC4TrialSelector>();
			selector.trialsSceneCollection = game.selector.trialsSceneCollection;
			selector.Awake();
			// With every SpeedRun variant off, the scene that holds them drops out of the pool
			// entirely.
			Assert.Equal(new[] { "sad1", "surv2" }, Game.Selection(selector));
		}

		[Fact]
		public void Won_trial_is_reset_and_an_empty_pool_refilled()
		{
			foreach (string variant in new[] { "BreakTheTargets", "SpeedRunVariant_A", "UmbraVariant" })
			{
				Assert.True(StartTrial(variant));
				game.CompleteTrial();
			}
			// Winning the three variants empties the pool, which is then refilled, so the won
			// UmbraVariant can be offered again.
			Assert.True(game.FindVariant("UmbraVariant").IsAvailableServer());
			Assert.Equal(new[] { "sad1", "soul1", "surv2" }, Game.Selection(game.selector));
		}
	}
}
