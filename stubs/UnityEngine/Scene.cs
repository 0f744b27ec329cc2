// Stand-in for the Unity engine (objects, the scene and the frame), which can't run here.
// Host.Frame plays one frame as the engine's player loop would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
	public enum Space { World, Self }
	public enum KeyCode { None = 0, Space = 32, F9 = 290, F10 = 291, F11 = 292, F12 = 293 }

	public class Object
	{
		internal static readonly List<Object> live = new List<Object>();
		internal static readonly List<Object> doomed = new List<Object>();
		internal bool destroyed;
		public virtual string name { get; set; }
		public HideFlags hideFlags;

		public Object() { live.Add(this); }

		static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
		public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => Alive(o);

		public static void Destroy(Object o) { if (Alive(o)) doomed.Add(o); }
		/// <summary>
		/// Does nothing in this stub; in Unity the object is kept when a new scene is loaded.
		/// </summary>
		public static void DontDestroyOnLoad(Object o) { }
		public static T FindObjectOfType<T>() where T : Object => live.OfType<T>().FirstOrDefault();

		internal void Kill()
		{
			if (destroyed) return;
			destroyed = true;
			live.Remove(this);
			Release();
		}

		internal virtual void Release() { }
	}

	public static class Resources
	{
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public Transform transform;
		public int layer;

		public GameObject(string name)
		{
			this.name = name;
			transform = AddComponent<Transform>();
		}

		public T AddComponent<T>() where T : Component, new()
		{
			var c = new T { gameObject = this };
			if (c is Transform && transform != null) { transform.Kill(); transform = c as Transform; }
			components.Add(c);
			if (c is ParticleSystem) AddComponent<ParticleSystemRenderer>();
			(c as MonoBehaviour)?.Send("Awake");
			return c;
		}

		public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

		internal override void Release()
		{
			foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
			foreach (var c in components.ToArray()) c.Kill();
			transform.SetParent(null, true);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public Transform transform => gameObject.transform;
		public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

		public T GetComponentInParent<T>() where T : class
		{
			for (var t = transform; t != null; t = t.parent)
			{
				var c = t.GetComponent<T>();
				if (c != null) return c;
			}
			return null;
		}

		internal override void Release() => gameObject.components.Remove(this);
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
		public bool isActiveAndEnabled => enabled && !destroyed;
	}

	public class MonoBehaviour : Behaviour
	{
		internal void Send(string message, params object[] args)
		{
			var m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			try { m?.Invoke(this, args); }
			catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
		}

		internal override void Release()
		{
			base.Release();
			Send("OnDestroy");
		}
	}

	/// <summary>Positions and rotations are kept in world space; scales multiply down the hierarchy.</summary>
	public class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 position;
		public Quaternion rotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;
		public Transform parent { get; private set; }

		public Vector3 lossyScale => parent == null ? localScale
			: new Vector3(localScale.x * parent.lossyScale.x, localScale.y * parent.lossyScale.y, localScale.z * parent.lossyScale.z);
		public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

		/// <summary>
		/// worldPositionStays is ignored and the fields are left untouched, so lossyScale changes
		/// with the new parent, whereas Unity with true adjusts the local values to keep world
		/// position, rotation and scale.
		/// </summary>
		public void SetParent(Transform p, bool worldPositionStays)
		{
			parent?.children.Remove(this);
			parent = p;
			p?.children.Add(this);
		}

		public void Rotate(float x, float y, float z, Space space)
		{
			rotation = space == Space.Self ? rotation * Quaternion.Euler(x, y, z) : Quaternion.Euler(x, y, z) * rotation;
		}
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float unscaledTime { get; internal set; }
		public static float unscaledDeltaTime { get; internal set; }
		public static int frameCount { get; internal set; }
	}

	public static class Input
	{
		internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
		public static bool GetKeyDown(KeyCode key) => down.Contains(key);
	}

	public static class Screen
	{
		/// <summary>
		/// Plain fields that can be set, unlike Unity's read-only Screen.width and Screen.height.
		/// </summary>
		public static int width = 1920, height = 1080;
	}

	/// <summary>What the host program (the game's player loop) calls.</summary>
	public static class Host
	{
		/// <summary>The key is down during the next frame.</summary>
		public static void Press(KeyCode key) => Input.pressed.Add(key);

		public static void Frame(float dt)
		{
			Time.frameCount++;
			Time.deltaTime = Time.unscaledDeltaTime = dt;
			Time.time += dt;
			Time.unscaledTime += dt;
			Input.down.UnionWith(Input.pressed);
			Input.pressed.Clear();
			Call("Update");
			foreach (var ps in Object.live.OfType<ParticleSystem>().ToArray()) ps.Step(dt);
			Call("LateUpdate");
			Event.current.type = EventType.Layout;
			Call("OnGUI");
			GUI.drawn.Clear();
			Event.current.type = EventType.Repaint;
			Call("OnGUI");
			Input.down.Clear();
			while (Object.doomed.Count > 0)
			{
				var o = Object.doomed[0];
				Object.doomed.RemoveAt(0);
				o.Kill();
			}
		}

		/// <summary>
		/// Only the named message is sent, so Start, OnEnable and FixedUpdate are never called in
		/// this stub, unlike Unity.
		/// </summary>
		static void Call(string message)
		{
			foreach (var b in Object.live.OfType<MonoBehaviour>().ToArray())
				if (b.isActiveAndEnabled) b.Send(message);
		}
	}
}
