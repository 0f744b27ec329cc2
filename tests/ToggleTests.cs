/*
 * Checks the key that switches the gore on and off. Press queues the key through Host.Press and
 * plays one frame so that GetKeyDown sees it. Banner() returns the first text drawn that frame.
 * Switching off writes Active = false into the config file, shows a French banner and clears the
 * existing blood. The key can be changed in the file, and the game's own showBlood setting also
 * stops blood.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Voxels.TowerDefense;
using Xunit;

namespace BloodGore.Tests
{
	public class ToggleTests
	{
		static string Banner() => GUI.drawn.Select(d => d.text).FirstOrDefault(t => t != null);

		static void Press(KeyCode key)
		{
			Host.Press(key);
			Run.Play(1f / 60f);
		}

		[Fact]
		public void ToggleKeyFlipsTheGoreWithABannerAndClearsIt()
		{
			Run.Level();
			BloodGorePlugin.DismemberChance.Value = 0f;
			var agent = Run.Agent(0f, 0f, 10f);
			Run.Agent(0f, 0f, 0.1f).DealDamage(new Attack { damage = 0.5f });
			WaterBlood.Spill(new Vector3(3f, GoreFX.WaterLevel, 0f), 1f, null);
			Press(KeyCode.F10);
			Assert.False(BloodGorePlugin.Enabled.Value);
			Assert.Contains("Active = false", File.ReadAllText(Run.ConfigPath));
			Assert.Equal("Blood Gore Édition : désactivé", Banner());
			// One frame after switching off, fountains, drops, gibs and slicks are all at zero,
			// and a new hit adds no drops.
			Run.Play(1f / 60f);
			Assert.Equal(0, Run.CountOf("fountains") + Run.Drops.particleCount + Run.Gibs.particleCount + Run.Slicks);
			agent.DealDamage(new Attack { damage = 0.5f });
			Assert.Equal(0, Run.Drops.particleCount);
			// The banner is gone after 2.5 seconds.
			Run.Play(2.5f);
			Assert.Null(Banner());

			// Switching back on restores the 33 drops a 0.5 hit on a living agent gives.
			Press(KeyCode.F10);
			Assert.Equal("Blood Gore Édition : ACTIVÉ", Banner());
			agent.DealDamage(new Attack { damage = 0.5f });
			Assert.Equal(33, Run.Drops.particleCount);
		}

		[Fact]
		public void AnotherKeySetInTheConfigFileIsTheOneThatWorks()
		{
			Run.Level();
			// With F9 set in the file, F10 changes nothing and F9 switches the gore off.
			File.WriteAllText(Run.ConfigPath, File.ReadAllText(Run.ConfigPath).Replace("ToucheActivation = F10", "ToucheActivation = F9"));
			Run.Plugin.Config.Reload();
			Press(KeyCode.F10);
			Assert.True(BloodGorePlugin.Enabled.Value);
			Press(KeyCode.F9);
			Assert.False(BloodGorePlugin.Enabled.Value);
		}

		[Fact]
		public void GamesOwnBloodSettingOffMeansNoBlood()
		{
			Run.Level();
			var agent = Run.Agent(0f, 0f, 10f);
			agent.DealDamage(new Attack { damage = 0.5f });
			// Turning showBlood off clears the drops of the earlier hit within a frame and stops
			// new ones.
			Profile.userSettings.showBlood = false;
			Run.Play(1f / 60f);
			Assert.Equal(0, Run.Drops.particleCount);
			agent.DealDamage(new Attack { damage = 0.5f });
			Assert.Equal(0, Run.Drops.particleCount);
		}
	}
}
