/*
 * Runs the local player's blizzard spell and shows blizzards cast by others. Begin ends any
 * running blizzard, spawns the snow and rune visuals, broadcasts a package and starts a sound
 * loop. From then on the Player.UpdateFood postfix calls Tick for the local player. Tick moves the
 * area with the caster when following, toggles a forced snowstorm environment, fires ice-shard
 * bursts and deals frost ticks until time runs out or the caster dies. All this state is static,
 * so only one local blizzard exists at a time. ShowRemote and ShowStorm build visuals only, ended
 * by a BlizzardLook timer, and BlizzardBounds keeps the snow inside the radius.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZallaRex.AnimationHelpers;

namespace ZallaRex.Mage;

internal static class BlizzardController
{
	private static bool _active;
	private static Vector3 _center;
	/// <summary>
	/// _tickTimer counts down to the next damage tick and gets _tickInterval added back to it;
	/// _burstTimer works the same way for bursts, reloaded from _burstEvery.
	/// </summary>
	private static float _dps, _timeLeft, _radius, _tickInterval, _tickTimer;
	private static float _burstTimer;
	private static bool _follow;
	private static bool _weather;
	private static bool _weatherOn;
	private static float _burstEvery;
	/// <summary>
	/// Captured when the forced snowstorm starts, so SetWeather can restore the previous forced
	/// environment and the patch below can write back the game's freezing, cold and wet flags as
	/// they were before it.
	/// </summary>
	private static string _prevForceEnv;
	private static bool _realFreezing, _realCold, _realWet;
	/// <summary>
	/// The EnvMan instance the snowstorm was forced on; a different current instance means the
	/// forcing no longer applies.
	/// </summary>
	private static EnvMan _weatherEnv;

	private static GameObject _dome;
	private static GameObject _snow;
	private static GameObject _rune;
	private const float RuneSpin = 6f;
	/// <summary>
	/// Set when Begin starts the sound loop, so Stop ends the loop only once.
	/// </summary>
	private static bool _loopOn;

	/// <summary>
	/// Runs after each EnvMan.FixedUpdate while the snowstorm is forced on the same EnvMan, writing
	/// the saved flags back into the game's static fields so the forced environment does not change
	/// what those flags report.
	/// </summary>
	[HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
	private static class WeatherEffectsPatch
	{
		/// <summary>
		/// AccessTools.Field gives null for a field the game lacks, and the ?. calls in Postfix
		/// then skip it.
		/// </summary>
		private static readonly System.Reflection.FieldInfo Freezing = AccessTools.Field(typeof(EnvMan), "s_isFreezing");
		private static readonly System.Reflection.FieldInfo Cold = AccessTools.Field(typeof(EnvMan), "s_isCold");
		private static readonly System.Reflection.FieldInfo Wet = AccessTools.Field(typeof(EnvMan), "s_isWet");
		private static void Postfix()
		{
			if (!_weatherOn || EnvMan.instance != _weatherEnv) return;
			Freezing?.SetValue(null, _realFreezing);
			Cold?.SetValue(null, _realCold);
			Wet?.SetValue(null, _realWet);
		}
	}

	public static void Begin(Player p, float dps, float duration, float radius, float tick, bool follow, float density, bool weather, float burstEvery)
	{
		// Ending the previous blizzard first means a recast replaces it instead of leaving its
		// visuals, loop or weather behind.
		Stop();
		_center = p.transform.position;
		_dps = dps;
		_timeLeft = duration;
		_radius = radius;
		_tickInterval = tick;
		// The first damage tick lands 0.2 s after the cast rather than on the first frame.
		_tickTimer = 0.2f;
		// At 0 the first Tick fires a second burst at a random spot straight away, after the one
		// at the center below.
		_burstTimer = 0f;
		_follow = follow;
		_weather = weather;
		_burstEvery = burstEvery;
		_dome = SpawnDome(_center, radius);
		_snow = SpawnSnowstorm(_center, radius, density);
		_rune = SpawnRune(_center, radius);
		Burst(_center);
		_active = true;
		var pkg = new ZPackage();
		// Package 41 carries center, radius, density, duration, follow and caster, in the same
		// order as ShowRemote's parameters.
		pkg.Write(41);
		pkg.Write(_center);
		pkg.Write(radius);
		pkg.Write(density);
		pkg.Write(duration);
		pkg.Write(follow);
		pkg.Write(p.GetZDOID());
		Paladin.PalVisuals.SendPackage(pkg);
		SpellSounds.Play("zallarex_cast_windup", _center + Vector3.up, 0.8f, 1f, 35f);
		// The loop is audible to at least 40 m and further for wide storms (radius 20 gives 60 m),
		// outlasts the spell by one second, and follows the caster only when follow is set.
		SpellSounds.StartLoop(SpellSounds.LoopId("zallarex_blizzard_loop"), "zallarex_blizzard_loop", _center, 0.9f, Mathf.Max(40f, radius * 3f), duration + 1f, follow ? p.GetZDOID() : ZDOID.None);
		_loopOn = true;
	}

	private static GameObject SpawnDome(Vector3 at, float radius)
	{
		return null;
	}

	/// <summary>The game's snowstorm weather, scaled to the blizzard, its emission multiplied by density.</summary>
	private static GameObject SpawnSnowstorm(Vector3 at, float radius, float density)
	{
		var em = EnvMan.instance;
		if (em == null || em.m_environments == null) return null;
		EnvSetup setup = null;
		// An environment named exactly SnowStorm is preferred; failing that, the first one whose
		// name contains snow in any case and that has particle systems.
		foreach (var env in em.m_environments)
		{
			if (env == null || env.m_name != "SnowStorm") continue;
			setup = env; break;
		}
		if (setup == null)
		{
			foreach (var env in em.m_environments)
			{
				if (env != null && env.m_name != null && env.m_name.IndexOf("snow", System.StringComparison.OrdinalIgnoreCase) >= 0 && env.m_psystems != null && env.m_psystems.Length > 0)
				{
					setup = env; break;
				}
			}
		}
		if (setup?.m_psystems == null || setup.m_psystems.Length == 0)
		{
			if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Blizzard: no snowstorm weather found");
			return null;
		}
		var holder = new GameObject("ZallaRex_BlizzardSnow");
		holder.transform.position = at;
		foreach (var prefab in setup.m_psystems)
		{
			if (prefab == null) continue;
			// Each weather particle prefab is cloned under one holder at its origin, so moving the
			// holder moves them all.
			var clone = Object.Instantiate(prefab, holder.transform, false);
			clone.transform.localPosition = Vector3.zero;
			clone.SetActive(true);
			// strip scripts that move/despawn it (a mist ran a despawn timer)
			foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
				if (mb != null) Object.Destroy(mb);
		}
		// Particles scale by radius/30: a 15 m blizzard gives 0.5, a 60 m one gives 2.
		ZallaRex.Warrior.VisualFx.ScaleParticles(holder, radius / 30f);
		ZallaRex.Warrior.VisualFx.MultiplyEmission(holder, density);
		// BlizzardBounds reshapes the emitters to cover this radius and removes flakes outside it.
		holder.AddComponent<BlizzardBounds>().Init(radius);
		ZallaRex.Warrior.VisualFx.PlayAll(holder);
		return holder;
	}

	/// <summary>A glowing, pulsing rune decal lying on the ground under the blizzard.</summary>
	private static GameObject SpawnRune(Vector3 at, float radius)
	{
		try
		{
			// Without the rune texture no rune is made; an exception while building it also yields
			// null after a debug-only log, so callers must cope with a missing rune.
			if (Paladin.PalVisuals.Texture("blizzard_rune.png") == null) return null;
			var holder = new GameObject("ZallaRex_BlizzardRune") { transform = { position = at } };
			var deco = holder.AddComponent<Paladin.GroundDecal>();
			deco.Tint = new Color(0.85f, 0.93f, 1f);
			deco.GrowTime = 0.6f;
			deco.FlashAmount = 0.8f;
			deco.PulseSpeed = 1.2f;
			deco.PulseDepth = 0.12f;
			deco.Build(radius, Paladin.PalVisuals.GlowMaterial("blizzard_rune.png", deco.Tint), RuneSpin, 0.07f);
			// Stop and BlizzardLook end the rune through this FadeOut with EndIn(0.8f), and fall
			// back to Destroy when it is absent.
			holder.AddComponent<Paladin.FadeOut>().Init(100000f, 0.8f, 0f);
			return holder;
		}
		catch (System.Exception e)
		{
			if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Blizzard rune: " + e.Message);
			return null;
		}
	}

	private static void Burst(Vector3 at)
	{
		using (Fx.Hush())
			MageFx.Impact("StaffIceShards", at, 1f, false);
	}

	private static void SetWeather(bool on)
	{
		var em = EnvMan.instance;
		// A new EnvMan instance means the forcing belonged to the old one, so the flag is cleared
		// and nothing is restored on the new instance.
		if (_weatherOn && em != _weatherEnv) _weatherOn = false;
		// Repeated calls with the same state do nothing, which lets Tick call this on every
		// update.
		if (on == _weatherOn) return;
		if (em == null) { _weatherOn = false; return; }
		var force = Traverse.Create(em).Field<string>("m_forceEnv");
		if (on)
		{
			// The forced environment and the freezing, cold and wet states are read before the
			// snowstorm is forced, so they describe the weather without it.
			_prevForceEnv = force.Value ?? "";
			_realFreezing = EnvMan.IsFreezing();
			_realCold = EnvMan.IsCold();
			_realWet = EnvMan.IsWet();
			_weatherOn = true;
			_weatherEnv = em;
			em.SetForceEnvironment("SnowStorm");
		}
		else
			em.SetForceEnvironment(_prevForceEnv ?? "");
		_weatherOn = on;
	}

	internal static void ShowRemote(Vector3 center, float radius, float density, float duration, bool follow, ZDOID caster)
	{
		try
		{
			// The caster already built these visuals in Begin, so a package naming the local
			// player is ignored.
			if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == caster) return;
			var snow = SpawnSnowstorm(center, radius, density);
			var rune = SpawnRune(center, radius);
			// Nothing to show or time out when both spawns failed.
			if (snow == null && rune == null) return;
			var look = new GameObject("ZallaRex_BlizzardLook").AddComponent<BlizzardLook>();
			look.Snow = snow;
			look.Rune = rune;
			look.TimeLeft = duration;
			// ZDOID.None makes BlizzardLook leave the visuals where they were spawned.
			look.Caster = follow ? caster : ZDOID.None;
		}
		catch (System.Exception e)
		{
			if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Blizzard (other player): " + e.Message);
		}
	}

	internal static void ShowStorm(Vector3 center, float radius, float duration)
	{
		try
		{
			// Density is fixed at 1.5 here, and the visuals never follow anyone.
			var snow = SpawnSnowstorm(center, radius, 1.5f);
			var rune = SpawnRune(center, radius);
			if (snow == null && rune == null) return;
			var look = new GameObject("ZallaRex_IceStormLook").AddComponent<BlizzardLook>();
			look.Snow = snow;
			look.Rune = rune;
			look.TimeLeft = duration;
			look.Caster = ZDOID.None;
		}
		catch (System.Exception e)
		{
			if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Ice Storm: " + e.Message);
		}
	}

	internal static void Reset()
	{
		// Stops only if a blizzard, its forced weather or any of its objects is still around.
		if (_active || _weatherOn || _dome != null || _snow != null || _rune != null) Stop();
	}

	/// <summary>
	/// Keeps the visuals of a blizzard not run by the local Tick: follows the caster when one is
	/// named, then removes snow and rune when TimeLeft runs out.
	/// </summary>
	internal sealed class BlizzardLook : MonoBehaviour
	{
		internal GameObject Snow, Rune;
		internal float TimeLeft;
		internal ZDOID Caster;
		private Transform _follow;

		private void Update()
		{
			// The caster's object keeps being looked up by ZDOID each frame until it is found.
			if (Caster != ZDOID.None && _follow == null && ZNetScene.instance != null)
			{
				var o = ZNetScene.instance.FindInstance(Caster);
					if (o != null) _follow = o.transform;
			}
			if (_follow != null)
			{
				if (Snow != null) Snow.transform.position = _follow.position;
				if (Rune != null) Rune.transform.position = _follow.position;
			}
			TimeLeft -= Time.deltaTime;
			if (TimeLeft > 0f) return;
			// Snow goes at once, while the rune fades over 0.8 s when it has a FadeOut.
			if (Snow != null) Destroy(Snow);
			if (Rune != null)
			{
				var f = Rune.GetComponent<Paladin.FadeOut>();
				if (f != null) f.EndIn(0.8f); else Destroy(Rune);
			}
			Destroy(gameObject);
		}

		private void OnDestroy()
		{
			// A positive TimeLeft means this object was destroyed before its timer ended, so both
			// visuals are destroyed outright instead of outliving it.
			if (TimeLeft > 0f)
			{
				if (Snow != null) Destroy(Snow);
				if (Rune != null) Destroy(Rune);
			}
		}
	}
	private static void Stop()
	{
		// Stops the sound loop once, restores the forced environment, and clears every visual
		// reference; the rune fades over 0.8 s instead of vanishing.
		if (_loopOn) { _loopOn = false; SpellSounds.StopLoop(SpellSounds.LoopId("zallarex_blizzard_loop")); }
		SetWeather(false);
		_active = false;
		// The assignment after each if runs in every case, so the field is cleared whether or not
		// there was an object.
		if (_dome != null) Object.Destroy(_dome); _dome = null;
		if (_snow != null) Object.Destroy(_snow); _snow = null;
		if (_rune != null)
		{
			var fade = _rune.GetComponent<Paladin.FadeOut>();
			if (fade != null) fade.EndIn(0.8f); else Object.Destroy(_rune);
		}
		_rune = null;
	}

	private static void Tick(Player p, float dt)
	{
		// A dead caster ends the blizzard at once.
		if (p.IsDead()) { Stop(); return; }
		if (_follow)
		{
			_center = p.transform.position;
			if (_dome != null) _dome.transform.position = _center;
			if (_snow != null) _snow.transform.position = _center;
			if (_rune != null) _rune.transform.position = _center;
		}
		if (_weather)
			SetWeather(Vector3.Distance(p.transform.position, _center) <= _radius);
		_burstTimer -= dt;
		if (_burstTimer <= 0f)
		{
			_burstTimer = _burstEvery;
			// Bursts land within 85% of the radius (8.5 m for a 10 m blizzard) and are lifted 0.5
			// m above the ground when the zone system exists.
			Vector2 r = Random.insideUnitCircle * _radius * 0.85f;
			Vector3 at = _center + new Vector3(r.x, 0f, r.y);
			if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f;
			Burst(at);
		}
		_tickTimer -= dt;
		if (_tickTimer <= 0f)
		{
			// Adding the interval instead of resetting keeps the cadence when an update
			// overshoots: interval 0.5 and timer -0.05 give 0.45.
			_tickTimer += _tickInterval;
			// Each tick deals dps times interval: 20 dps every 0.5 s gives 10 frost per hit.
			float per = _dps * _tickInterval;
			foreach (var ch in Character.GetAllCharacters())
			{
				if (ch == null || ch == p || ch.IsDead()) continue;
				if (!MageSkill.IsEnemy(ch)) continue;
				// The enemy's own radius is added, so a body touching the edge counts: with radius
				// 10 and a 1 m enemy, anything within 11 m of the center in 3D.
				if ((ch.transform.position - _center).magnitude > _radius + ch.GetRadius()) continue;
				var hit = new HitData();
				hit.m_skill = Skills.SkillType.ElementalMagic;
				hit.m_damage.m_frost = per;
				hit.m_point = ch.GetCenterPoint();
				hit.m_ranged = true;
				hit.m_pushForce = 0f;
				hit.m_staggerMultiplier = 0.2f;
				hit.SetAttacker(p);
				MageSkill.SpellHit(ch, hit, SpellPower.Share("Mage_Blizzard"), "Mage_Blizzard");
			}
		}
		_timeLeft -= dt;
		if (_timeLeft <= 0f) Stop();
	}

	[HarmonyPatch(typeof(Player), "UpdateFood")]
	private static class TickPatch
	{
		private static void Postfix(Player __instance, float dt)
		{
			// The blizzard clock follows the dt of Player.UpdateFood, and only the local player's
			// call drives it.
			if (_active && __instance == Player.m_localPlayer)
				Tick(__instance, dt);
		}
	}
}

/// <summary>
/// Keeps the snow emitters above the blizzard's center, emitting over the whole area,
/// and kills the flakes that drift out of the radius.
/// </summary>
internal sealed class BlizzardBounds : MonoBehaviour
{
    /// <summary>
    /// Emitters sit this many meters over the blizzard's center.
    /// </summary>
    private const float Height = 14f;
    private ParticleSystem[] _systems;
    private float _radius;

    internal void Init(float radius)
    {
        _radius = radius;
        // Every particle system under the holder is set up, inactive ones included.
        _systems = GetComponentsInChildren<ParticleSystem>(true);
        foreach (var ps in _systems)
        {
            // Each system is set up in its own try, so one failing leaves the rest configured.
            try
            {
                // a fixed height above the center, not a height above the ground it is standing on
                ps.transform.position = transform.position + Vector3.up * Height;
                ps.transform.rotation = Quaternion.identity;
                // whose scale the inherited shape size is in, so the area stays the radius asked for
                var parentScale = Mathf.Max(0.001f, ps.transform.lossyScale.x);

                // a flat box at the top, the size of the area, falling straight down; the sprites keep the global gravity
                var shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.position = Vector3.zero;
                shape.rotation = new Vector3(90f, 0f, 0f);
                // With radius 15 and a world scale of 0.5 the box is 60 local units, which is 30 m
                // in the world.
                shape.scale = new Vector3(radius * 2f / parentScale, radius * 2f / parentScale, 0.1f);

                var main = ps.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;   // do not follow the mist

                // no sideways drift
                var vel = ps.velocityOverLifetime;
                if (vel.enabled) { vel.x = new ParticleSystem.MinMaxCurve(0f); vel.z = new ParticleSystem.MinMaxCurve(0f); }
                var force = ps.forceOverLifetime;
                if (force.enabled) { force.x = new ParticleSystem.MinMaxCurve(0f); force.z = new ParticleSystem.MinMaxCurve(0f); }
                var ext = ps.externalForces;
                ext.enabled = false;   // nothing pulls it sideways
                var noise = ps.noise;
                if (noise.enabled)     // keep the turbulence mild
                    noise.strengthMultiplier = Mathf.Min(noise.strengthMultiplier, 0.5f);
                // Drops any particles emitted before the reshape.
                ps.Clear(true);
            }
            catch (System.Exception e)
            {
                if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Blizzard snow: " + e.Message);
            }
        }
    }

    /// <summary>Buffer the particles are read into.</summary>
    private ParticleSystem.Particle[] _buf = new ParticleSystem.Particle[0];

    /// <summary>
    /// Runs after movement each frame: puts the emitters back over the holder, which Tick or
    /// BlizzardLook may have moved, and zeroes the lifetime of live particles outside the radius
    /// measured on the ground plane only.
    /// </summary>
    private void LateUpdate()
    {
        if (_systems == null) return;
        var center = transform.position;
        float r2 = _radius * _radius;
        foreach (var ps in _systems)
        {
            if (ps == null) continue;
            ps.transform.position = center + Vector3.up * Height;
            int n = ps.particleCount;
            if (n == 0) continue;
            // The buffer only grows, to the next power of two, and is reused: 300 particles gives
            // 512.
            if (_buf.Length < n) _buf = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(n)];
            n = ps.GetParticles(_buf, n);
            bool changed = false;
            // Init sets world space, but a system whose setup threw may still simulate locally, so
            // its positions are converted before the distance test.
            bool local = ps.main.simulationSpace == ParticleSystemSimulationSpace.Local;
            for (int i = 0; i < n; i++)
            {
                Vector3 world = local ? ps.transform.TransformPoint(_buf[i].position) : _buf[i].position;
                float dx = world.x - center.x, dz = world.z - center.z;
                // Particles already at zero lifetime are skipped, so systems with nothing new to
                // kill are not written back.
                if (dx * dx + dz * dz > r2 && _buf[i].remainingLifetime > 0f)
                {
                    _buf[i].remainingLifetime = 0f;     // outside the area: gone
                    changed = true;
                }
            }
            if (changed) ps.SetParticles(_buf, n);
        }
    }
}
