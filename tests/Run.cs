using System.IO;
using System.Linq;
using BloodGore;
using HarmonyLib;
using RTM.UISystem;
using SpriteMagic;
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

		/// <summary>Ends the last test's run, which clears its blood, closes its menus and loads a new level.</summary>
		public static Island Level()
		{
			File.Delete(ConfigPath);
			Plugin.Config.Reload();
			if (island != null) Object.Destroy(island.runContainer.gameObject);
			foreach (var menu in Resources.FindObjectsOfTypeAll<UIMenu>()) Object.Destroy(menu.gameObject);
			// MenuLogo sees the menus gone at its next poll, 0.4 s on, and fades the logo out.
			Play(0.85f);
			WaterBlood.ClearAll();
			foreach (var ps in Resources.FindObjectsOfTypeAll<ParticleSystem>()) ps.Clear();
			Random.InitState(1);
			island = Voxels.TowerDefense.Level.Load();
			Profile.userSettings.showBlood = true;
			return island;
		}

		public static Agent Agent(float x, float z, float health, float y = 0.3f)
		{
			var agent = Voxels.TowerDefense.Level.Spawn(island, new Vector3(x, y, z));
			agent.health = health;
			return agent;
		}

		public static void Play(float seconds)
		{
			for (float t = 0f; t < seconds; t += 1f / 60f) Host.Frame(1f / 60f);
		}

		/// <summary>The count of one of GoreFX's lists: fountains or paintQueue.</summary>
		public static int CountOf(string field) => Traverse.Create(GoreFX.Instance).Field(field).Property("Count").GetValue<int>();
		public static int Slicks => Resources.FindObjectsOfTypeAll<WaterBlood>().Length;
		public static SpriteStamp Decal => (SpriteStamp)AccessTools.Field(typeof(Death), "bloodDecal").GetValue(null);

		public static ParticleSystem.Particle[] Live(ParticleSystem ps)
		{
			var all = new ParticleSystem.Particle[ps.particleCount];
			ps.GetParticles(all);
			return all;
		}

		public static ParticleSystem Drops => Resources.FindObjectsOfTypeAll<ParticleSystem>().First(p => p.name == "BloodGore_Drops");
		public static ParticleSystem Gibs => Resources.FindObjectsOfTypeAll<ParticleSystem>().First(p => p.name == "BloodGore_Gibs");
	}
}
