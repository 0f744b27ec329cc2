using System.Collections.Generic;
using UnityEngine;

namespace BloodGore
{
	/// <summary>
	/// Le sang qui tombe à la mer : un voile qui flotte et s'étire sur l'eau, puis s'efface.
	/// </summary>
	public class WaterBlood : MonoBehaviour
	{
		// ----- voile -----
		private const int MaxSlicks = 160;

		/// <summary>
		/// This list is shared by all slicks, oldest first. The cap evicts index 0.
		/// </summary>
		private static readonly List<WaterBlood> live = new List<WaterBlood>();

		private static Sprite[] sprites;
		private static Material material;

		private SpriteRenderer sr;
		private float born;
		private float strength;
		private float targetSize;
		private float size;
		private float spin;
		private float seed;

		/// <summary>Pose une nappe de sang à la surface de l'eau, ou nourrit une nappe
		/// récente toute proche.</summary>
		public static void Spill(Vector3 pos, float amount, Transform parent)
		{
			if (!GoreFX.Active || !BloodGorePlugin.WaterBlood.Value) return;

			// Intensité du mod, adoucie par la racine.
			amount *= Mathf.Sqrt(BloodGorePlugin.Intensity.Value);

			// Une nappe récente toute proche est nourrie au lieu d'en créer une nouvelle.
			for (int i = live.Count - 1; i >= 0; i--)
			{
				WaterBlood w = live[i];
				if (w == null) { live.RemoveAt(i); continue; }
				Vector3 d = w.transform.position - pos;
				d.y = 0;
				float r = w.size * 0.45f + 0.06f;
				// A slick of size 1 absorbs spills within 0.51. Only slicks younger than 60% of
				// the duration can merge.
				if (d.sqrMagnitude < r * r && Time.time - w.born < BloodGorePlugin.WaterBloodDuration.Value * 0.6f)
				{ w.Feed(amount); return; }
			}

			if (live.Count >= MaxSlicks)
			{
				WaterBlood old = live[0]; live.RemoveAt(0);
				// Destroy is deferred, and the entry is already out of the list, so OnDestroy
				// finds nothing to remove.
				if (old != null) Object.Destroy(old.gameObject);
			}

			EnsureAssets();

			var go = new GameObject("BloodGore_WaterSlick");
			int lid = LayerMaster.blood.id;
			// A negative layer id keeps the default layer.
			if (lid >= 0) go.layer = lid;
			if (parent != null) go.transform.SetParent(parent, true);
			// The small random height staggers overlapping slicks.
			go.transform.position = new Vector3(pos.x, -0.101f + Random.Range(0f, 0.003f), pos.z);
			// The 90° X rotation lays the sprite flat on the water.
			go.transform.rotation = Quaternion.Euler(90f, Random.Range(0f, 360f), 0f);

			WaterBlood slick = go.AddComponent<WaterBlood>();
			slick.sr = go.AddComponent<SpriteRenderer>();
			slick.sr.sprite = sprites[Random.Range(0, sprites.Length)];
			if (material != null) slick.sr.sharedMaterial = material;
			slick.sr.sortingOrder = 40;
			slick.born = Time.time;
			slick.seed = Random.value * 10f;
			slick.spin = Random.Range(-4f, 4f);
			// Le voile éclot d'un point puis s'étale.
			slick.size = 0.05f;
			slick.strength = 0f;
			slick.targetSize = 0f;
			slick.Feed(amount);
			// Apply runs now so the first rendered frame already has scale and colour.
			slick.Apply();
			live.Add(slick);
		}

		public static void ClearAll()
		{
			foreach (var w in live) if (w != null) Object.Destroy(w.gameObject);
			live.Clear();
		}

		private void Feed(float amount)
		{
			// Le voile s'étale avec la quantité, dans une limite.
			strength = Mathf.Min(strength + amount, 6f);
			// strength 2 gives 0.70. At the cap of 6 the size is about 1.03.
			targetSize = Mathf.Min(0.25f + 0.32f * Mathf.Sqrt(strength), 1.4f);
			// Une nappe nourrie se rafraîchit.
			born = Mathf.Max(born, Time.time - 3f);
		}

		private void Update()
		{
			float dur = BloodGorePlugin.WaterBloodDuration.Value;
			float age = Time.time - born;
			if (age > dur || !GoreFX.Active) { live.Remove(this); Object.Destroy(gameObject); return; }

			// Grossit encore un peu après la pose : l'eau s'étire, puis s'efface.
			size = Mathf.Lerp(size, targetSize * (1f + 0.6f * age / dur), Time.deltaTime * 1.6f);

			// Lente rotation de la nappe.
			transform.Rotate(0f, 0f, spin * Time.deltaTime, Space.Self);

			Apply();
		}

		private void Apply()
		{
			float dur = BloodGorePlugin.WaterBloodDuration.Value;
			float age = Time.time - born;

			// Le ressac : l'eau s'étire, respire, se défait au large.
			float phase = 1f + 0.04f * Mathf.Sin(Time.time * 1.3f + seed);
			// Dividing by the parent's scale keeps the slick's world size whatever its parent is.
			// SafeLossy avoids dividing by near zero.
			transform.localScale = new Vector3(size * phase, size / phase, 1f) / SafeLossy();

			float inA = Mathf.Clamp01(age / 0.6f);
			// With a 20 s duration, the fade starts at 9 s and reaches zero at 20 s. The fade-in
			// takes 0.6 s.
			float fade = 1f - Mathf.Clamp01((age - dur * 0.45f) / (dur * 0.55f));
			// Alpha rises with strength. From strength 5.5 up, it saturates at 1.
			float a = Mathf.Clamp01(0.35f + 0.12f * strength) * inA * fade;

			Color c = BloodGorePlugin.BloodColor.Value;
			// Frais d'abord, puis vire au rouge sombre avec le temps.
			c = Color.Lerp(c, new Color(0.32f, 0.04f, 0.05f), Mathf.Clamp01(age / dur));
			c.a = a * 0.85f;
			sr.color = c;
		}

		private float SafeLossy()
		{
			Transform p = transform.parent;
			if (p == null) return 1f;
			float s = p.lossyScale.x;
			return Mathf.Abs(s) < 1e-4f ? 1f : s;
		}

		private void OnDestroy() { live.Remove(this); }

		private static void EnsureAssets()
		{
			if (sprites != null) return;
			sprites = new Sprite[4];
			for (int i = 0; i < sprites.Length; i++) sprites[i] = MakeSlickSprite(1000 + i * 37);

			Shader sh = Shader.Find("Sprites/Default");
			if (sh != null)
			{
				var m = new Material(sh);
				m.name = "BloodGore_Water";
				// 3100 draws after the default transparent queue of 3000.
				m.renderQueue = 3100;
				material = m;
				Object.DontDestroyOnLoad(material);
			}
		}

		/// <summary>Voile plein, bord déchiré : arcs irréguliers prolongés de langues.</summary>
		private static Sprite MakeSlickSprite(int seed)
		{
			// The caller's random state is restored afterwards. Fixed seeds 1000, 1037, 1074 and
			// 1111 give the same four shapes every run.
			Random.State prev = Random.state;
			Random.InitState(seed);
			const int S = 128;
			var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
			// Le voile flotte et s'étire sur l'eau : il ne se juxtapose pas comme le sol sec.
			tex.wrapMode = TextureWrapMode.Clamp;
			tex.filterMode = FilterMode.Bilinear;
			tex.name = "BloodGore_Slick" + seed;

			// Perturbations en fréquence BASSE du bord, tirées une fois par timbre :
			// un bord de coulure étirée, pas un blob en rosette.
			var amp = new float[7];
			var phase = new float[7];
			for (int k = 0; k < amp.Length; k++)
			{
				amp[k] = Random.Range(0.02f, 0.11f) / (1f + k * 0.4f);
				phase[k] = Random.Range(0f, 6.283f);
			}

			// Des langues étirées loin du coeur : centre (x, y) et rayon (z).
			var tongues = new Vector3[6];
			for (int k = 0; k < tongues.Length; k++)
			{
				float a0 = Random.Range(0f, 6.283f), len = Random.Range(0.55f, 0.8f);
				tongues[k] = new Vector3(Mathf.Cos(a0) * len, Mathf.Sin(a0) * len, Random.Range(0.06f, 0.14f));
			}

			var px = new Color32[S * S];
			for (int y = 0; y < S; y++)
			for (int x = 0; x < S; x++)
			{
				// u and v are pixel centres in the range -1 to 1.
				float u = (x + 0.5f) / S * 2f - 1f, v = (y + 0.5f) / S * 2f - 1f;
				float r = Mathf.Sqrt(u * u + v * v);
				float ang = Mathf.Atan2(v, u);

				float bord = 0.62f;
				for (int k = 0; k < amp.Length; k++)
					bord += amp[k] * Mathf.Sin(ang * (k + 2) + phase[k]);
				// This gives a soft edge 0.12 wide.
				float c = Mathf.Clamp01((bord - r) / 0.12f);

				for (int k = 0; k < tongues.Length; k++)
				{
					Vector3 t = tongues[k];
					float r0 = Mathf.Sqrt((u - t.x) * (u - t.x) + (v - t.y) * (v - t.y));
					// Tongues are capped at 0.8 opacity.
					c = Mathf.Max(c, Mathf.Clamp01((t.z - r0) / 0.05f) * 0.8f);
				}

				// Caillouté lâche, PAS un noise rapide qui calculerait une rosette :
				// le voile est une surface d'un seul tenant, pas un pointillé.
				float grain = 0.85f + 0.15f * Mathf.PerlinNoise(u * 4 + seed, v * 4);
				c *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(1f - r / Mathf.Max(bord, 0.01f))) * grain;

				// Near-white grey lets the SpriteRenderer colour set the tint.
				byte g = (byte)(255f * (0.85f + 0.15f * grain));   // un voile est frais, PAS du sol sec
				px[y * S + x] = new Color32(g, g, g, (byte)(255f * Mathf.Clamp01(c)));
			}
			tex.SetPixels32(px);
			tex.Apply(false, false);
			Object.DontDestroyOnLoad(tex);
			Random.state = prev;

			// 128 pixels par unité : le timbre fait une unité, mis à l'échelle par la nappe.
			var s = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 128f);
			Object.DontDestroyOnLoad(s);
			return s;
		}
	}
}
