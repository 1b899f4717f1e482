/*
 * Builds the Game and prints each settings option with its section, key and range or restart note,
 * then the rental items, the trial selection and the remaining trial time. After that it loops
 * over input lines. The commands are stage, trial <variant>, complete, reward <items…>, picker
 * <count> <width>, bossrush <seconds> [paused <at>] and run. Each line is echoed before its
 * output.
 */
using System;
using System.Linq;
using ConfigurableTrialPlugin.Example;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RoR2;
using UnityEngine.UI;

// Loads the plug-in as the game does, then runs the commands read from standard input, one a line
var game = new Game();
foreach (var option in ModSettingsManager.options)
{
	// Options built without a config, such as float fields, fall to the last arm, because the
	// discard pattern also matches null.
	string config = option.config switch
	{
		CheckBoxConfig checkBox => checkBox.restartRequired ? " (restart required)" : "",
		IntSliderConfig slider => $" ({slider.min} to {slider.max})",
		_ => "",
	};
	Console.WriteLine($"option: {option.GetType().Name} [{option.entry.Section}] {option.entry.Key}{config}");
}
Console.WriteLine("rental items: " + string.Join(", ", Game.RentalItems.Select(ItemName)));
PrintSelection();
PrintTime();

string line;
while ((line = Console.ReadLine()) != null)
{
	string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	// Blank lines are skipped and not echoed.
	if (words.Length == 0) continue;
	Console.WriteLine("> " + line);
	// Only parse failures and missing arguments are reported: "picker three 300" prints bad
	// arguments. Any other exception ends the program.
	try
	{
		Run(words);
	}
	catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
	{
		Console.WriteLine("bad arguments: " + line);
	}
}

void Run(string[] words)
{
	switch (words[0])
	{
		case "stage":
			game.run.AdvanceStage(null);
			Console.WriteLine($"stages cleared {game.run.stageClearCount}, loops {game.run.loopClearCount}");
			PrintTime();
			break;
		case "trial":
			var variant = game.FindVariant(words[1]);
			// Cleared first, so only notices from this trial are printed.
			GlobalEventManager.pickupNotices.Clear();
			if (!variant) Console.WriteLine("unknown variant: " + words[1]);
			else if (!game.StartTrial(variant)) Console.WriteLine(words[1] + " is not available");
			else
			{
				// Every master is listed, the ally with an empty list. Rented items add up across
				// trials, because nothing clears an inventory.
				foreach (var master in CharacterMaster.readOnlyInstancesList)
				{
					Console.WriteLine($"{master.name} rents: " + string.Join(", ", master.inventory.rentedItems.Select(r => $"{ItemName(r.Key)} x{r.Value}")));
				}
				foreach (var (body, pickupIndex, count) in GlobalEventManager.pickupNotices) Console.WriteLine($"notice: {body.name} picked up {PickupName(pickupIndex)} x{count}");
			}
			break;
		case "complete":
			// Without a started trial, only the selection is printed.
			if (!game.currentTrial) Console.WriteLine("no trial has started");
			else game.CompleteTrial();
			PrintSelection();
			break;
		case "reward":
			var droplets = game.Reward(words.Skip(1).ToArray());
			if (droplets.Count == 0) Console.WriteLine("no droplet");
			foreach (var droplet in droplets)
			{
				string options = droplet.pickerOptions == null ? "" : ", options: " + string.Join(", ", droplet.pickerOptions.Select(o => PickupName(o.pickup.pickupIndex)));
				Console.WriteLine("droplet: " + PickupName(droplet.pickup.pickupIndex) + options);
			}
			break;
		case "picker":
			var grid = Game.Picker(Game.RentalOptions(int.Parse(words[1])), float.Parse(words[2]));
			// With includeInactive false, an inactive scrollbar is not found and counts as hidden.
			bool scrollbarShown = grid.GetComponentInParent<ScrollRect>().GetComponentInChildren<Scrollbar>(false);
			Console.WriteLine($"columns {(grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount ? grid.constraintCount : "flexible")}, cell {grid.cellSize.x:0.##}x{grid.cellSize.y:0.##}, scrollbar {(scrollbarShown ? "shown" : "hidden")}");
			break;
		case "bossrush":
			// A pause needs both the word paused and a time. "bossrush 30 paused" leaves the timer
			// running, while "bossrush 30 paused 12" pauses it at run time 12.
			Game.BossRush(float.Parse(words[1]), words.Length > 3 && words[2] == "paused" ? float.Parse(words[3]) : null);
			PrintTime();
			break;
		case "run":
			// Only the Run is replaced, so scenes already removed from the selection stay removed.
			game.StartRun();
			Console.WriteLine("a new run has started");
			break;
		default:
			Console.WriteLine("unknown command: " + words[0]);
			break;
	}
}

void PrintSelection() => Console.WriteLine("selection: " + string.Join(", ", Game.Selection(game.selector)));

void PrintTime() => Console.WriteLine($"remaining trial time: {game.selector.GetRemainingTrialTimeServer()}");

static string ItemName(ItemIndex item) => ItemCatalog.GetItemDef(item).name;

static string PickupName(PickupIndex pickupIndex)
{
	var def = PickupCatalog.GetPickupDef(pickupIndex);
	// Tier pickups carry no item, so they print by tier, as in "Tier1 tier".
	return def.itemIndex == ItemIndex.None ? def.itemTier + " tier" : ItemName(def.itemIndex);
}
