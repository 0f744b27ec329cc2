// Stand-in for the game's own classes (Assembly-CSharp), which can't run here: agents that take
// damage and die, the island with its ground, nav mesh, painter and run container, the menus.
// Level.Load sets up what the game has ready once a level is loaded.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RTM.UISystem;
using SpriteMagic;
using UnityEngine;

public class Layer
{
	public int id;
}

public static class LayerMaster
{
	public static Layer blood = new Layer { id = 8 }, enBodies = new Layer { id = 9 }, viBodies = new Layer { id = 10 },
		enShields = new Layer { id = 11 }, viShields = new Layer { id = 12 }, enProjectiles = new Layer { id = 13 },
		viProjectiles = new Layer { id = 14 }, landings = new Layer { id = 15 };
}

namespace SpriteMagic
{
	public class SpriteStamp
	{
		/// <summary>Where the decal was stamped.</summary>
		public readonly List<Vector3> stamped = new List<Vector3>();
		public void Stamp(Voxels.TowerDefense.NavPos pos, float size) => stamped.Add(pos.wPos);
	}
}

namespace Voxels.TowerDefense
{
	public class AgentState
	{
		public bool active;
	}

	public class Agent : MonoBehaviour
	{
		public AgentState aliveState = new AgentState { active = true }, deadState = new AgentState();
		public Faction faction;
		public float scale = 1f, health = 1f;
		public NavPos navPos;
		public Vector3 chestPos => transform.position + Vector3.up * 0.12f * scale;

		/// <summary>Takes the damage; true on the blow that kills.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool DealDamage(Attack attack)
		{
			if (attack.ignore || !aliveState.active) return false;
			health -= attack.damage;
			if (health > 0f) return false;
			aliveState.active = false;
			deadState.active = true;
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void FinalDeath() => Destroy(gameObject);
	}

	public class Attack
	{
		public bool ignore;
		public Vector3 pos, direction;
		public float damage, knockback, launchImpulse;
	}

	public class Death : MonoBehaviour
	{
		static SpriteStamp bloodDecal;

		/// <summary>Lays the body down on its nav position.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Die(NavPos pos)
		{
			if (pos.valid) transform.position = pos.wPos;
		}

		internal static void SetDecal() => bloodDecal = new SpriteStamp();
	}

	public class Ragdoller : MonoBehaviour
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Smash(Collision collision) { }
	}

	public class Faction
	{
		public Island island;
	}

	/// <summary>The walkable top of the island: a rectangle in x and z at one height.</summary>
	public class NavMesh
	{
		public Rect area;
		public float height;
	}

	public struct NavPos
	{
		public bool valid;
		public Vector3 wPos;

		public NavPos(NavMesh navMesh, Vector3 pos)
		{
			var a = navMesh.area;
			valid = pos.x >= a.x && pos.x <= a.xMax && pos.z >= a.y && pos.z <= a.yMax;
			wPos = new Vector3(pos.x, navMesh.height, pos.z);
		}
	}

	/// <summary>Paints the island's terrain.</summary>
	public class Painter
	{
		/// <summary>Each stamp painted.</summary>
		public readonly List<Bounds> painted = new List<Bounds>();
		public void Paint(Bounds bounds, Color color) => painted.Add(bounds);
	}

	public class Island
	{
		public Transform runContainer;
		public Painter painter = new Painter();
		public NavMesh navMesh;
		public Faction faction;
		public Collider ground;
	}

	public class UserSettings
	{
		public bool showBlood = true;
	}

	public static class Profile
	{
		public static UserSettings userSettings;
	}

	public static class ShaderConstants
	{
		public static readonly Color bloodColor = new Color(0.8f, 0.06f, 0.05f, 1f);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void SetColors() => Shader.SetGlobalVector("_BloodColor", bloodColor);
	}

	public static class Level
	{
		static Island current;

		/// <summary>
		/// What the game has ready once a level is loaded: its particle material, its blood decal, the
		/// settings, and an island whose ground top is at y = 0.3 for x and z in -2..2, with the sea around.
		/// The last level's ground goes with it.
		/// </summary>
		public static Island Load()
		{
			if (current != null) Object.Destroy(current.ground.gameObject);
			if (!Resources.FindObjectsOfTypeAll<Material>().Any(m => m.name == "SquareParticle"))
				new Material(Shader.Find("Particles/Unlit")) { name = "SquareParticle" };
			Death.SetDecal();
			Profile.userSettings = Profile.userSettings ?? new UserSettings();
			var island = new Island
			{
				runContainer = new GameObject("RunContainer").transform,
				navMesh = new NavMesh { area = new Rect(-2f, -2f, 4f, 4f), height = 0.3f },
				ground = new GameObject("Ground").AddComponent<Collider>(),
			};
			island.ground.bounds = new Bounds(new Vector3(0f, -0.85f, 0f), new Vector3(4f, 2.3f, 4f));
			island.faction = new Faction { island = island };
			return current = island;
		}

		/// <summary>An agent of the island's faction, in its run container.</summary>
		public static Agent Spawn(Island island, Vector3 position)
		{
			var go = new GameObject("Agent") { layer = LayerMaster.enBodies.id };
			go.transform.SetParent(island.runContainer, true);
			go.transform.position = position;
			go.AddComponent<Death>();
			go.AddComponent<Ragdoller>();
			var agent = go.AddComponent<Agent>();
			agent.faction = island.faction;
			agent.navPos = new NavPos(island.navMesh, position);
			return agent;
		}
	}
}

namespace RTM.UISystem
{
	/// <summary>The base of the game's menus.</summary>
	public class UIMenu : MonoBehaviour
	{
		public bool isOpen;
	}
}

namespace Voxels.TowerDefense.UI
{
	/// <summary>The title screen: the game's logo sits in logoContainer, on an overlay canvas.</summary>
	public class AccountLoader : UIMenu
	{
		RectTransform logoContainer;

		void Awake()
		{
			gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
			logoContainer = new GameObject("LogoContainer").AddComponent<RectTransform>();
			logoContainer.SetParent(transform, false);
			logoContainer.position = new Vector3(Screen.width / 2f, Screen.height * 0.7f);
			logoContainer.rect = new Rect(-360f, -120f, 720f, 240f);
		}
	}

	public class MainMenu : UIMenu { }
}
