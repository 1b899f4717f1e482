using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace ConfigurableTrialPlugin
{
	// Adds the plug-in's entries to the RiskOfOptions settings menu. Its types are only touched inside the
	// Add calls, which are never inlined, so the plug-in loads where RiskOfOptions is absent.
	public static class RiskOfOptionsCompat
	{
		public static bool Enabled => Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AddFloatField(ConfigEntry<float> entry) => ModSettingsManager.AddOption(new FloatFieldOption(entry));

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AddCheckbox(ConfigEntry<bool> entry, bool requiresRestart) => ModSettingsManager.AddOption(new CheckBoxOption(entry, new CheckBoxConfig { restartRequired = requiresRestart }));

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AddChoice(ConfigEntryBase entry) => ModSettingsManager.AddOption(new ChoiceOption(entry));

		// Bounded by the range the entry was bound with
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AddIntSlider(ConfigEntry<int> entry)
		{
			var range = (AcceptableValueRange<int>)entry.Description.AcceptableValues;
			ModSettingsManager.AddOption(new IntSliderOption(entry, new IntSliderConfig { min = range.MinValue, max = range.MaxValue }));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AddStringField(ConfigEntry<string> entry) => ModSettingsManager.AddOption(new StringInputFieldOption(entry));
	}
}
