/*
 * Tests the rules under the jobs: parsing of item lists, how grants pick their recipients, the
 * thresholds of the picker layout, how milestones count completions, the Pickup reward mode,
 * guards on timer bonuses and when the pool refills. Each test edits ConfigurableTrials entries or
 * the fixture's objects and then checks one rule's edge cases together with the numbers that rule
 * produces.
 */
using System.Linq;
using ConfigurableTrialPlugin;
using ConfigurableTrialPlugin.Example;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ConfigurableTrialTests
{
	// The rules and branches that the jobs rest on
	public class RuleTests : PluginTest
	{
		[Fact]
		public void Item_lists_keep_only_known_items_with_valid_counts()
		{
			ConfigurableTrials.enableCustomStartItems.Value = true;
			// Expected outcome: the empty count gives 1 and the extra ":9" is ignored, giving
			// RechargeableJump x1 and GoldenGoose x2. A non-number, a zero or negative count, an
			// unknown name and the blank entry are each dropped.
			Entry<string>("SpeedRunVariant_B").Value = "RechargeableJump:, JetBoots:x, NoSuchItem:2, MintCondition:0, BloodTester:-1, ITEM_TSUNAMI_IONIC_COLA, , GoldenGoose:2:9";
			StartTrial("SpeedRunVariant_B");
			Assert.Equal("GoldenGoose x2, RechargeableJump x1", Rents(game.player));
		}

		[Fact]
		public void Grants_follow_the_team_the_switch_and_isPickup()
		{
			var grant = game.FindVariant("OpenTheChests").grantItemsToTeam;
			// Lifting the player-only limit lets the ally rent the items, and turning off isPickup
			// means no pickup notices are shown.
			grant.playerControlledOnly = false;
			grant.isPickup = false;
			ConfigurableTrials.enableCustomStartItems.Value = true;
			StartTrial("OpenTheChests");
			Assert.Equal("ITEM_HORSE_HOOF x1, SwiftSkateboard x1", Rents(game.ally));
			Assert.Empty(GlobalEventManager.pickupNotices);

			// Switch off: the variant's own items only, and nothing where it has none
			ConfigurableTrials.enableCustomStartItems.Value = false;
			game.player.inventory.rentedItems.Clear();
			StartTrial("OpenTheChests");
			StartTrial("SpeedRunVariant_A");
			Assert.Equal("SprintDamage x1", Rents(game.player));
		}

		[Fact]
		public void Layout_sets_columns_and_cells_only_for_large_rental_selectors()
		{
			Assert.Equal(6, Game.Picker(Game.RentalOptions(21), 580f).constraintCount);
			Assert.Equal(7, Game.Picker(Game.RentalOptions(25), 580f).constraintCount);

			// Cells below 48 px give way to fewer columns, never fewer than 5
			var floored = Game.Picker(Game.RentalOptions(29), 400f, 60f);
			Assert.Equal(7, floored.constraintCount);
			Assert.Equal(48.57f, floored.cellSize.x, 2);
			// In 250 px even 5 columns give cells below 48 px, yet the count stays at 5.
			Assert.Equal(5, Game.Picker(Game.RentalOptions(29), 250f, 40f).constraintCount);

			// Cells never grow, and a refilled panel is sized from its original cells
			Assert.Equal(96f, Game.Picker(Game.RentalOptions(21), 2000f).cellSize.x);
			var grid = Game.Picker(Game.RentalOptions(30), 580f);
			grid.GetComponentInParent<PickupPickerPanel>().SetPickupOptions(Game.RentalOptions(21));
			// 21 options give 6 columns: (580 − 5 × 10) / 6 ≈ 88.33, worked out from the original
			// 96 px cells and not from the 63.75 px cells left by the 30-option layout.
			Assert.Equal(88.33f, grid.cellSize.x, 2);

			// Another picker, or one with an item that is not for rent, keeps its grid
			var mixed = Game.RentalOptions(30);
			mixed[0] = Game.Option(ItemCatalog.FindItemIndex("HexOfFrailty"));
			foreach (var kept in new[] { Game.Picker(Game.RentalOptions(30), 580f, pickerName: "CommandCubePicker"), Game.Picker(mixed, 580f) })
			{
				Assert.Equal((GridLayoutGroup.Constraint.Flexible, 96f), (kept.constraint, kept.cellSize.x));
				Assert.True(kept.GetComponentInParent<ScrollRect>().verticalScrollbar);
			}
		}

		[Fact]
		public void Milestones_use_completions_and_0_turns_them_off()
		{
			ConfigurableTrials.rewardMilestone.Value = 2;
			ConfigurableTrials.enableDebuff.Value = true;
			CompleteTrials(1);
			// Hexes count the trial about to start, rewards the trials won
			Assert.All(HexRolls(4), count => Assert.InRange(count, 3, 5));
			// The reward still counts only the one trial won, which is below 2, so tier 1 can
			// still roll.
			Assert.True(RollsTier1());

			CompleteTrials(1);
			Assert.False(RollsTier1());

			// 0 turns milestones off
			ConfigurableTrials.rewardMilestone.Value = 0;
			Assert.True(RollsTier1());
			Assert.All(HexRolls(4), count => Assert.InRange(count, 1, 3));
		}

		[Fact]
		public void Pickup_mode_leaves_the_vanilla_reward()
		{
			ConfigurableTrials.trialRewardMode.Value = ConfigurableTrials.TrialRewardVersion.Pickup;
			// Nothing was picked up, so no droplet is given.
			Assert.Empty(game.Reward());
			var droplet = Assert.Single(game.Reward("MintCondition"));
			Assert.Equal(PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex("MintCondition")), droplet.pickerOptions.Single().pickup.pickupIndex);
		}

		[Fact]
		public void Timer_bonuses_skip_a_stopped_timer_and_refund_boss_rush_once()
		{
			ConfigurableTrials.timeAddedStage.Value = 10f;
			ConfigurableTrials.timeAddedBossRush.Value = true;
			game.selector.SetRemainingTrialTimeServer(0f);
			game.run.AdvanceStage(null);
			Game.BossRush(60f, null);
			// Neither the stage bonus nor the boss rush refund brings back a timer that has
			// reached 0.
			Assert.Equal(0f, RemainingTime);

			// Paused: what was left when it paused
			game.selector.SetRemainingTrialTimeServer(100f);
			Game.BossRush(90f, 30f);
			new GameObject("ChampRushMissionController").AddComponent<ChampRushMissionController>().CompleteReaperFight();
			// 160 − 100 = 60, a single refund: completing the reaper fight afterwards adds nothing
			// more.
			Assert.Equal(160f, RemainingTime);
		}

		[Fact]
		public void Pool_refills_only_when_empty_and_without_scenes_toggled_off()
		{
			foreach (string variant in Game.Scenes[2].variants) Entry<bool>(variant).Value = false;
			StartTrial("BreakTheTargets");
			game.CompleteTrial();
			// The scene whose variants are all off is left out of the refill; the names are sorted
			// because the refill order can vary.
			Assert.Equal(new[] { "soul1", "surv2" }, Game.Selection(game.selector).OrderBy(s => s));

			StartTrial("SpeedRunVariant_A");
			game.CompleteTrial();
			game.selector.RemoveTrialSceneFromCollectionServer(game.trials[2]);
			// The pool still holds scenes when one is removed, so it is not refilled, and the
			// removed scene stays out.
			Assert.Equal(new[] { "sad1", "soul1" }, Game.Selection(game.selector));
		}
	}
}
