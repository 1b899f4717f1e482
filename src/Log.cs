/*
 * Holds the plug-in's log source, which Init sets.
 */
using BepInEx.Logging;

namespace ConfigurableTrialPlugin
{
	// Keeps the plug-in's logger
	internal static class Log
	{
		private static ManualLogSource logger;

		internal static void Init(ManualLogSource logSource)
		{
			logger = logSource;
		}
	}
}
