// The start: does the mod loader's part and the game's part, no more.
using System;
using BloodGore;
using UnityEngine;

static class Program
{
	static void Main()
	{
		// The mod loader's part: the plugin goes on a GameObject, which runs its Awake.
		Console.WriteLine("[Info   :BepInEx] Loading [Blood Gore Édition 1.0.0]");
		new GameObject("BepInEx_Manager").AddComponent<BloodGorePlugin>();
		Play(0.1f);
	}

	static void Play(float seconds)
	{
		for (float t = 0f; t < seconds; t += 1f / 60f) Host.Frame(1f / 60f);
	}
}
