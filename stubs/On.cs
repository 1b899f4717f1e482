// Stand-in of the game's generated hook assembly (On.RoR2, On.RoR2.UI), written from the plug-in's calls:
// the game's own method runs its vanilla body through Invoke<Method>, which hands it to the hook when one is
// subscribed, and runs it as it is when none is.
using R = RoR2;

namespace On.RoR2
{
	public static class Run
	{
		public delegate void orig_AdvanceStage(R.Run self, R.SceneDef nextScene);
		public delegate void hook_AdvanceStage(orig_AdvanceStage orig, R.Run self, R.SceneDef nextScene);
		public static event hook_AdvanceStage AdvanceStage;
		/// <summary>
		/// When several hooks are subscribed, each is invoked in turn with the vanilla body as
		/// orig, so the body can run once per hook. MonoMod instead chains them, each hook's orig
		/// calling the next, so the body runs once.
		/// </summary>
		internal static void InvokeAdvanceStage(orig_AdvanceStage orig, R.Run self, R.SceneDef nextScene) => (AdvanceStage ?? ((o, s, n) => o(s, n)))(orig, self, nextScene);
	}

	public static class TrialVariantEventRelay
	{
		public delegate bool orig_IsAvailableServer(R.TrialVariantEventRelay self);
		public delegate bool hook_IsAvailableServer(orig_IsAvailableServer orig, R.TrialVariantEventRelay self);
		public static event hook_IsAvailableServer IsAvailableServer;
		/// <summary>
		/// For methods that return a value, only the last subscribed hook's result comes back here.
		/// In a MonoMod chain, each hook sees the result of the ones it wraps.
		/// </summary>
		internal static bool InvokeIsAvailableServer(orig_IsAvailableServer orig, R.TrialVariantEventRelay self) => (IsAvailableServer ?? ((o, s) => o(s)))(orig, self);

		public delegate void orig_OnVariantChosen(R.TrialVariantEventRelay self);
		public delegate void hook_OnVariantChosen(orig_OnVariantChosen orig, R.TrialVariantEventRelay self);
		public static event hook_OnVariantChosen OnVariantChosen;
		internal static void InvokeOnVariantChosen(orig_OnVariantChosen orig, R.TrialVariantEventRelay self) => (OnVariantChosen ?? ((o, s) => o(s)))(orig, self);
	}

	public static class DoomTimer
	{
		public delegate void orig_HideTimersServer(R.DoomTimer self);
		public delegate void hook_HideTimersServer(orig_HideTimersServer orig, R.DoomTimer self);
		public static event hook_HideTimersServer HideTimersServer;
		internal static void InvokeHideTimersServer(orig_HideTimersServer orig, R.DoomTimer self) => (HideTimersServer ?? ((o, s) => o(s)))(orig, self);
	}

	public static class ChampRushMissionController
	{
		public delegate void orig_CompleteReaperFight(R.ChampRushMissionController self);
		public delegate void hook_CompleteReaperFight(orig_CompleteReaperFight orig, R.ChampRushMissionController self);
		public static event hook_CompleteReaperFight CompleteReaperFight;
		internal static void InvokeCompleteReaperFight(orig_CompleteReaperFight orig, R.ChampRushMissionController self) => (CompleteReaperFight ?? ((o, s) => o(s)))(orig, self);
	}

	public static class GrantItemsToTeam
	{
		public delegate void orig_GrantItemsServer(R.GrantItemsToTeam self);
		public delegate void hook_GrantItemsServer(orig_GrantItemsServer orig, R.GrantItemsToTeam self);
		public static event hook_GrantItemsServer GrantItemsServer;
		internal static void InvokeGrantItemsServer(orig_GrantItemsServer orig, R.GrantItemsToTeam self) => (GrantItemsServer ?? ((o, s) => o(s)))(orig, self);
	}

	public static class ItemCatalog
	{
		public delegate void orig_SetItemDefs(R.ItemDef[] newItemDefs);
		public delegate void hook_SetItemDefs(orig_SetItemDefs orig, R.ItemDef[] newItemDefs);
		public static event hook_SetItemDefs SetItemDefs;
		internal static void InvokeSetItemDefs(orig_SetItemDefs orig, R.ItemDef[] newItemDefs) => (SetItemDefs ?? ((o, d) => o(d)))(orig, newItemDefs);
	}

	public static class CreateItemPotentialFromPickedUpItems
	{
		public delegate bool orig_PreparePickupSpawns(R.CreateItemPotentialFromPickedUpItems self);
		public delegate bool hook_PreparePickupSpawns(orig_PreparePickupSpawns orig, R.CreateItemPotentialFromPickedUpItems self);
		public static event hook_PreparePickupSpawns PreparePickupSpawns;
		internal static bool InvokePreparePickupSpawns(orig_PreparePickupSpawns orig, R.CreateItemPotentialFromPickedUpItems self) => (PreparePickupSpawns ?? ((o, s) => o(s)))(orig, self);

		public delegate void orig_SpawnDroplet(R.CreateItemPotentialFromPickedUpItems self, UnityEngine.Vector3 velocity);
		public delegate void hook_SpawnDroplet(orig_SpawnDroplet orig, R.CreateItemPotentialFromPickedUpItems self, UnityEngine.Vector3 velocity);
		public static event hook_SpawnDroplet SpawnDroplet;
		internal static void InvokeSpawnDroplet(orig_SpawnDroplet orig, R.CreateItemPotentialFromPickedUpItems self, UnityEngine.Vector3 velocity) => (SpawnDroplet ?? ((o, s, v) => o(s, v)))(orig, self, velocity);
	}

	public static class DLC4TrialSelector
	{
		public delegate void orig_Awake(R.DLC4TrialSelector self);
		public delegate void hook_Awake(orig_Awake orig, R.DLC4TrialSelector self);
		public static event hook_Awake Awake;
		internal static void InvokeAwake(orig_Awake orig, R.DLC4TrialSelector self) => (Awake ?? ((o, s) => o(s)))(orig, self);

		public delegate bool orig_CanAddTrial(R.DLC4TrialSelector self, R.SceneDef sceneDef);
		public delegate bool hook_CanAddTrial(orig_CanAddTrial orig, R.DLC4TrialSelector self, R.SceneDef sceneDef);
		public static event hook_CanAddTrial CanAddTrial;
		internal static bool InvokeCanAddTrial(orig_CanAddTrial orig, R.DLC4TrialSelector self, R.SceneDef sceneDef) => (CanAddTrial ?? ((o, s, d) => o(s, d)))(orig, self, sceneDef);

		public delegate void orig_RemoveTrialSceneFromCollectionServer(R.DLC4TrialSelector self, R.TrialController trialController);
		public delegate void hook_RemoveTrialSceneFromCollectionServer(orig_RemoveTrialSceneFromCollectionServer orig, R.DLC4TrialSelector self, R.TrialController trialController);
		public static event hook_RemoveTrialSceneFromCollectionServer RemoveTrialSceneFromCollectionServer;
		internal static void InvokeRemoveTrialSceneFromCollectionServer(orig_RemoveTrialSceneFromCollectionServer orig, R.DLC4TrialSelector self, R.TrialController trialController) => (RemoveTrialSceneFromCollectionServer ?? ((o, s, t) => o(s, t)))(orig, self, trialController);
	}
}

namespace On.RoR2.UI
{
	public static class PickupPickerPanel
	{
		public delegate void orig_SetPickupOptions(R.UI.PickupPickerPanel self, R.PickupPickerController.Option[] options);
		public delegate void hook_SetPickupOptions(orig_SetPickupOptions orig, R.UI.PickupPickerPanel self, R.PickupPickerController.Option[] options);
		public static event hook_SetPickupOptions SetPickupOptions;
		internal static void InvokeSetPickupOptions(orig_SetPickupOptions orig, R.UI.PickupPickerPanel self, R.PickupPickerController.Option[] options) => (SetPickupOptions ?? ((o, s, p) => o(s, p)))(orig, self, options);
	}
}
