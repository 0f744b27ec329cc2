/*
 * Adds blood and gore effects to the game. Awake binds the configuration, applies the Harmony
 * patches in this assembly, and creates a hidden persistent object carrying GoreFX and MenuLogo.
 * GoreFX builds two world-space particle systems the first time a usable material is found, and
 * exposes emit methods (Spurt, Gibs, Decapitate, Explode, Bleed, PaintSplash) for other callers.
 * Each LateUpdate advances the timed fountains, removes particles that sink below the water level
 * and hands them to WaterBlood, lets moving gibs shed drops, then paints a few queued ground
 * stamps onto the tracked island. DropCollision turns a few drop impacts per frame into paint
 * requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Voxels.TowerDefense;

namespace BloodGore
{
    /// <summary>
    /// The same Guid constant is also the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin(Guid, "Blood Gore Édition", "1.0.0")]
    public class BloodGorePlugin : BaseUnityPlugin
    {
        public const string Guid = "fr.zenvevia.badnorth.bloodgore";

        /// <summary>
        /// Log and ModDir are assigned in Awake, so other code reading these statics gets null
        /// before the plugin has loaded.
        /// </summary>
        internal static ManualLogSource Log;
        internal static string ModDir;

        // — Configuration —
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// The 0.2–3 range is enforced by BepInEx. Spurt counts and fountain rates scale linearly
        /// with it, while Gibs and splash stamps scale by its square root. At 1.5, a 70-drop Spurt
        /// becomes 105 drops and 16 gibs become round(19.6) = 20.
        /// </summary>
        internal static ConfigEntry<float> Intensity;
        internal static ConfigEntry<float> DismemberChance;
        internal static ConfigEntry<bool> WaterBlood;
        internal static ConfigEntry<float> WaterBloodDuration;
        internal static ConfigEntry<bool> GroundBlood;
        internal static ConfigEntry<bool> DarkBlood;
        internal static ConfigEntry<Color> BloodColor;
        internal static ConfigEntry<bool> MenuLogo;
        internal static ConfigEntry<float> MenuLogoScale;
        internal static ConfigEntry<KeyCode> ToggleKey;

        /// <summary>
        /// Log is assigned first because the later steps log through it. GoreFX.Instance stays null
        /// until AddComponent below runs GoreFX.Awake.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            ModDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            Enabled = Config.Bind("General", "Active", true,
                "Active ou désactive tout le gore (aussi avec la touche F10 en jeu).");
            Intensity = Config.Bind("General", "Intensite", 1.5f,
                new ConfigDescription("Quantité de sang (1 = déjà très sanglant, 2 = carnage, 3 = boucherie).", new AcceptableValueRange<float>(0.2f, 3f)));
            DismemberChance = Config.Bind("General", "ChanceDemembrement", 0.45f,
                new ConfigDescription("Probabilité qu'une mort démembre / décapite l'unité (les gros impacts démembrent toujours).", new AcceptableValueRange<float>(0f, 1f)));
            WaterBlood = Config.Bind("Eau", "SangDansLEau", true,
                "Le sang coule dans la mer et la tache en rouge.");
            WaterBloodDuration = Config.Bind("Eau", "DureeTachesEau", 45f,
                new ConfigDescription("Durée (secondes) avant que les nappes de sang dans l'eau ne se dissipent.", new AcceptableValueRange<float>(5f, 300f)));
            GroundBlood = Config.Bind("Sol", "TachesAuSol", true,
                "Les gouttes de sang tachent l'herbe et la roche là où elles tombent.");
            DarkBlood = Config.Bind("Sang", "SangRetravaille", true,
                "Remplace la couleur du sang du jeu par un rouge sombre et épais.");
            BloodColor = Config.Bind("Sang", "CouleurSang", new Color(0.55f, 0.02f, 0.03f, 1f),
                "Couleur du sang retravaillé (RGBA 0-1).");
            MenuLogo = Config.Bind("Menu", "LogoMenu", true,
                "Affiche le logo « Blood Gore Édition » sur l'écran titre et le menu principal.");
            MenuLogoScale = Config.Bind("Menu", "TailleLogo", 1f,
                new ConfigDescription("Taille du logo dans le menu.", new AcceptableValueRange<float>(0.4f, 2f)));
            ToggleKey = Config.Bind("General", "ToucheActivation", KeyCode.F10,
                "Touche pour activer / désactiver le gore en jeu.");

            // Applies every Harmony-attributed class found in this plugin's assembly.
            new Harmony(Guid).PatchAll(typeof(BloodGorePlugin).Assembly);

            var go = new GameObject("BloodGoreManager");
            // HideAndDontSave keeps the manager out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad keeps its components alive across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<GoreFX>();
            go.AddComponent<MenuLogo>();

            Log.LogInfo($"Blood Gore Édition chargé (intensité {Intensity.Value}, dossier : {ModDir})");
        }
    }

    // ------------------------------------------------------------------
    // GoreFX : systèmes de particules "sang/chair", fontaines, peinture de la carte,
    // et sang dans l'eau (WaterBlood)
    // ------------------------------------------------------------------
    public class GoreFX : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if a second GoreFX were created, the latest one would win.
        /// </summary>
        internal static GoreFX Instance;

        /// <summary>
        /// A particle whose y drops below this value plus 0.005 counts as having fallen into the
        /// sea.
        /// </summary>
        public const float WaterLevel = -0.105f;

        // systèmes (calque Blood)
        ParticleSystem drops;   // gouttes rapides : traînées sur le sol, canalisées par collision
        ParticleSystem gibs;    // chair / os : objets qui ricochent

        /// <summary>
        /// ready and nextInitTry throttle the material search in EnsureReady to at most once per
        /// unscaled second.
        /// </summary>
        bool ready;
        float nextInitTry;

        // cible de peinture (île courante)
        Island island;
        /// <summary>
        /// hadContainer records that a container was seen for the current island. Update uses it to
        /// tell a destroyed container apart from one that never existed.
        /// </summary>
        Transform runContainer;
        bool hadContainer;

        /// <summary>
        /// Needs the plugin switch on and, when user settings are loaded, the game's own showBlood
        /// option.
        /// </summary>
        internal static bool Active => BloodGorePlugin.Enabled.Value
            && (Profile.userSettings == null || Profile.userSettings.showBlood);

        static float I => BloodGorePlugin.Intensity.Value;

        // -------- colors --------
        static readonly Color32[] BloodCols = {
            new Color32(120, 4, 6, 255), new Color32(150, 8, 10, 255),
            new Color32(95, 2, 4, 255), new Color32(175, 14, 16, 255), new Color32(70, 0, 2, 255) };
        static readonly Color32[] FleshCols = {
            new Color32(150, 30, 30, 255), new Color32(190, 60, 55, 255), new Color32(110, 10, 12, 255),
            new Color32(225, 170, 140, 255), new Color32(235, 225, 205, 255),
            new Color32(120, 120, 128, 255), new Color32(80, 60, 45, 255) };
        static readonly Color32[] SkinCols = {
            new Color32(232, 184, 150, 255), new Color32(214, 160, 125, 255), new Color32(190, 140, 105, 255) };

        void Awake() => Instance = this;

        // -------- init --------
        bool EnsureReady()
        {
            // Fast path. If either system has been destroyed, ready is reset so that both systems
            // are rebuilt.
            if (ready && drops != null && gibs != null) return true;
            ready = false;
            // Unscaled time keeps the retry timer running while the game is paused or time-scaled
            // to zero.
            if (Time.unscaledTime < nextInitTry) return false;
            nextInitTry = Time.unscaledTime + 1f;

            // matériau de particule
            Material particleMat = null;
            // Resources.FindObjectsOfTypeAll also returns loaded assets that no scene uses.
            // SquareParticle is preferred, with BloodSplash or DustParticles as the fallback.
            // Until one is found, every emit call returns without effect.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == "SquareParticle") { particleMat = m; break; }
            if (particleMat == null)
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && (m.name == "BloodSplash" || m.name == "DustParticles")) { particleMat = m; break; }
            if (particleMat == null) return false;

            // Drops: up to 6000 particles, gravity 2, no bounce. Gibs: up to 900 particles,
            // gravity 2.2, bounce 0.3, dampen 0.45.
            drops = MakeSystem("BloodGore_Drops", particleMat, 6000, 2f, collide: true, bounce: 0f, dampen: 0.05f);
            gibs = MakeSystem("BloodGore_Gibs", particleMat, 900, 2.2f, collide: true, bounce: 0.3f, dampen: 0.45f);
            ready = true;
            BloodGorePlugin.Log.LogInfo($"Systèmes de sang prêts (matériau : {particleMat.name}, calque Blood = {LayerMaster.blood.id})");
            return true;
        }

        /// <summary>
        /// The system never spawns particles by itself, because emission and shape are disabled and
        /// start speed is 0. It loops and plays only so that it can simulate particles pushed in
        /// through Emit with per-particle parameters.
        /// </summary>
        ParticleSystem MakeSystem(string name, Material mat, int max, float gravity, bool collide, float bounce, float dampen)
        {
            var go = new GameObject(name);
            go.hideFlags = HideFlags.DontSave;
            DontDestroyOnLoad(go);
            int layer = LayerMaster.blood.id;
            // A negative id means the blood layer is unavailable, so the object stays on the
            // default layer.
            if (layer >= 0) go.layer = layer;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space keeps emitted particles where they were spawned instead of moving with
            // the manager object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            main.startLifetime = 2f;
            main.startSpeed = 0f;
            main.startSize = 0.05f;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            if (collide)
            {
                var col = ps.collision;
                col.enabled = true;
                col.type = ParticleSystemCollisionType.World;
                col.mode = ParticleSystemCollisionMode.Collision3D;
                col.quality = ParticleSystemCollisionQuality.Medium;
                col.bounce = new ParticleSystem.MinMaxCurve(bounce);
                col.dampen = new ParticleSystem.MinMaxCurve(dampen);
                // A lifetime loss of 1 kills a non-bouncing drop on impact. Bouncing gibs lose
                // nothing.
                col.lifetimeLoss = new ParticleSystem.MinMaxCurve(bounce > 0 ? 0f : 1f);
                col.radiusScale = 0.5f;
                // tout sauf les corps, les boucliers, les projectiles, les marques et l'interface
                int mask = ~0;
                foreach (var l in new[] { LayerMaster.enBodies, LayerMaster.viBodies, LayerMaster.enShields,
                    LayerMaster.viShields, LayerMaster.enProjectiles, LayerMaster.viProjectiles, LayerMaster.blood, LayerMaster.landings })
                    if (l.id >= 0) mask &= ~(1 << l.id);
                col.collidesWith = mask;
                // Only the drop system raises collision messages, and only it gets a DropCollision
                // component to receive them.
                col.sendCollisionMessages = bounce <= 0f; // gouttes seulement : peinture du sol
                if (bounce <= 0f) go.AddComponent<DropCollision>().ps = ps;
            }
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = mat;
            r.sortingFudge = -2f;
            r.minParticleSize = 0f;
            // Caps a particle's on-screen size at half the viewport.
            r.maxParticleSize = 0.5f;
            ps.Play();
            return ps;
        }

        // -------- api --------
        internal void TrackIsland(Agent agent)
        {
            // Follows the island of the agent's faction. Switching islands adopts that island's
            // container. On the same island, a container that appears later is picked up once. Any
            // exception is swallowed, which leaves the tracking unchanged.
            try
            {
                if (agent == null || agent.faction == null) return;
                var isl = agent.faction.island;
                if (isl == null) return;
                if (isl != island)
                {
                    island = isl;
                    runContainer = isl.runContainer;
                    hadContainer = runContainer != null;
                }
                else if (runContainer == null && isl.runContainer != null)
                {
                    runContainer = isl.runContainer;
                    hadContainer = true;
                }
            }
            catch { }
        }

        internal Transform Container => runContainer;

        // pulvérisation de gouttes (mort, coup par le côté)
        internal void Spurt(Vector3 pos, Vector3 dir, int count, float speed, float spread = 0.6f)
        {
            // Example: count 26 at intensity 1.5 gives 39 drops. A near-zero direction falls back
            // to straight up, so Normalize never works on a zero vector.
            if (!Active || !EnsureReady()) return;
            count = Mathf.RoundToInt(count * I);
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.up;
            dir.Normalize();
            var p = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                // Each drop aims along dir plus a random offset scaled by spread, plus an upward
                // bias of 0.1–0.7, so sprays always arc upward a little.
                Vector3 d = (dir + UnityEngine.Random.insideUnitSphere * spread + Vector3.up * UnityEngine.Random.Range(0.1f, 0.7f)).normalized;
                p.position = pos + UnityEngine.Random.insideUnitSphere * 0.02f;
                p.velocity = d * speed * UnityEngine.Random.Range(0.35f, 1.15f);
                // About 12% of drops are 1.6 times larger.
                p.startSize = UnityEngine.Random.Range(0.018f, 0.05f) * (UnityEngine.Random.value < 0.12f ? 1.6f : 1f);
                p.startLifetime = UnityEngine.Random.Range(1.2f, 2.4f);
                p.startColor = BloodCols[UnityEngine.Random.Range(0, BloodCols.Length)];
                p.rotation = UnityEngine.Random.Range(0f, 360f);
                drops.Emit(p, 1);
            }
        }

        // éclats de chair / os qui ricochent
        internal void Gibs(Vector3 pos, Vector3 dir, int count, float speed)
        {
            if (!Active || !EnsureReady()) return;
            // Square-root scaling keeps gib counts moderate: 16 gibs at intensity 3 give
            // round(27.7) = 28.
            count = Mathf.RoundToInt(count * Mathf.Sqrt(I));
            var p = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                Vector3 d = (dir.normalized * 0.6f + UnityEngine.Random.insideUnitSphere + Vector3.up * UnityEngine.Random.Range(0.5f, 1.3f)).normalized;
                p.position = pos + UnityEngine.Random.insideUnitSphere * 0.04f;
                p.velocity = d * speed * UnityEngine.Random.Range(0.4f, 1.1f);
                p.startSize = UnityEngine.Random.Range(0.025f, 0.06f);
                // Lifetime is 6–11 s multiplied by intensity clamped to 1–2, so gibs can linger up
                // to 22 s.
                p.startLifetime = UnityEngine.Random.Range(6f, 11f) * Mathf.Clamp(I, 1f, 2f);
                p.startColor = FleshCols[UnityEngine.Random.Range(0, FleshCols.Length)];
                p.rotation = UnityEngine.Random.Range(0f, 360f);
                p.angularVelocity = UnityEngine.Random.Range(-720f, 720f);
                gibs.Emit(p, 1);
            }
        }

        // décapitation : la tête part en l'air + fontaine de sang du cou
        internal void Decapitate(Agent agent, Vector3 neck, Vector3 dir)
        {
            // Emits the head as one gib, sized by agent.scale with a floor of 0.6 and a default of
            // 1 when agent is null. A second, smaller piece follows, then a neck fountain is
            // registered and 26 drops spurt upward.
            if (!Active || !EnsureReady()) return;
            var p = new ParticleSystem.EmitParams();
            // la tête (taille selon agent.scale)
            Vector3 d = (dir.normalized * 0.5f + Vector3.up * 1.4f + UnityEngine.Random.insideUnitSphere * 0.3f).normalized;
            p.position = neck + Vector3.up * 0.03f;
            p.velocity = d * UnityEngine.Random.Range(2.2f, 3.2f);
            p.startSize = 0.075f * Mathf.Max(0.6f, agent != null ? agent.scale : 1f);
            p.startLifetime = 12f;
            p.startColor = SkinCols[UnityEngine.Random.Range(0, SkinCols.Length)];
            p.rotation = UnityEngine.Random.Range(0f, 360f);
            p.angularVelocity = UnityEngine.Random.Range(-540f, 540f);
            gibs.Emit(p, 1);
            // visière / plastron
            p.position += Vector3.up * 0.02f;
            // The second piece reuses the head's parameters, so it keeps the head's rotation and
            // spin. It is 70% of the size, sits slightly higher and is 5% faster.
            p.startSize *= 0.7f;
            p.startColor = UnityEngine.Random.value < 0.5f ? new Color32(110, 110, 118, 255) : new Color32(150, 95, 40, 255);
            p.velocity = p.velocity * 1.05f;
            gibs.Emit(p, 1);
            // fontaine du cou
            fountains.Add(new Fountain { agent = agent, pos = neck, dir = Vector3.up,
                until = Time.time + UnityEngine.Random.Range(1.2f, 2.2f) * Mathf.Clamp(I, 1f, 2f), rate = 70f * I });
            Spurt(neck, Vector3.up, 26, 2.6f, 0.35f);
        }

        // explosion
        internal void Explode(Vector3 pos, Vector3 dir)
        {
            // Explode has no check of its own; Spurt, Gibs and PaintSplash each check Active and
            // their other settings. Adding up to dir steepens the spray.
            Spurt(pos, dir + Vector3.up, 70, 3.4f, 1.1f);
            Gibs(pos, dir, 16, 2.6f);
            PaintSplash(pos, 0.9f, 5);
        }

        // fontaine attachée à un corps qui saigne
        internal void Bleed(Agent agent, Vector3 pos, float seconds, float rate)
        {
            // Bleed checks neither Active nor readiness. The fountain is still queued, but it only
            // emits when LateUpdate runs UpdateFountains. The rate is scaled by intensity once,
            // here. A direction shortened to 0.4 lets the 0.35 random offset dominate, giving a
            // wider spray than the neck fountain.
            fountains.Add(new Fountain { agent = agent, pos = pos, dir = Vector3.up * 0.4f,
                until = Time.time + seconds, rate = rate * I });
        }

        // nappe de sang répandue au sol : tampons dispersés autour du centre
        internal void PaintSplash(Vector3 center, float radius, int stamps)
        {
            if (!Active || !BloodGorePlugin.GroundBlood.Value) return;
            // Example: 5 stamps at intensity 1.5 give round(6.12) = 6. Offsets lie on the
            // horizontal plane within radius, and only the first three stamps may become decals.
            stamps = Mathf.RoundToInt(stamps * Mathf.Sqrt(I));
            for (int i = 0; i < stamps; i++)
            {
                Vector2 c = UnityEngine.Random.insideUnitCircle * radius;
                paintQueue.Enqueue(new PaintReq { pos = center + new Vector3(c.x, 0f, c.y), size = UnityEngine.Random.Range(0.25f, 0.55f), decal = i < 3 });
            }
        }

        // tache au sol à l'endroit d'un impact de goutte
        internal void QueueGroundPaint(Vector3 pos, float size, bool decal)
        {
            // Active is not checked here. Requests are dropped while more than 200 are pending.
            if (!BloodGorePlugin.GroundBlood.Value || paintQueue.Count > 200) return;
            paintQueue.Enqueue(new PaintReq { pos = pos, size = size, decal = decal });
        }

        // -------- toggle & cleanup --------
        internal void ShowToast() { toastUntil = Time.unscaledTime + 2.5f; }

        void Update()
        {
            // The key flips the configuration value itself, so the config entry changes. Turning
            // gore off also wipes all current effects.
            if (Input.GetKeyDown(BloodGorePlugin.ToggleKey.Value))
            {
                BloodGorePlugin.Enabled.Value = !BloodGorePlugin.Enabled.Value;
                ShowToast();
                if (!BloodGorePlugin.Enabled.Value) ClearAll();
            }
            // A run container that existed and now compares equal to null has been destroyed. The
            // island is forgotten and every effect is cleared.
            if (hadContainer && runContainer == null) { hadContainer = false; island = null; ClearAll(); }
        }
        /// <summary>
        /// Also clears WaterBlood through its static ClearAll.
        /// </summary>
        void ClearAll()
        {
            fountains.Clear(); paintQueue.Clear();
            if (drops != null) drops.Clear();
            if (gibs != null) gibs.Clear();
            WaterBlood.ClearAll();
        }

        // -------- simulation (post-physique) --------
        void LateUpdate()
        {
            // Nothing runs before EnsureReady has built the systems at least once.
            if (!ready || drops == null) return;
            // While inactive, live particles are cleared every frame. Fountains and queued paint
            // are kept; fountains simply expire by time.
            if (!Active)
            {
                if (drops.particleCount > 0) drops.Clear();
                if (gibs.particleCount > 0) gibs.Clear();
                return;
            }
            // Fountains emit first, then both systems are scanned for water contact and splatter,
            // and last the paint queue is flushed.
            UpdateFountains();
            ProcessParticles(drops, false);
            ProcessParticles(gibs, true);
            FlushPaint();
        }

        // -------- fontaines --------
        struct Fountain { public Agent agent; public Vector3 pos, dir; public float until, acc, rate; }
        /// <summary>
        /// Fountain is a struct, so each entry is copied, updated and written back at the end of
        /// the loop.
        /// </summary>
        readonly List<Fountain> fountains = new List<Fountain>();
        void UpdateFountains()
        {
            if (fountains.Count == 0) return;
            float now = Time.time;
            var p = new ParticleSystem.EmitParams();
            // Iterating backwards keeps RemoveAt from skipping the next entry.
            for (int o = fountains.Count - 1; o >= 0; o--)
            {
                var f = fountains[o];
                if (now > f.until) { fountains.RemoveAt(o); continue; }
                // While the agent reference is non-null, the source follows the agent's chest,
                // raised by 0.06 times its scale.
                if (f.agent != null) f.pos = f.agent.chestPos + Vector3.up * 0.06f * f.agent.scale;
                // The pulse ranges from 0.55 to 1.0. The index o shifts the phase so fountains
                // don't pulse in step.
                float pulse = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(now * 9f + o));
                // acc carries fractional particles across frames. For example, at rate 105, pulse
                // 1 and a 0.016 s frame, acc gains 1.68, one drop is emitted and 0.68 remains.
                f.acc += f.rate * pulse * Time.deltaTime;
                while (f.acc >= 1f)
                {
                    f.acc -= 1f;
                    Vector3 d = (f.dir + UnityEngine.Random.insideUnitSphere * 0.35f).normalized;
                    p.position = f.pos;
                    p.velocity = d * UnityEngine.Random.Range(0.8f, 2.3f) * (0.5f + pulse);
                    p.startSize = UnityEngine.Random.Range(0.015f, 0.04f);
                    p.startLifetime = UnityEngine.Random.Range(1f, 2f);
                    p.startColor = BloodCols[UnityEngine.Random.Range(0, BloodCols.Length)];
                    drops.Emit(p, 1);
                }
                fountains[o] = f;
            }
        }

        // -------- collision sol / eau --------
        ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[4096];
        /// <summary>
        /// The shared buffer grows to twice the current count when too small. Particles in the
        /// water spill blood once if still alive, then get a negative lifetime so that SetParticles
        /// removes them. Only gibs moving faster than about 0.71 units/s may splatter, with a 45%
        /// chance and at most 40 times per call.
        /// </summary>
        void ProcessParticles(ParticleSystem ps, bool isGib)
        {
            int n = ps.particleCount;
            if (n == 0) return;
            if (buffer.Length < n) buffer = new ParticleSystem.Particle[n * 2];
            n = ps.GetParticles(buffer);
            bool modified = false;
            bool bw = BloodGorePlugin.WaterBlood.Value;
            int splatters = 0;
            var p = new ParticleSystem.EmitParams();
            for (int i = 0; i < n; i++)
            {
                var pos = buffer[i].position;
                if (pos.y < WaterLevel + 0.005f) // tombée dans l'eau
                {
                    if (bw && buffer[i].remainingLifetime > 0f)
                        WaterBlood.Spill(new Vector3(pos.x, WaterLevel, pos.z), isGib ? 1.6f : 0.35f, runContainer);
                    buffer[i].remainingLifetime = -1f;
                    modified = true;
                }
                else if (isGib && splatters < 40)
                {
                    // les éclats de chair lâchent un peu de sang en rebondissant
                    Vector3 v = buffer[i].velocity;
                    if (v.sqrMagnitude > 0.5f && UnityEngine.Random.value < 0.45f)
                    {
                        splatters++;
                        p.position = pos;
                        p.velocity = v * 0.15f + UnityEngine.Random.insideUnitSphere * 0.2f;
                        p.startSize = UnityEngine.Random.Range(0.012f, 0.028f);
                        p.startLifetime = UnityEngine.Random.Range(0.8f, 1.5f);
                        p.startColor = BloodCols[UnityEngine.Random.Range(0, BloodCols.Length)];
                        drops.Emit(p, 1);
                    }
                }
            }
            // Written back only when a particle was killed. Splatter drops go to the drop system,
            // not into this buffer.
            if (modified) ps.SetParticles(buffer, n);
        }

        // peinture du terrain + décals ronds
        readonly Queue<PaintReq> paintQueue = new Queue<PaintReq>();
        struct PaintReq { public Vector3 pos; public float size; public bool decal; }
        /// <summary>
        /// Reflection reads a static bloodDecal field on Death. If the field is absent, the
        /// null-conditional at the read yields null and decals are skipped.
        /// </summary>
        static readonly FieldInfo bloodDecalField = AccessTools.Field(typeof(Death), "bloodDecal");

        void FlushPaint()
        {
            if (paintQueue.Count == 0) return;
            var isl = island;
            if (isl == null || isl.painter == null) { paintQueue.Clear(); return; }
            // At most 4 requests are painted per frame, and at most 2 of them get a decal; the
            // rest wait for later frames. The post-decrement makes the loop run exactly four
            // times.
            int paints = 4, decals = 2;
            SpriteMagic.SpriteStamp roundDecal = null;
            try { roundDecal = bloodDecalField?.GetValue(null) as SpriteMagic.SpriteStamp; } catch { }
            while (paintQueue.Count > 0 && paints-- > 0)
            {
                var r = paintQueue.Dequeue();
                try
                {
                    // tampon de couleur sur le terrain
                    isl.painter.Paint(new Bounds(r.pos + Vector3.up * 0.15f, Vector3.one * r.size),
                        new Color(0.5f * Mathf.Clamp(I, 0.6f, 1.6f), 0f, 0f, 0f));
                    // quelques décals ronds peints sur l'herbe et la roche
                    if (r.decal && decals > 0 && roundDecal != null && isl.navMesh != null)
                    {
                        decals--;
                        var np = new NavPos(isl.navMesh, r.pos);
                        // A decal is stamped only if the nearest navmesh point lies within 0.3
                        // units of the request. Its size is 0.6–1.4 times 2.2 times the request
                        // size.
                        if (np.valid && (np.wPos - r.pos).sqrMagnitude < 0.09f)
                            roundDecal.Stamp(np, UnityEngine.Random.Range(0.6f, 1.4f) * r.size * 2.2f);
                    }
                }
                catch (Exception e) { BloodGorePlugin.Log.LogDebug("Peinture : " + e.Message); paintQueue.Clear(); return; }
            }
        }

        // -------- toast --------
        float toastUntil;
        GUIStyle toastStyle;
        /// <summary>
        /// Shows for 2.5 unscaled seconds after ShowToast. The style is built lazily because
        /// GUI.skin can only be read inside OnGUI. The original GUI.color is restored after the
        /// dark background is drawn.
        /// </summary>
        void OnGUI()
        {
            if (Time.unscaledTime > toastUntil) return;
            if (toastStyle == null)
            {
                toastStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                toastStyle.normal.textColor = new Color(1f, 0.85f, 0.85f);
            }
            var rect = new Rect((Screen.width - 420f) / 2f, 60f, 420f, 40f);
            var col = GUI.color;
            GUI.color = new Color(0.35f, 0f, 0f, 0.8f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = col;
            GUI.Label(rect, "Blood Gore Édition : " + (BloodGorePlugin.Enabled.Value ? "ACTIVÉ" : "désactivé"), toastStyle);
        }
    }

    // reçoit les collisions des gouttes avec le décor pour tacher le sol
    public class DropCollision : MonoBehaviour
    {
        /// <summary>
        /// Assigned by MakeSystem right after the component is added.
        /// </summary>
        internal ParticleSystem ps;
        readonly List<ParticleCollisionEvent> events = new List<ParticleCollisionEvent>();
        int frame;
        /// <summary>
        /// frame and budget limit paint requests to 3 per frame across all collisions this
        /// component receives.
        /// </summary>
        int budget;
        void OnParticleCollision(GameObject other)
        {
            var gfx = GoreFX.Instance;
            if (gfx == null || ps == null) return;
            if (frame != Time.frameCount) { frame = Time.frameCount; budget = 3; }
            if (budget <= 0) return;
            int n = ps.GetCollisionEvents(other, events);
            for (int i = 0; i < n && budget > 0; i++)
            {
                var e = events[i];
                // A normal with y below 0.45 means a slope steeper than about 63 degrees.
                if (e.normal.y < 0.45f) continue; // surface trop pentue
                if (UnityEngine.Random.value > 0.35f) continue;
                budget--;
                // Each accepted impact passed a 35% roll. About a quarter of the resulting
                // requests also ask for a round decal.
                gfx.QueueGroundPaint(e.intersection, UnityEngine.Random.Range(0.18f, 0.34f), UnityEngine.Random.value < 0.25f);
            }
        }
    }
}
