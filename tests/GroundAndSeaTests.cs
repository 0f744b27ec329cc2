/*
 * Checks where blood ends up outside the agents: paint on the island's painter, decals stamped
 * through Run.Decal, and slicks on the sea, which are WaterBlood objects counted by Run.Slicks.
 * Paint and decals are applied as frames are played with Run.Play, so their counts are read after
 * a frame. Slicks are checked for size under a scaled parent, for merging, for a cap, for fading,
 * and for removal when the run's container is destroyed. The GroundBlood and WaterBlood settings
 * each switch their part off.
 */
using System.Linq;
using UnityEngine;
using Voxels.TowerDefense;
using Xunit;

namespace BloodGore.Tests
{
	public class GroundAndSeaTests
	{
		[Fact]
		public void SplashesAndLandingDropsStainTheGroundWithinTheFramesBudget()
		{
			var island = Run.Level();
			var agent = Run.Agent(0f, 0f, 0.1f);
			agent.DealDamage(new Attack { damage = 3f });
			// The first frame after the kill stamps only 4 painted spots and 2 decals, which keeps
			// that frame within its budget. More paint arrives during the next second.
			Run.Play(1f / 60f);
			Assert.Equal(4, island.painter.painted.Count);
			Assert.Equal(2, Run.Decal.stamped.Count);
			Run.Play(1f);
			Assert.True(island.painter.painted.Count > 6);

			int stamps = island.painter.painted.Count, decals = Run.Decal.stamped.Count;
			// A smash with its contact 1.5 up adds 4 painted spots in its first frame but no
			// decal.
			agent.GetComponent<Ragdoller>().Smash(new Collision { contacts = new[] { new ContactPoint { point = new Vector3(0f, 1.5f, 0f) } } });
			Run.Play(1f / 60f);
			Assert.Equal(stamps + 4, island.painter.painted.Count);
			Assert.Equal(decals, Run.Decal.stamped.Count);

			Run.Level();
			// With GroundBlood off, a second of play leaves the painter empty.
			BloodGorePlugin.GroundBlood.Value = false;
			Run.Agent(0f, 0f, 0.1f).DealDamage(new Attack { damage = 3f });
			Run.Play(1f);
			Assert.Empty(Run.Level().painter.painted);
		}

		[Fact]
		public void DeathSpurtsAndSplashesAndSpillsInTheWater()
		{
			Run.Level();
			var agent = Run.Agent(0f, 0f, 1f);
			// Die on a living agent on dry ground must spray 21 drops and queue 5 paint entries,
			// without a slick.
			agent.GetComponent<Death>().Die(agent.navPos);
			Assert.Equal(21, Run.Drops.particleCount);
			Assert.Equal(5, Run.CountOf("paintQueue"));
			Assert.Equal(0, Run.Slicks);
			// The agent at x 3 made with -0.05 as its last argument leaves exactly one slick when
			// it dies.
			var drowned = Run.Agent(3f, 0f, 1f, -0.05f);
			drowned.GetComponent<Death>().Die(drowned.navPos);
			Assert.Equal(1, Run.Slicks);
		}

		[Fact]
		public void FinalDeathBelowTheWaterSpillsOnlyForTheDeadOrOffTheNavMesh()
		{
			Run.Level();
			// FinalDeath for these two agents adds no slick. The -0.3 agent at x 3 then spills one
			// to three slicks and 27 drops.
			Run.Agent(0f, 0f, 1f, -0.3f).FinalDeath();
			Run.Agent(3f, 0f, 1f, -0.05f).FinalDeath();
			Assert.Equal(0, Run.Slicks);
			Run.Agent(3f, 0f, 1f, -0.3f).FinalDeath();
			Assert.InRange(Run.Slicks, 1, 3);
			Assert.Equal(27, Run.Drops.particleCount);
			var dead = Run.Agent(0f, 0f, 1f, -0.3f);
			// The agent at the origin with -0.3 spilled nothing before. Once its deadState is
			// active, it adds 27 more drops (27 to 54).
			dead.deadState.active = true;
			dead.FinalDeath();
			Assert.Equal(54, Run.Drops.particleCount);
		}

		[Fact]
		public void DropsAndGibsFallenIntoTheSeaBecomeSlicks()
		{
			Run.Level();
			// A kill at (1.9, 1.9), pushed along (1, 0, 1), sends particles into the sea. After
			// three seconds, slicks exist and no drop or gib is left below WaterLevel plus 0.005.
			Run.Agent(1.9f, 1.9f, 0.1f).DealDamage(new Attack { damage = 3f, direction = new Vector3(1f, 0f, 1f) });
			Run.Play(3f);
			Assert.True(Run.Slicks > 0);
			Assert.DoesNotContain(Run.Live(Run.Drops).Concat(Run.Live(Run.Gibs)), p => p.position.y < GoreFX.WaterLevel + 0.005f);
		}

		[Fact]
		public void SlicksKeepTheirWorldSizeMergeAreCappedAndFadeAway()
		{
			var island = Run.Level();
			// The container is doubled in scale. The slick spilled under it must still match the
			// parentless slick's world area to 5 decimals.
			island.runContainer.localScale = new Vector3(2f, 2f, 2f);
			WaterBlood.Spill(new Vector3(3f, GoreFX.WaterLevel, 0f), 2f, island.runContainer);
			WaterBlood.Spill(new Vector3(-3f, GoreFX.WaterLevel, 0f), 2f, null);
			Run.Play(1f / 60f);
			var slicks = Resources.FindObjectsOfTypeAll<WaterBlood>();
			Assert.Same(island.runContainer, slicks[0].transform.parent);
			Vector3 a = slicks[0].transform.lossyScale, b = slicks[1].transform.lossyScale;
			Assert.Equal(a.x * a.y, b.x * b.y, 5);
			// A third spill 0.05 from the first merges into it, leaving 2 slicks.
			WaterBlood.Spill(new Vector3(3.05f, GoreFX.WaterLevel, 0f), 2f, island.runContainer);
			Assert.Equal(2, Run.Slicks);

			var slick = slicks[0].transform;
			var sr = slick.GetComponent<SpriteRenderer>();
			// Between 10 and 30 seconds the slick grows, turns and fades, with red and alpha both
			// falling. By 48 seconds it is gone.
			Run.Play(10f);
			Vector3 side = slick.rotation * new Vector3(1f, 0f, 0f), size = slick.lossyScale;
			Color colour = sr.color;
			Run.Play(20f);
			Assert.True(slick.lossyScale.x * slick.lossyScale.y > size.x * size.y);
			Assert.NotEqual(side, slick.rotation * new Vector3(1f, 0f, 0f));
			Assert.True(sr.color.r < colour.r && sr.color.a < colour.a);
			Run.Play(18f);
			Assert.Equal(0, Run.Slicks);

			// 200 spills in one frame are capped at 160 slicks.
			for (int i = 0; i < 200; i++) WaterBlood.Spill(new Vector3(i, GoreFX.WaterLevel, 10f), 1f, null);
			Run.Play(1f / 60f);
			Assert.Equal(160, Run.Slicks);
			// ClearAll empties the sea before WaterBlood is switched off, so the last spill shows
			// that nothing is added while the setting is off.
			WaterBlood.ClearAll();
			BloodGorePlugin.WaterBlood.Value = false;
			WaterBlood.Spill(new Vector3(0f, GoreFX.WaterLevel, 10f), 1f, null);
			Run.Play(1f / 60f);
			Assert.Equal(0, Run.Slicks);
		}

		[Fact]
		public void EndOfRunClearsFountainsPaintParticlesAndSlicks()
		{
			var island = Run.Level();
			BloodGorePlugin.DismemberChance.Value = 0f;
			Run.Agent(0f, 0f, 0.1f).DealDamage(new Attack { damage = 0.5f });
			var drowned = Run.Agent(3f, 0f, 1f, -0.05f);
			drowned.GetComponent<Death>().Die(drowned.navPos);
			Assert.Equal(1, Run.CountOf("fountains"));
			Assert.Equal(5, Run.CountOf("paintQueue"));
			Assert.Equal(1, Run.Slicks);
			// Destroy takes effect only at the end of a frame, so Play runs before the checks that
			// fountains, paint queue, particles and slicks are all cleared.
			Object.Destroy(island.runContainer.gameObject);
			Run.Play(2f / 60f);
			Assert.Equal(0, Run.CountOf("fountains"));
			Assert.Equal(0, Run.CountOf("paintQueue"));
			Assert.Equal(0, Run.Drops.particleCount + Run.Gibs.particleCount + Run.Slicks);
		}
	}
}
