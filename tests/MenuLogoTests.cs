/*
 * Checks the logo drawn over the title screen (AccountLoader) and the main menu (MainMenu) by
 * searching GUI.drawn. Host.Frame clears that list between the layout and repaint passes, so after
 * a frame it holds only that frame's repaint draws. Logo() returns the first entry with a texture
 * other than the white one, or null if there is none. Positions and sizes are checked in pixels on
 * a 1920 by 1080 screen.
 */
using System;
using System.IO;
using UnityEngine;
using Voxels.TowerDefense.UI;
using Xunit;

namespace BloodGore.Tests
{
	public class MenuLogoTests
	{
		static GUI.Drawn? Logo()
		{
			foreach (var d in GUI.drawn)
				if (d.texture != null && d.texture != Texture2D.whiteTexture) return d;
			return null;
		}

		[Fact]
		public void TitleScreenLogoFadesInAndSlidesDownUnderTheGamesLogo()
		{
			Run.Level();
			var title = new GameObject("AccountLoader").AddComponent<AccountLoader>();
			title.isOpen = true;
			// Up to 60 frames are played until the logo first appears. At that moment it is almost
			// transparent, with alpha under 0.1, and it is fully opaque 0.4 seconds later.
			for (int i = 0; i < 60 && Logo() == null; i++) Run.Play(1f / 60f);
			var first = Logo().Value;
			Assert.True(first.color.a < 0.1f);
			Run.Play(0.4f);
			Assert.Equal(1f, Logo().Value.color.a);
			Run.Play(1f);
			// Once settled, the logo is 129.6 high and centred at x 960. Its top is 444 less 0.12
			// of its height, about 428.45, which is lower than where it started, so the logo
			// slides down.
			var r = Logo().Value.rect;
			Assert.Equal(129.6f, r.height, 3);
			Assert.Equal(960f, r.center.x, 3);
			Assert.Equal(444f - 0.12f * 129.6f, r.y, 3);
			Assert.True(first.rect.y < r.y);

			// At width 800 with MenuLogoScale 2 the logo is 560 wide, so its size follows the
			// screen width. The width is set back to 1920 afterwards.
			Screen.width = 800;
			BloodGorePlugin.MenuLogoScale.Value = 2f;
			Run.Play(1f / 60f);
			Assert.Equal(560f, Logo().Value.rect.width, 3);
			Screen.width = 1920;
		}

		[Fact]
		public void MainMenuLogoSitsAtTheTopRight()
		{
			Run.Level();
			var menu = new GameObject("MainMenu").AddComponent<MainMenu>();
			menu.isOpen = true;
			Run.Play(1f);
			// In the main menu the logo is 91.8 high and keeps a 21.6 margin from the right and
			// top edges.
			var r = Logo().Value.rect;
			Assert.Equal(91.8f, r.height, 3);
			Assert.Equal(1920f - 21.6f, r.xMax, 3);
			Assert.Equal(21.6f, r.y, 3);
		}

		[Fact]
		public void NothingIsDrawnWithLogoMenuOffOrThePngMissing()
		{
			Run.Level();
			var menu = new GameObject("MainMenu").AddComponent<MainMenu>();
			menu.isOpen = true;
			BloodGorePlugin.MenuLogo.Value = false;
			Run.Play(1f);
			Assert.Null(Logo());
			BloodGorePlugin.MenuLogo.Value = true;

			string png = Path.Combine(BloodGorePlugin.ModDir, "textures", "Titre_BloodGore.png");
			var loaded = UnityEngine.Object.FindObjectOfType<MenuLogo>();
			var output = Console.Out;
			var log = new StringWriter();
			// The png is renamed and is restored in finally even if an assertion fails. A fresh
			// MenuLogo added while the file is missing draws nothing and writes the missing path
			// to the redirected console exactly once.
			File.Move(png, png + ".bak");
			try
			{
				loaded.enabled = false;
				var fresh = loaded.gameObject.AddComponent<MenuLogo>();
				Console.SetOut(log);
				Run.Play(1f);
				Assert.Null(Logo());
				Assert.Single(log.ToString().Split('\n'), l => l.Contains("Logo introuvable : " + png));
				UnityEngine.Object.Destroy(fresh);
			}
			finally
			{
				Console.SetOut(output);
				File.Move(png + ".bak", png);
				loaded.enabled = true;
			}
		}
	}
}
