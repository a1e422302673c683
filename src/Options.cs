/*
 * Binds a voice volume config entry and later sends its value to the sound engine; Init must run
 * before OnLoadFinished.
 */
using BepInEx.Configuration;

namespace HoshinoEnforcer
{
	public static class Options
	{
		private static ConfigEntry<float> voiceVolume;

		public static void Init()
		{
			// Defaults to 100 when the config has no entry yet.
			voiceVolume = HoshinoEnforcerPlugin.Instance.Config.Bind("Voice", "Volume", 100f, "Volume of Hoshino's voice lines, from 0 to 100.");
		}

		public static void OnLoadFinished()
		{
			// The sound engine runs once the game has loaded.
			AkSoundEngine.SetRTPCValue("Volume_HoshinoEnforcer_Voice", voiceVolume.Value);
		}
	}
}
