/*
 * Checks the plugin's configuration file and its hooks into the game. The first load writes every
 * setting with its default under French key names. A value edited in the file is read again on
 * Config.Reload and held within its range. The game methods carry Harmony patches owned by
 * BloodGorePlugin.Guid, and a GoreFX named BloodGoreManager carries the MenuLogo.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;
using Voxels.TowerDefense;
using Xunit;

namespace BloodGore.Tests
{
	public class LoadTests
	{
		[Fact]
		public void FirstLoadWritesEverySettingsDefault()
		{
			foreach (var line in new[] { "Active = true", "Intensite = 1.5", "ChanceDemembrement = 0.45", "ToucheActivation = F10",
				"SangDansLEau = true", "DureeTachesEau = 45", "TachesAuSol = true", "SangRetravaille = true",
				"CouleurSang = 0.55, 0.02, 0.03, 1", "LogoMenu = true", "TailleLogo = 1" })
				Assert.Contains(line, Run.FirstConfig);
		}

		[Fact]
		public void ValueEditedInTheFileIsUsedWithinItsRange()
		{
			Run.Level();
			string text = File.ReadAllText(Run.ConfigPath);
			// 3 is kept as written, while 9 comes back as 3, so 3 is the upper bound of Intensite.
			File.WriteAllText(Run.ConfigPath, text.Replace("Intensite = 1.5", "Intensite = 3"));
			Run.Plugin.Config.Reload();
			Assert.Equal(3f, BloodGorePlugin.Intensity.Value);
			File.WriteAllText(Run.ConfigPath, text.Replace("Intensite = 1.5", "Intensite = 9"));
			Run.Plugin.Config.Reload();
			Assert.Equal(3f, BloodGorePlugin.Intensity.Value);
		}

		[Fact]
		public void GameMethodsCarryThePatchesAndTheManagerHoldsTheEffects()
		{
			Run.Level();
			foreach (var method in new[] { AccessTools.Method(typeof(Agent), "DealDamage"), AccessTools.Method(typeof(Death), "Die"),
				AccessTools.Method(typeof(Ragdoller), "Smash"), AccessTools.Method(typeof(Agent), "FinalDeath"), AccessTools.Method(typeof(ShaderConstants), "SetColors") })
				Assert.Contains(BloodGorePlugin.Guid, Harmony.GetPatchInfo(method).Owners);
			var fx = Object.FindObjectOfType<GoreFX>();
			Assert.Equal("BloodGoreManager", fx.gameObject.name);
			Assert.NotNull(fx.GetComponent<MenuLogo>());
		}
	}
}
