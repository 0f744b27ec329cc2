using System.IO;
using System.Linq;
using BloodGore;
using UnityEngine;
using Voxels.TowerDefense;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BloodGore.Tests
{
	/// <summary>
	/// Loads the plugin once for the whole run, as the mod loader does (a second PatchAll would
	/// patch twice), and starts each test on a new level with the default settings.
	/// </summary>
	static class Run
	{
		public static readonly string ConfigPath = Path.Combine("BepInEx", "config", BloodGorePlugin.Guid + ".cfg");
		public static readonly BloodGorePlugin Plugin;
		public static readonly string FirstConfig;
		static Island island;

		static Run()
		{
			if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
			Plugin = new GameObject("BepInEx_Manager").AddComponent<BloodGorePlugin>();
			FirstConfig = File.ReadAllText(ConfigPath);
		}

		/// <summary>Ends the last test's run, which clears its blood, and loads a new level.</summary>
		public static Island Level()
		{
			File.Delete(ConfigPath);
			Plugin.Config.Reload();
			if (island != null) Object.Destroy(island.runContainer.gameObject);
			Play(0.05f);
			island = Voxels.TowerDefense.Level.Load();
			Profile.userSettings.showBlood = true;
			return island;
		}

		public static void Play(float seconds)
		{
			for (float t = 0f; t < seconds; t += 1f / 60f) Host.Frame(1f / 60f);
		}

		public static ParticleSystem Drops => Resources.FindObjectsOfTypeAll<ParticleSystem>().First(p => p.name == "BloodGore_Drops");
		public static ParticleSystem Gibs => Resources.FindObjectsOfTypeAll<ParticleSystem>().First(p => p.name == "BloodGore_Gibs");
	}
}
