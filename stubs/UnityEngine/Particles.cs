// Stand-in for the Unity engine's particle systems and the colliders they land on.
// A system steps particles with gravity and lifetime, and lands them on the top of box colliders.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
	public enum ParticleSystemSimulationSpace { Local, World }
	public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
	public enum ParticleSystemCollisionType { Planes, World }
	public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
	public enum ParticleSystemCollisionQuality { High, Medium, Low }
	public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh }

	/// <summary>A box: the game's ground.</summary>
	public class Collider : Component
	{
		public Bounds bounds;
	}

	public struct ContactPoint
	{
		public Vector3 point, normal;
	}

	public class Collision
	{
		public ContactPoint[] contacts;
	}

	public struct ParticleCollisionEvent
	{
		public Vector3 intersection, normal;
	}

	public class ParticleSystemRenderer : Component
	{
		public ParticleSystemRenderMode renderMode;
		public Material sharedMaterial;
		public float sortingFudge, minParticleSize, maxParticleSize = 0.5f;
	}

	public class ParticleSystem : Component
	{
		public struct MinMaxCurve
		{
			public float constant;
			public MinMaxCurve(float constant) { this.constant = constant; }
			public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
		}

		// The modules are objects of their system, so a copy of one still changes the system.
		public class MainModule
		{
			public bool loop = true, playOnAwake = true;
			public ParticleSystemSimulationSpace simulationSpace;
			public int maxParticles = 1000;
			public MinMaxCurve gravityModifier, startLifetime = 5f, startSpeed = 5f, startSize = 1f;
			public ParticleSystemScalingMode scalingMode;
		}

		public class EmissionModule { public bool enabled = true; }
		public class ShapeModule { public bool enabled = true; }

		public class CollisionModule
		{
			public bool enabled, sendCollisionMessages;
			public ParticleSystemCollisionType type;
			public ParticleSystemCollisionMode mode;
			public ParticleSystemCollisionQuality quality;
			public MinMaxCurve bounce = 1f, dampen, lifetimeLoss;
			public float radiusScale = 1f;
			public LayerMask collidesWith = ~0;
		}

		public struct EmitParams
		{
			public Vector3 position, velocity;
			public float startSize, startLifetime, rotation, angularVelocity;
			public Color32 startColor;
		}

		public struct Particle
		{
			public Vector3 position, velocity;
			public float remainingLifetime, startLifetime, startSize, rotation, angularVelocity;
			public Color32 startColor;
		}

		public MainModule main { get; } = new MainModule();
		public EmissionModule emission { get; } = new EmissionModule();
		public ShapeModule shape { get; } = new ShapeModule();
		public CollisionModule collision { get; } = new CollisionModule();

		List<Particle> particles = new List<Particle>();
		readonly List<KeyValuePair<Collider, ParticleCollisionEvent>> events = new List<KeyValuePair<Collider, ParticleCollisionEvent>>();
		bool playing;

		public int particleCount => particles.Count;

		public void Play() => playing = true;
		public void Clear() => particles.Clear();

		/// <summary>
		/// Stopping also freezes particles already alive, because Step moves nothing while playing
		/// is false. In Unity, StopEmitting lets them live out their lifetime.
		/// </summary>
		public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
		{
			playing = false;
			if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
		}

		/// <summary>
		/// Every EmitParams field is used as given, so an unset field is zero and a zero
		/// startLifetime removes the particle at the next step. Unity's Emit uses the system's own
		/// settings for fields not set.
		/// </summary>
		public void Emit(EmitParams p, int count)
		{
			for (int i = 0; i < count && particles.Count < main.maxParticles; i++)
				particles.Add(new Particle { position = p.position, velocity = p.velocity, remainingLifetime = p.startLifetime,
					startLifetime = p.startLifetime, startSize = p.startSize, startColor = p.startColor, rotation = p.rotation, angularVelocity = p.angularVelocity });
		}

		public int GetParticles(Particle[] buffer)
		{
			int n = System.Math.Min(buffer.Length, particles.Count);
			particles.CopyTo(0, buffer, 0, n);
			return n;
		}

		public void SetParticles(Particle[] buffer, int size) => particles = buffer.Take(size).Where(p => p.remainingLifetime > 0f).ToList();

		public int GetCollisionEvents(GameObject other, List<ParticleCollisionEvent> collisionEvents)
		{
			collisionEvents.Clear();
			collisionEvents.AddRange(events.Where(e => e.Key.gameObject == other).Select(e => e.Value));
			return collisionEvents.Count;
		}

		internal void Step(float dt)
		{
			events.Clear();
			if (!playing) return;
			var col = collision;
			var ground = col.enabled ? Object.live.OfType<Collider>().Where(c => (col.collidesWith.value & (1 << c.gameObject.layer)) != 0).ToArray() : new Collider[0];
			for (int i = 0; i < particles.Count; i++)
			{
				var p = particles[i];
				p.velocity.y -= 9.81f * main.gravityModifier.constant * dt;
				var before = p.position;
				p.position += p.velocity * dt;
				p.remainingLifetime -= dt;
				foreach (var c in ground)
				{
					Vector3 min = c.bounds.min, max = c.bounds.max;
					if (before.y < max.y || p.position.y >= max.y || p.position.x < min.x || p.position.x > max.x || p.position.z < min.z || p.position.z > max.z) continue;
					p.position.y = max.y;
					events.Add(new KeyValuePair<Collider, ParticleCollisionEvent>(c, new ParticleCollisionEvent { intersection = p.position, normal = Vector3.up }));
					p.velocity.y = -p.velocity.y * col.bounce.constant;
					p.velocity *= 1f - col.dampen.constant;
					p.remainingLifetime -= col.lifetimeLoss.constant * p.startLifetime;
				}
				particles[i] = p;
			}
			particles.RemoveAll(p => p.remainingLifetime <= 0f);
			if (!col.sendCollisionMessages) return;
			// OnParticleCollision goes only to the behaviours on the system's own GameObject, with
			// the collider's GameObject as argument. Unity also sends it to scripts on the
			// collider's object, passing the particle system's object.
			foreach (var hit in events.Select(e => e.Key.gameObject).Distinct().ToArray())
				foreach (var b in gameObject.components.OfType<MonoBehaviour>().ToArray())
					b.Send("OnParticleCollision", hit);
		}
	}
}
