using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using RTM.UISystem;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.UI;

namespace BloodGore
{
	/// <summary>
	/// Affiche le logo "Blood Gore" sur l'écran titre et le menu principal.
	/// Le logo est dessiné en IMGUI par-dessus l'interface du jeu : sur l'écran titre il
	/// reprend la place du conteneur du logo du jeu, sur le menu principal il se pose
	/// en haut à droite.
	/// </summary>
	public class MenuLogo : MonoBehaviour
	{
		private AccountLoader title;
		private MainMenu mainMenu;

		/// <summary>Conteneur du logo de l'écran titre et son rectangle écran (y vers le bas).</summary>
		private RectTransform logo;
		private Rect logoScreen;

		private bool onTitle;
		private bool onMain;
		private float nextCheck;

		// ---- Le logo, dessiné en pur IMGUI (aucun composant d'UI).
		private Texture2D tex;
		private bool texTried;
		private float alpha;
		private float drip;

		private Texture2D Tex()
		{
			// Loading is tried only once. If the file is missing or fails to decode, this keeps
			// returning null and OnGUI draws nothing, with no retry each frame.
			if (tex != null || texTried) return tex;
			texTried = true;
			try
			{
				string png = Path.Combine(BloodGorePlugin.ModDir, Path.Combine("textures", "Titre_BloodGore.png"));
				if (File.Exists(png))
				{
					// The 2x2 size is only a starting size, because LoadImage resizes the texture
					// to the PNG's own dimensions.
					tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
					tex.LoadImage(File.ReadAllBytes(png));
					tex.filterMode = FilterMode.Bilinear;
					tex.wrapMode = TextureWrapMode.Clamp;
					UnityEngine.Object.DontDestroyOnLoad(tex);
				}
				else BloodGorePlugin.Log.LogWarning("Logo introuvable : " + png);
			}
			catch (Exception e) { BloodGorePlugin.Log.LogWarning("Logo : " + e.Message); }
			return tex;
		}

		// ---- Conteneur du logo de l'écran titre (champ privé du jeu).
		private static readonly FieldInfo logoContainerField = AccessTools.Field(typeof(AccountLoader), "logoContainer");

		private void Update()
		{
			// This polls every 0.4 s on unscaled time, so it keeps working while the game is
			// paused and avoids calling FindObjectOfType every frame.
			if (Time.unscaledTime < this.nextCheck) return;
			this.nextCheck = Time.unscaledTime + 0.4f;

			if (!BloodGorePlugin.MenuLogo.Value)
			{
				this.onTitle = this.onMain = false;
				return;
			}
			try
			{
				if (this.title == null) this.title = UnityEngine.Object.FindObjectOfType<AccountLoader>();
				if (this.mainMenu == null) this.mainMenu = UnityEngine.Object.FindObjectOfType<MainMenu>();

				this.onTitle = this.title != null && this.title.isOpen && this.title.isActiveAndEnabled;
				// The title screen takes priority, so only one layout is ever chosen.
				this.onMain = !this.onTitle && this.mainMenu != null && this.mainMenu.isOpen;
				// Sur l'écran titre, le logo suit la place du conteneur du jeu.
				if (this.onTitle) FindLogo();
			}
			catch { this.onTitle = this.onMain = false; }
		}

		/// <summary>
		/// Rectangle écran (origine en haut à gauche) du conteneur du logo de l'écran titre,
		/// d'après son RectTransform.
		/// </summary>
		private void FindLogo()
		{
			if (this.logo == null && logoContainerField != null) this.logo = logoContainerField.GetValue(this.title) as RectTransform;
			this.logoScreen = new Rect(0, 0, 0, 0);
			if (this.logo == null) return;
			Vector3[] c = new Vector3[4];
			this.logo.GetWorldCorners(c);
			Canvas cv = this.logo.GetComponentInParent<Canvas>();
			// An overlay canvas maps world corners straight to the screen, so it needs a null
			// camera.
			Camera cam = cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
			Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
			Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
			float x0 = Mathf.Min(a.x, b.x), x1 = Mathf.Max(a.x, b.x);
			float y0 = Mathf.Min(a.y, b.y), y1 = Mathf.Max(a.y, b.y);
			// Screen points have y up and IMGUI has y down. With a height of 1080, y0 = 100 and y1
			// = 300 give a rect from 780 to 980.
			this.logoScreen = Rect.MinMaxRect(x0, Screen.height - y1, x1, Screen.height - y0);
		}

		private void OnGUI()
		{
			if (Event.current.type != EventType.Repaint) return;
			bool want = (this.onTitle || this.onMain) && BloodGorePlugin.MenuLogo.Value;
			this.alpha = Mathf.MoveTowards(this.alpha, want ? 1f : 0f, Time.unscaledDeltaTime * 2.5f);
			// The fade lasts about 0.4 s. Drawing happens only on Repaint.
			if (this.alpha <= 0f) return;
			Texture2D t = Tex();
			if (t == null) return;

			float a = (float)t.width / t.height;
			float s = BloodGorePlugin.MenuLogoScale.Value;
			Rect r;
			if (this.onTitle)
			{
				float h = Screen.height * 0.12f * s;
				float w = h * a;
				// Width is capped at 70% of the screen and the height is recomputed to keep the
				// aspect. At 1080 high and scale 1, h = 129.6.
				if (w > Screen.width * 0.7f) { w = Screen.width * 0.7f; h = w / a; }
				float cx = this.logoScreen.width > 1f ? this.logoScreen.center.x : Screen.width / 2f;
				// A height above 1 means FindLogo found the container. The logo then sits just
				// under it, overlapping it by 12% of its own height.
				float y = this.logoScreen.height > 1f ? this.logoScreen.yMax - h * 0.12f : Screen.height * 0.32f;
				// Légère coulure à l'apparition.
				this.drip = Mathf.MoveTowards(this.drip, 1f, Time.unscaledDeltaTime * 0.8f);
				// The drip goes from 0 to 1 in 1.25 s, so the logo slides down from 25% of its
				// height above its final place.
				y -= (1f - Mathf.SmoothStep(0f, 1f, this.drip)) * h * 0.25f;
				r = new Rect(cx - w / 2f, y, w, h);
			}
			else
			{
				this.drip = 0f;
				float h = Screen.height * 0.085f * s;
				float w = h * a;
				// The logo goes in the top-right corner, with a margin of 2% of the screen height
				// from both edges.
				r = new Rect(Screen.width - w - Screen.height * 0.02f, Screen.height * 0.02f, w, h);
			}

			// Teinte blanche, alpha d'apparition.
			Color save = GUI.color;
			GUI.color = new Color(1f, 1f, 1f, this.alpha);
			GUI.DrawTexture(r, t, ScaleMode.ScaleToFit, true);
			GUI.color = save;
		}
	}
}
