/*
 * Checks the blood the plugin adds when agents are hit, killed or smashed. It counts particles in
 * the shared Drops and Gibs systems and entries in the plugin's fountains and paintQueue through
 * Run.CountOf. Each test starts from Run.Level(). The expected counts depend on the
 * BloodGorePlugin settings a test changes, such as DismemberChance. Random.InitState fixes the
 * dismember roll so that one loop can reach both of its outcomes.
 */
using System.Linq;
using UnityEngine;
using Voxels.TowerDefense;
using Xunit;

namespace BloodGore.Tests
{
	public class BattleTests
	{
		[Fact]
		public void HitSpurtsByItsStrengthFromTheChestAndIgnoredAttacksGiveNothing()
		{
			Run.Level();
			var agent = Run.Agent(0f, 0f, 10f);
			// An agent made with 10 survives a 0.5 hit, so DealDamage returns false, and a hit at
			// the chest is expected to spray 33 drops.
			Assert.False(agent.DealDamage(new Attack { damage = 0.5f, pos = agent.chestPos }));
			Assert.Equal(33, Run.Drops.particleCount);
			// A weaker 0.2 hit placed 0.6 to the side adds 22 more drops (33 to 55). Those new
			// drops still start within 0.03 of the chest, so the spurt comes from the chest and
			// not from the attack's position.
			agent.DealDamage(new Attack { damage = 0.2f, pos = agent.chestPos + new Vector3(0.6f, 0f, 0f) });
			Assert.Equal(55, Run.Drops.particleCount);
			Assert.All(Run.Live(Run.Drops).Skip(33), p => Assert.True((p.position - agent.chestPos).magnitude < 0.03f));
			// An attack flagged ignore leaves the count at 55.
			agent.DealDamage(new Attack { damage = 1f, ignore = true });
			Assert.Equal(55, Run.Drops.particleCount);
		}

		[Fact]
		public void HitOnAnAgentAlreadyDownTrickles()
		{
			Run.Level();
			var agent = Run.Agent(0f, 0f, 0.1f);
			// The 3 damage kills the agent made with 0.1. A later 0.5 hit on it must add only 9
			// drops, against 33 for a living agent.
			Assert.True(agent.DealDamage(new Attack { damage = 3f }));
			int drops = Run.Drops.particleCount;
			agent.DealDamage(new Attack { damage = 0.5f });
			Assert.Equal(drops + 9, Run.Drops.particleCount);
		}

		[Fact]
		public void KillingBlowExplodesDecapitatesTearsOffOrBleeds()
		{
			Run.Level();
			// A killing blow with launchImpulse 1.5 must explode the body: 20 gibs and 6 queued
			// paint entries, but no fountain.
			Run.Agent(0f, 0f, 0.1f).DealDamage(new Attack { damage = 0.1f, launchImpulse = 1.5f });
			Assert.Equal(20, Run.Gibs.particleCount);
			Assert.Equal(6, Run.CountOf("paintQueue"));
			Assert.Equal(0, Run.CountOf("fountains"));

			Run.Level();
			// With DismemberChance at 0, a killing blow without launch leaves 2 gibs and one
			// fountain that keeps bleeding.
			BloodGorePlugin.DismemberChance.Value = 0f;
			Run.Agent(0f, 0f, 0.1f).DealDamage(new Attack { damage = 0.5f });
			Assert.Equal(2, Run.Gibs.particleCount);
			Assert.Equal(1, Run.CountOf("fountains"));

			// At chance 1 every kill dismembers. Seeds are tried in turn until both outcomes have
			// been seen: a decapitation adds 2 gibs, the first of size 0.075, and a torn-off limb
			// adds 7. Either one adds exactly one fountain.
			BloodGorePlugin.DismemberChance.Value = 1f;
			bool decapitated = false, tornOff = false;
			for (int seed = 0; !(decapitated && tornOff); seed++)
			{
				Random.InitState(seed);
				int gibs = Run.Gibs.particleCount, fountains = Run.CountOf("fountains");
				Run.Agent(0f, 0f, 0.1f).DealDamage(new Attack { damage = 0.5f });
				Assert.Equal(fountains + 1, Run.CountOf("fountains"));
				var added = Run.Live(Run.Gibs).Skip(gibs).ToArray();
				if (added.Length == 2)
				{
					decapitated = true;
					Assert.Equal(0.075f, added[0].startSize);
				}
				else
				{
					tornOff = true;
					Assert.Equal(7, added.Length);
				}
			}
		}

		[Fact]
		public void FountainFollowsItsAgentsChestAndStopsWhenItsTimeIsUp()
		{
			Run.Level();
			BloodGorePlugin.DismemberChance.Value = 0f;
			var agent = Run.Agent(0f, 0f, 0.1f);
			agent.DealDamage(new Attack { damage = 0.5f });
			// The agent is moved after its fountain starts, and both systems are cleared. A drop
			// that appears afterwards must sit 0.06 above the new chest, which shows that the
			// fountain follows its agent.
			agent.transform.position = new Vector3(1f, 0.3f, 1f);
			Run.Drops.Clear();
			Run.Gibs.Clear();
			while (Run.Drops.particleCount == 0) Run.Play(1f / 60f);
			Assert.Equal(agent.chestPos + Vector3.up * 0.06f, Run.Live(Run.Drops).Last().position);
			// One more second of play uses up the fountain's time.
			Run.Play(1f);
			Assert.Equal(0, Run.CountOf("fountains"));
		}

		[Fact]
		public void SmashExplodesAtTheFirstContactOrAtTheChest()
		{
			Run.Level();
			var agent = Run.Agent(0f, 0f, 1f);
			var point = new Vector3(0.5f, 1f, 0.5f);
			// A smash with one contact must burst 105 drops, all within 0.03 of the contact point.
			agent.GetComponent<Ragdoller>().Smash(new Collision { contacts = new[] { new ContactPoint { point = point, normal = Vector3.up } } });
			Assert.Equal(105, Run.Drops.particleCount);
			Assert.All(Run.Live(Run.Drops), p => Assert.True((p.position - point).magnitude < 0.03f));
			Run.Drops.Clear();
			// With no contacts, the burst is centred on the chest instead.
			agent.GetComponent<Ragdoller>().Smash(new Collision { contacts = new ContactPoint[0] });
			Assert.All(Run.Live(Run.Drops), p => Assert.True((p.position - agent.chestPos).magnitude < 0.03f));
		}

		[Fact]
		public void SetColorsLeavesTheDarkBloodColourOnlyWhileItIsOn()
		{
			Run.Level();
			// With DarkBlood on, the global _BloodColor takes the configured BloodColor. With
			// DarkBlood off, it keeps ShaderConstants.bloodColor.
			ShaderConstants.SetColors();
			Assert.Equal((Vector4)BloodGorePlugin.BloodColor.Value, Shader.GetGlobalVector("_BloodColor"));
			BloodGorePlugin.DarkBlood.Value = false;
			ShaderConstants.SetColors();
			Assert.Equal((Vector4)ShaderConstants.bloodColor, Shader.GetGlobalVector("_BloodColor"));
		}
	}
}
