// The start: does the mod loader's part and the game's part, no more, and prints what a player
// would see: the live drops and gibs, the fountains, the stains, the slicks, what is drawn.
using System;
using System.IO;
using System.Linq;
using BloodGore;
using HarmonyLib;
using SpriteMagic;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.UI;

static class Program
{
	/// <summary>
	/// Kept so Toggle and the config steps can reach plugin.Config, for the path of the file it
	/// writes and for Reload.
	/// </summary>
	static BloodGorePlugin plugin;
	/// <summary>
	/// The level in play. Spawn places agents on it and Show counts its painter's stamps, so it is
	/// replaced when the level is loaded again for the on/off section.
	/// </summary>
	static Island island;

	static void Main()
	{
		// The mod loader's part: the plugin goes on a GameObject, which runs its Awake.
		Console.WriteLine("[Info   :BepInEx] Loading [Blood Gore Édition 1.0.0]");
		plugin = new GameObject("BepInEx_Manager").AddComponent<BloodGorePlugin>();
		// Steps about six frames of 1/60 s before any level exists.
		Play(0.1f);

		// The game's part.
		UnityEngine.Random.InitState(7);
		island = Level.Load();
		Console.WriteLine("\n== Colours");
		ShaderConstants.SetColors();
		Console.WriteLine("SetColors, SangRetravaille on: _BloodColor " + Shader.GetGlobalVector("_BloodColor"));
		// SetColors runs with DarkBlood true, then false, then true again. Each print shows the
		// _BloodColor global for one value, and the rest of the run keeps the colour of the true
		// setting.
		BloodGorePlugin.DarkBlood.Value = false;
		ShaderConstants.SetColors();
		Console.WriteLine("SetColors, SangRetravaille off: _BloodColor " + Shader.GetGlobalVector("_BloodColor"));
		BloodGorePlugin.DarkBlood.Value = true;
		ShaderConstants.SetColors();

		Console.WriteLine("\n== Battle");
		// Health 10 here and 0.1 for most agents below; the " (killed)" suffix printed by Hit
		// tells the outcomes apart.
		var a = Spawn(-1f, 0f, 10f);
		Hit(a, new Attack { damage = 0.5f, pos = a.chestPos, direction = new Vector3(1f, 0f, 0f) }, "a hit, damage 0.5 (str 1.5, 33 drops)");
		Hit(a, new Attack { damage = 0.2f, pos = a.chestPos + new Vector3(3f, 0f, 0f) }, "a hit 3 away from the chest, damage 0.2 (22 drops)");
		// Newest gives the position of the last particle in the drops system's list, printed
		// beside the chest to compare the two.
		Console.WriteLine($"  : the newest drop from {Newest()}, at the chest {a.chestPos}");
		Hit(a, new Attack { damage = 1f, ignore = true }, "an attack with ignore set");
		var b = Spawn(-0.5f, 0.5f, 0.1f);
		// DismemberChance is 0 here, 1 for the loop below and 0.45 after it, so each section runs
		// with a known chance.
		BloodGorePlugin.DismemberChance.Value = 0f;
		Hit(b, new Attack { damage = 0.5f }, "the killing blow, no dismembering: gibs and a bleeding fountain");
		Hit(b, new Attack { damage = 0.5f }, "a hit on a body already down: a trickle of 9 drops");
		for (int i = 0; i < 3; i++)
		{
			b.transform.position += new Vector3(0.2f, 0f, 0f);
			Play(0.3f);
			// Reads the first entry of GoreFX's private fountains list with Harmony's Traverse,
			// then that entry's pos field. The index throws if the list is empty by then.
			var fountain = Traverse.Create(GoreFX.Instance).Field("fountains").GetValue<System.Collections.IList>()[0];
			Show($"{0.3f * (i + 1):F1} s later, the body dragged to its chest at {b.chestPos}, the fountain at {Traverse.Create(fountain).Field("pos").GetValue()}");
		}
		Hit(Spawn(0f, -0.5f, 0.1f), new Attack { damage = 3f }, "a heavy killing blow (damage 3): an explosion");
		BloodGorePlugin.DismemberChance.Value = 1f;
		for (int i = 0; i < 4; i++)
		{
			// Gibs are counted before and after each blow. A rise of exactly 2 is printed as a
			// decapitation and any other rise as a tear-off; Count gives 0 while no gibs system
			// exists.
			int gibs = Count("BloodGore_Gibs");
			Hit(Spawn(0.5f, -1f + i * 0.5f, 0.1f), new Attack { damage = 0.5f }, "a dismembering killing blow");
			Console.WriteLine(Count("BloodGore_Gibs") - gibs == 2 ? "  : a decapitation, head and helmet flying" : "  : a tear-off");
		}
		BloodGorePlugin.DismemberChance.Value = 0.45f;
		var c = Spawn(1f, 1f, 1f);
		// Smash gets a Collision with one contact here and an empty contacts array below, so the
		// with-contact and no-contact cases are each tried.
		c.GetComponent<Ragdoller>().Smash(new Collision { contacts = new[] { new ContactPoint { point = new Vector3(1.2f, 0.4f, 1f), normal = Vector3.up } } });
		Show("Ragdoller.Smash: an explosion at the contact point, newest drop from " + Newest());
		c.GetComponent<Ragdoller>().Smash(new Collision { contacts = new ContactPoint[0] });
		Show("Ragdoller.Smash with no contact: an explosion at the chest, newest drop from " + Newest());
		// Emptying the drops system before a single frame leaves in the next count only the drops
		// made during that frame.
		Drops.Clear();
		Play(1f / 60f);
		Show("the drops cleared and one frame on: splatter from the gibs in flight, and the fountains");
		Play(1.5f);
		Show("1.5 s later");

		Console.WriteLine("\n== Ground and sea");
		BloodGorePlugin.GroundBlood.Value = false;
		// The stamp count is taken before the explosion, so the difference after 1 s counts only
		// stamps made with GroundBlood off.
		int stamps = island.painter.painted.Count;
		Hit(Spawn(-1.5f, 1.5f, 0.1f), new Attack { damage = 3f }, "with TachesAuSol off, an explosion");
		Play(1f);
		Show($"1 s later, {island.painter.painted.Count - stamps} new terrain stamps");
		BloodGorePlugin.GroundBlood.Value = true;
		var d = Spawn(1.5f, -1.5f, 1f);
		d.GetComponent<Death>().Die(d.navPos);
		Show("Death.Die on the ground: a spurt and a splash queued");
		Play(0.5f);
		Show("0.5 s later: the splash painted");
		// The optional y argument puts e at -0.05 and f at -0.3 instead of the default 0.3.
		var e = Spawn(2.5f, 0f, 1f, -0.05f);
		e.GetComponent<Death>().Die(e.navPos);
		Show("Death.Die in the water: a slick as well");
		var f = Spawn(-2.5f, 0f, 1f, -0.3f);
		f.FinalDeath();
		Show("Agent.FinalDeath of an agent off the nav mesh at -0.3: a big slick, two beside it, a spurt");
		Spawn(0f, 1f, 1f).FinalDeath();
		Show("Agent.FinalDeath of an agent alive on the nav mesh");
		Hit(Spawn(1.9f, 1.9f, 0.1f), new Attack { damage = 3f, direction = new Vector3(1f, 0f, 1f) }, "an explosion at the island's edge");
		Play(1.5f);
		Show("1.5 s later: drops and gibs fallen into the sea are slicks");
		// The run container is scaled by 2 before the slick is read, so its lossyScale includes
		// the parent's scale. Last takes the final WaterBlood the search returns.
		island.runContainer.localScale = new Vector3(2f, 2f, 2f);
		Play(1f / 60f);
		var slick = Resources.FindObjectsOfTypeAll<WaterBlood>().Last();
		for (int i = 0; i < 3; i++)
		{
			var sr = slick.GetComponent<SpriteRenderer>();
			Console.WriteLine($"  a slick under {slick.transform.parent.name} (scale 2): world size {slick.transform.lossyScale.x:F2}, "
				+ $"its side towards {slick.transform.rotation * new Vector3(1f, 0f, 0f)}, colour {sr.color}");
			Play(10f);
		}
		// Slicks counts every WaterBlood, so the difference across these two spills, 0.05 apart,
		// is the number of slicks they added.
		int before = Slicks();
		WaterBlood.Spill(new Vector3(-3f, GoreFX.WaterLevel, -3f), 1f, island.runContainer);
		WaterBlood.Spill(new Vector3(-3.05f, GoreFX.WaterLevel, -3f), 1f, island.runContainer);
		Console.WriteLine($"  two spills side by side: {Slicks() - before} new slick");
		// Spills 1 unit apart along x, from -30 to 169 at z 30, instead of 0.05 apart as above.
		for (int i = 0; i < 200; i++) WaterBlood.Spill(new Vector3(-30f + i, GoreFX.WaterLevel, 30f), 1f, island.runContainer);
		Play(1f / 60f);
		Show("200 spills apart: at most 160 slicks");
		BloodGorePlugin.WaterBloodDuration.Value = 5f;
		// 5.1 s runs just past the 5 s duration set on the line above.
		Play(5.1f);
		Show("DureeTachesEau set to 5, 5 s later");
		BloodGorePlugin.WaterBlood.Value = false;
		Hit(Spawn(1.9f, -1.9f, 0.1f), new Attack { damage = 3f }, "with SangDansLEau off, an explosion at the edge");
		Play(1.5f);
		Show("1.5 s later");
		BloodGorePlugin.WaterBlood.Value = true;
		BloodGorePlugin.WaterBloodDuration.Value = 45f;
		Hit(Spawn(1.9f, 0f, 0.1f), new Attack { damage = 0.5f }, "a killing blow at the edge");
		Play(0.5f);
		Show("0.5 s later");
		UnityEngine.Object.Destroy(island.runContainer.gameObject);
		Play(2f / 60f);
		Show("the game ends the run and destroys its run container");

		Console.WriteLine("\n== On/off key");
		// A new level is needed because the old run container was destroyed; island is replaced so
		// that Spawn and Show use the new one.
		island = Level.Load();
		var g = Spawn(0f, 0f, 10f);
		Hit(g, new Attack { damage = 0.5f }, "a hit");
		Toggle(KeyCode.F10);
		Hit(g, new Attack { damage = 0.5f }, "a hit while off");
		Play(2.5f);
		Console.WriteLine($"  2.5 s later, banner: {Banner()}");
		Toggle(KeyCode.F10);
		Hit(g, new Attack { damage = 0.5f }, "a hit once on again");
		string config = plugin.Config.ConfigFilePath;
		// Changes the key in the file as plain text. Replace changes nothing unless the line reads
		// exactly "ToucheActivation = F10".
		File.WriteAllText(config, File.ReadAllText(config).Replace("ToucheActivation = F10", "ToucheActivation = F9"));
		Play(2.5f);
		Console.WriteLine("ToucheActivation = F9 in the config file, at the next start:");
		// Reload reads the file again and saves it. F10 is then pressed once and F9 twice to show
		// which key now toggles.
		plugin.Config.Reload();
		Toggle(KeyCode.F10);
		Toggle(KeyCode.F9);
		Toggle(KeyCode.F9);
		// Setting the value through Value saves the file, so F10 is written back for the next
		// start.
		BloodGorePlugin.ToggleKey.Value = KeyCode.F10;
		Play(2.5f);
		Hit(g, new Attack { damage = 0.5f }, "a hit");
		Profile.userSettings.showBlood = false;
		Play(1f / 60f);
		Show("the game's own blood setting off, one frame on");
		Hit(g, new Attack { damage = 0.5f }, "a hit");
		Profile.userSettings.showBlood = true;

		Console.WriteLine("\n== Menus");
		var title = new GameObject("AccountLoader").AddComponent<AccountLoader>();
		// The logo is sampled every 0.2 s while the title screen is open, so its alpha can be
		// followed over time.
		title.isOpen = true;
		for (int i = 0; i < 4; i++)
		{
			Play(0.2f);
			Console.WriteLine($"title screen, {0.2f * (i + 1):F1} s: {Logo()}");
		}
		title.isOpen = false;
		new GameObject("MainMenu").AddComponent<MainMenu>().isOpen = true;
		Play(0.5f);
		Console.WriteLine("main menu: " + Logo());
		BloodGorePlugin.MenuLogo.Value = false;
		Play(0.5f);
		Console.WriteLine("LogoMenu off: " + Logo());
		BloodGorePlugin.MenuLogo.Value = true;
		// A fresh start with the PNG missing.
		string png = Path.Combine(BloodGorePlugin.ModDir, "textures", "Titre_BloodGore.png");
		// The PNG is renamed and a new MenuLogo is added beside the disabled one, so the new
		// component starts without the file. The rename is undone at the end; an exception before
		// that leaves the file renamed.
		File.Move(png, png + ".bak");
		var manager = UnityEngine.Object.FindObjectOfType<MenuLogo>();
		manager.enabled = false;
		manager.gameObject.AddComponent<MenuLogo>();
		Play(1f);
		Console.WriteLine("the PNG missing: " + Logo());
		File.Move(png + ".bak", png);
	}

	/// <summary>
	/// Health is set after Level.Spawn, so it overrides whatever the spawn gave. y defaults to 0.3.
	/// </summary>
	static Agent Spawn(float x, float z, float health, float y = 0.3f)
	{
		var agent = Level.Spawn(island, new Vector3(x, y, z));
		agent.health = health;
		return agent;
	}

	static void Hit(Agent agent, Attack attack, string what)
	{
		// The bool from DealDamage decides whether " (killed)" is appended to the printed line.
		bool killed = agent.DealDamage(attack);
		Show(what + (killed ? " (killed)" : ""));
	}

	static void Toggle(KeyCode key)
	{
		// One frame runs after the press so the key is seen within that frame. First throws if no
		// line of the file starts with "Active".
		Host.Press(key);
		Play(1f / 60f);
		Console.WriteLine($"{key} pressed: Active = {BloodGorePlugin.Enabled.Value}, in the file: "
			+ File.ReadAllLines(plugin.Config.ConfigFilePath).First(l => l.StartsWith("Active")) + ", banner: " + Banner());
		Show("  now");
	}

	static void Play(float seconds)
	{
		// Steps fixed 1/60 s frames while the running total is below seconds. Play(1f / 60f) runs
		// one frame and Play(0.5f) about 30; float drift can add one frame at exact multiples.
		for (float t = 0f; t < seconds; t += 1f / 60f) Host.Frame(1f / 60f);
	}

	/// <summary>
	/// First throws when no system named BloodGore_Drops exists, unlike Count below, which gives 0.
	/// </summary>
	static ParticleSystem Drops => Resources.FindObjectsOfTypeAll<ParticleSystem>().First(p => p.name == "BloodGore_Drops");
	static int Count(string system) => Resources.FindObjectsOfTypeAll<ParticleSystem>().FirstOrDefault(p => p.name == system)?.particleCount ?? 0;
	static int Slicks() => Resources.FindObjectsOfTypeAll<WaterBlood>().Length;

	static Vector3 Newest()
	{
		// The buffer holds every drop and the index is the count GetParticles copied minus one.
		// With no drops the index is -1 and the access throws.
		var all = new ParticleSystem.Particle[Drops.particleCount];
		return all[Drops.GetParticles(all) - 1].position;
	}

	/// <summary>
	/// Takes the first draw of the frame that has text, which only GUI.Label sets in the GUI stub;
	/// gives "none" when there is no such draw.
	/// </summary>
	static string Banner() => GUI.drawn.Where(d => d.text != null).Select(d => $"\"{d.text}\" at {d.rect}").FirstOrDefault() ?? "none";
	/// <summary>
	/// Takes the first draw whose texture is not Texture2D.whiteTexture and prints its rectangle
	/// and alpha.
	/// </summary>
	static string Logo() => GUI.drawn.Where(d => d.texture != Texture2D.whiteTexture).Select(d => $"logo at {d.rect}, alpha {d.color.a:F2}").FirstOrDefault() ?? "nothing drawn";

	static void Show(string what)
	{
		// bloodDecal is a private static field of Death, read with Harmony's AccessTools. The
		// fountain count is read through Traverse.
		var decal = (SpriteStamp)AccessTools.Field(typeof(Death), "bloodDecal").GetValue(null);
		int fountains = Traverse.Create(GoreFX.Instance).Field("fountains").Property("Count").GetValue<int>();
		Console.WriteLine($"{what}: {Count("BloodGore_Drops")} drops, {Count("BloodGore_Gibs")} gibs, {fountains} fountains"
			+ $" | ground: {island.painter.painted.Count} stamps, {decal.stamped.Count} decals | sea: {Slicks()} slicks");
	}
}
