using HarmonyLib;
using UnityEngine;
using Voxels.TowerDefense;

namespace BloodGore
{
	/// <summary>
	/// Sang au coup : jets et morceaux selon les dégâts ; le coup mortel passe par OnKill
	/// (explosion, démembrement ou saignement).
	/// </summary>
	[HarmonyPatch(typeof(Agent), "DealDamage")]
	internal static class Patch_DealDamage
	{
		private static void Prefix(Agent __instance, out bool __state)
		{
			// The alive state is captured before the damage applies, so Postfix can tell a killing
			// blow from a hit on an agent that was already down.
			__state = __instance != null && __instance.aliveState != null && __instance.aliveState.active;
		}

		private static void Postfix(Agent __instance, Attack attack, bool __result, bool __state)
		{
			try
			{
				GoreFX fx = GoreFX.Instance;
				if (fx == null || __instance == null || !GoreFX.Active) return;
				if (attack.ignore) return;

				fx.TrackIsland(__instance);

				// Scale is floored at 0.5, so small agents still keep a usable hit radius.
				float sc = Mathf.Max(0.5f, __instance.scale);
				Vector3 dir = attack.direction.sqrMagnitude > 1e-4f
					? attack.direction.normalized
					: __instance.transform.forward;
				Vector3 hit = attack.pos;
				Vector3 c = __instance.chestPos;
				// A hit point farther than 0.5 × sc from the chest, or a zero one, falls back to
				// the chest. At sc = 1 the sqr limit is 0.25.
				if ((hit - c).sqrMagnitude > 0.25f * sc * sc || hit == Vector3.zero) hit = c;

				if (!__state)
				{
					// Agent déjà hors d'état vivant : un filet discret.
					if (attack.damage > 0f) fx.Spurt(hit, dir, 6, 1.6f, 0.6f);
					return;
				}

				// When the agent was alive before the hit, a true result is treated as the kill.
				if (__result)
				{
					OnKill(fx, __instance, attack, hit, dir, sc);
					return;
				}

				if (attack.damage > 0f)
				{
					// damage 0.2 gives str 0.6, which means 15 drops at speed 1.96. damage 1
					// clamps to 2.5, which means 30 drops.
					float str = Mathf.Clamp(attack.damage * 3f + attack.knockback * 0.5f, 0.6f, 2.5f);
					fx.Spurt(hit, dir, Mathf.RoundToInt(10f + 8f * str), 1.6f + 0.6f * str, 0.6f);
					if (Random.value < 0.3f) fx.Gibs(hit, dir, 1, 1.4f);
				}
			}
			catch (System.Exception e) { BloodGorePlugin.Log.LogDebug("DealDamage : " + e.Message); }
		}

		/// <summary>Le coup qui tue.</summary>
		private static void OnKill(GoreFX fx, Agent agent, Attack attack, Vector3 hit, Vector3 dir, float sc)
		{
			fx.Spurt(hit, dir, 45, 2.8f, 0.8f);                         // le souffle du coup mortel
			fx.Spurt(hit, -dir * 0.3f + Vector3.up, 15, 1.6f, 0.9f);    // retombée en gerbe

			// Heavy hits are checked before the dismember roll, so they always explode and never
			// dismember or bleed.
			bool heavy = attack.launchImpulse >= 1.5f || attack.damage >= 3f || attack.knockback >= 8f;
			if (heavy) { fx.Explode(agent.chestPos, dir); return; }

			if (Random.value < BloodGorePlugin.DismemberChance.Value)
			{
				// Démembrement : décapitation ou arrachement.
				Vector3 detach = agent.chestPos + Vector3.up * 0.07f * sc;
				// The split is 60% decapitation and 40% tear-off with gibs and bleeding.
				if (Random.value < 0.6f) fx.Decapitate(agent, detach, dir);
				else
				{
					fx.Gibs(hit, dir, 6, 2.2f);
					fx.Spurt(hit, dir, 25, 2.2f, 1f);
					fx.Bleed(agent, hit, 1.6f, 35f);
				}
				return;
			}

			fx.Gibs(hit, dir, 2, 1.6f);
			fx.Bleed(agent, hit, 1f, 18f);
		}
	}

	/// <summary>
	/// Mort (Death.Die) : petit jet vers le haut et éclaboussure au sol ; dans l'eau,
	/// une nappe de sang à la surface.
	/// </summary>
	[HarmonyPatch(typeof(Death), "Die", new System.Type[] { typeof(NavPos) })]
	internal static class Patch_DeathDie
	{
		private static void Prefix(Death __instance)
		{
			try
			{
				GoreFX fx = GoreFX.Instance;
				if (fx == null || __instance == null || !GoreFX.Active) return;

				Agent agent = __instance.GetComponent<Agent>();
				if (agent != null) fx.TrackIsland(agent);

				Vector3 c = __instance.transform.position;
				fx.Spurt(c + Vector3.up * 0.03f, Vector3.up, 14, 1.1f, 1.2f);
				fx.PaintSplash(c, 0.35f, 4);

				// Dans l'eau : une nappe de sang à la surface.
				if (c.y < 0.12f && BloodGorePlugin.WaterBlood.Value)
				{
					WaterBlood.Spill(new Vector3(c.x, GoreFX.WaterLevel, c.z)
						+ new Vector3(Random.Range(-0.15f, 0.15f), 0, Random.Range(-0.15f, 0.15f)),
						2f, fx.Container);
				}
			}
			catch (System.Exception e) { BloodGorePlugin.Log.LogDebug("Death.Die : " + e.Message); }
		}
	}

	/// <summary>
	/// Ragdoll écrasé : explosion au point de contact.
	/// </summary>
	[HarmonyPatch(typeof(Ragdoller), "Smash")]
	internal static class Patch_RagdollSmash
	{
		private static void Prefix(Ragdoller __instance, Collision collision)
		{
			try
			{
				GoreFX fx = GoreFX.Instance;
				if (fx == null || __instance == null || !GoreFX.Active) return;
				Agent agent = __instance.GetComponent<Agent>();
				if (agent == null) return;

				fx.TrackIsland(agent);
				Vector3 pos = agent.chestPos;
				Vector3 normal = Vector3.up;
				// When there are no contacts, the explosion falls back to the chest with an upward
				// normal.
				if (collision != null && collision.contacts != null && collision.contacts.Length > 0)
				{
					pos = collision.contacts[0].point;
					normal = collision.contacts[0].normal;
				}
				fx.Explode(pos, normal);
			}
			catch (System.Exception e) { BloodGorePlugin.Log.LogDebug("Smash : " + e.Message); }
		}
	}

	/// <summary>
	/// Mort finale sous le niveau de l'eau : nappes de sang à la surface et jet vers le haut.
	/// Ne vaut que pour un agent mort ou hors de la navigation.
	/// </summary>
	[HarmonyPatch(typeof(Agent), "FinalDeath")]
	internal static class Patch_FinalDeath
	{
		private static void Prefix(Agent __instance)
		{
			try
			{
				GoreFX fx = GoreFX.Instance;
				if (fx == null || __instance == null || !GoreFX.Active || !BloodGorePlugin.WaterBlood.Value) return;
				Vector3 pos = __instance.transform.position;
				if (pos.y > -0.06f) return;
				bool dead = __instance.deadState != null && __instance.deadState.active;
				// An agent still alive with a valid nav position is skipped. Only dead or off-nav
				// agents spill blood.
				if (!dead && __instance.navPos.valid) return;
				fx.TrackIsland(__instance);
				Vector3 c = new Vector3(pos.x, GoreFX.WaterLevel, pos.z);
				WaterBlood.Spill(c, 3.5f, fx.Container);
				// A fresh slick starts at size 0.05, so its merge radius is 0.0825. Offsets up to
				// 0.25 may therefore merge into it or make new slicks.
				for (int i = 0; i < 2; i++)
				{
					Vector2 r = Random.insideUnitCircle * 0.25f;
					WaterBlood.Spill(c + new Vector3(r.x, 0, r.y), 1.2f, fx.Container);
				}
				fx.Spurt(c + Vector3.up * 0.02f, Vector3.up, 18, 1.4f, 0.9f);
			}
			catch (System.Exception e) { BloodGorePlugin.Log.LogDebug("FinalDeath : " + e.Message); }
		}
	}

	/// <summary>
	/// La couleur du sang passe par le global "_BloodColor" de ShaderConstants.SetColors :
	/// on la réécrit juste après quand "Dark Blood" est actif.
	/// </summary>
	[HarmonyPatch(typeof(ShaderConstants), "SetColors")]
	internal static class Patch_BloodColor
	{
		private static void Postfix()
		{
			// This runs after the game's SetColors, so it overrides the global. When the option is
			// off, the game's colour stays.
			if (!BloodGorePlugin.Enabled.Value || !BloodGorePlugin.DarkBlood.Value) return;
			Shader.SetGlobalVector("_BloodColor", BloodGorePlugin.BloodColor.Value);
		}
	}

}
