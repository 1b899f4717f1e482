// Stand-in of the RiskOfOptions settings-menu mod, written from the plug-in's calls: each option added keeps
// its entry and config in the list the settings menu shows.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
	public static class ModSettingsManager
	{
		public static readonly List<BaseOption> options = new();

		/// <summary>
		/// Only collects the option. RiskOfOptions also ties it to the calling mod and builds its
		/// menu entry.
		/// </summary>
		public static void AddOption(BaseOption option) => options.Add(option);
	}
}

namespace RiskOfOptions.OptionConfigs
{
	public class BaseOptionConfig
	{
	}

	public class CheckBoxConfig : BaseOptionConfig
	{
		public bool restartRequired;
	}

	public class IntSliderConfig : BaseOptionConfig
	{
		public int min;
		public int max;
	}
}

namespace RiskOfOptions.Options
{
	public abstract class BaseOption
	{
		public readonly ConfigEntryBase entry;
		public readonly BaseOptionConfig config;

		protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
		{
			this.entry = entry;
			this.config = config;
		}
	}

	public class CheckBoxOption : BaseOption
	{
		public CheckBoxOption(ConfigEntry<bool> entry, CheckBoxConfig config) : base(entry, config)
		{
		}
	}

	public class FloatFieldOption : BaseOption
	{
		public FloatFieldOption(ConfigEntry<float> entry) : base(entry, null)
		{
		}
	}

	public class IntSliderOption : BaseOption
	{
		public IntSliderOption(ConfigEntry<int> entry, IntSliderConfig config) : base(entry, config)
		{
		}
	}

	public class StringInputFieldOption : BaseOption
	{
		public StringInputFieldOption(ConfigEntry<string> entry) : base(entry, null)
		{
		}
	}

	public class ChoiceOption : BaseOption
	{
		public ChoiceOption(ConfigEntryBase entry) : base(entry, null)
		{
		}
	}
}
