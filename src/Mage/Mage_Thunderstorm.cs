/*
 * Holds the per-skill spell power shares and the Thunderstorm spell. SpellPower binds one config
 * percentage per skill, turns it into a fraction and adds that fraction of the player's spell
 * power to a hit's strongest elemental damage. Thunderstorm grounds the aim point and broadcasts a
 * package so every client shows the clouds. A coroutine then strikes all enemies under the storm
 * once per gap until the duration ends or the caster dies, broadcasting each strike. StormCloud
 * draws the clouds and their flashes for each viewer.
 */
using UnityEngine;
using ZallaRex.AnimationHelpers;

namespace ZallaRex.Mage;

/// <summary>
/// A share of your spell power per skill, added as bonus damage to every hit that names it:
/// share 1.0 adds the whole spell power.
/// </summary>
internal static class SpellPower
{
	/// <summary>
	/// Skill id to its bound percentage; empty until Bind runs, so Share returns 0 before then.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, BepInEx.Configuration.ConfigEntry<float>> _share
		= new System.Collections.Generic.Dictionary<string, BepInEx.Configuration.ConfigEntry<float>>();

	internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
	{
		foreach (var d in Defaults)
			_share[d.skill] = cfg.Bind("10 - Spell and attack power", "Spell power share: " + d.label + " (percent)", d.percent,
				"How much of your spell power " + d.label + " adds to each of its hits (100 = all of it).");
	}

	internal static float Share(string skillId)
	{
		// The percent becomes a fraction: 13.4 gives 0.134; negative values and unknown ids give
		// 0.
		if (!_share.TryGetValue(skillId, out var e)) return 0f;
		return Mathf.Max(0f, e.Value) / 100f;
	}

	/// <summary>Talent + gear, scaled by the blessing bonus: the figure all spells scale by.</summary>
	internal static float Current()
	{
		// Clamped at 0 so a negative total never takes damage away.
		float v = Talents.Stat("spellpower") + EpicLootStats.Value("ZallaRex_SpellPower", 1f);
		v *= 1f + Paladin.PalBlessings.VitalityBonus();
		return Mathf.Max(0f, v);
	}

	/// <summary>Adds the bonus to the hit's strongest elemental damage.</summary>
	internal static void AddTo(HitData hit, float share)
	{
		if (hit == null || share <= 0f) return;
		float bonus = Current() * share;
		if (bonus <= 0f) return;
		ref var d = ref hit.m_damage;
		// With 100 spell power and share 0.134, a Blizzard tick whose frost is its largest element
		// gains 13.4 frost.
		float main = Mathf.Max(d.m_fire, Mathf.Max(d.m_frost, Mathf.Max(d.m_lightning, d.m_spirit)));
		// A hit with no elemental damage gets no bonus.
		if (main <= 0f) return;
		// Ties go to fire, then frost, then lightning, then spirit.
		if (d.m_fire == main) d.m_fire += bonus;
		else if (d.m_frost == main) d.m_frost += bonus;
		else if (d.m_lightning == main) d.m_lightning += bonus;
		else d.m_spirit += bonus;
	}

	// default share of spell power per skill, in percent
	private static readonly (string skill, string label, float percent)[] Defaults =
	{
		("Mage_Firebolt", "Firebolt", 28.5f),
		("Mage_IceShards", "Ice Shards (each shard)", 10.4f),
		("Mage_LightningBolt", "Lightning Bolt", 51.3f),
		("Mage_ChainLightning", "Chain Lightning (each target)", 272.1f),
		("Mage_FlameWave", "Flame Wave", 50.4f),
		("Mage_FrostNova", "Frost Nova", 10f),
		("Mage_Frostbite", "Frostbite (all its seconds together)", 36.1f),
		("Mage_Meteor", "Meteor", 83f),
		("Mage_Thunderstorm", "Thunderstorm (each strike)", 7.2f),
		("Mage_ArcTether", "Arc Tether (each second, growing with its damage)", 13.5f),
		("Mage_Blizzard", "Blizzard (each tick)", 13.4f),
		("Mage_FireTornado", "Fire Tornado (each tick)", 1.3f),
		("Mage_Singularity", "Singularity (each tick)", 4.8f),
		("Paladin_HolyStrike", "Holy Strike", 40f),
		("Paladin_Consecration", "Consecration (each second)", 10f),
		("Paladin_ConsecrationHeal", "Consecration healing (each second)", 10f),
		("Paladin_HammerOfJustice", "Hammer of Justice", 15f),
		("Paladin_HolyLance", "Holy Lance", 70f),
		("Paladin_LightsHammer", "Lights Hammer", 80f),
		("Paladin_AvengersShield", "Avengers Shield (each enemy)", 50f),
		("Paladin_DivineGlory", "Divine Glory (heal)", 75f),
		("Paladin_DivineShield", "Divine Shield (absorb)", 100f),
		("Paladin_HolyShield", "Holy Shield (strike back)", 20f),
		("Paladin_LayOnHands", "Holy Light (heal)", 75f),
		("Paladin_Judgment", "Judgment strike (or attack power, if higher)", 60f),
		("Paladin_JudgmentBlade", "Judgment Blade", 75f),
		("Paladin_HolyWake", "Ashen Wake (each enemy)", 50f),
	};
}

/// <summary>
/// Thunderstorm: a storm gathers over the spot you aim at. While it lasts, lightning strikes every
/// enemy beneath it again and again; each strike deals the per-second damage times the gap between
/// strikes. Everyone sees the clouds (PalVisuals FX 40) and every strike (FX 34).
/// </summary>
public sealed class Mage_Thunderstorm : MageSkill
{
	public const string InternalName = "Mage_Thunderstorm";
	private const float CloudHeight = 15f;
	/// <summary>
	/// Surfaces that Ground can land points on.
	/// </summary>
	private static readonly int GroundMask = LayerMask.GetMask("terrain", "Default", "piece", "static_solid");
	private readonly BepInEx.Configuration.ConfigEntry<float> _range, _tick;

	public Mage_Thunderstorm()
		: base(InternalName, "Thunderstorm",
			"Call a thunderstorm down over where you're aiming. While it rages, lightning strikes every enemy " +
			"beneath it again and again, staggering them.")
	{
		_definition.MinLvlValue = Cfg("MIN Lvl Lightning Damage Per Second", 40f, "Lightning damage per second to each enemy under the storm (Min Lvl)");
		_definition.MaxLvlValue = Cfg("MAX Lvl Lightning Damage Per Second", 159f, "Lightning damage per second to each enemy under the storm (Max Lvl)");
		_definition.MinLvlDuration = Cfg("MIN Lvl Duration", 8f, "How long the storm lasts, in seconds (Min Lvl)");
		_definition.MaxLvlDuration = Cfg("MAX Lvl Duration", 12f, "How long the storm lasts, in seconds (Max Lvl)");
		_definition.MinLvlAoE = Cfg("MIN Lvl Storm Radius (m)", 8, "Storm radius in meters (Min Lvl)");
		_definition.MaxLvlAoE = Cfg("MAX Lvl Storm Radius (m)", 12, "Storm radius in meters (Max Lvl)");
		_definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 80f, "Eitr cost (Min Lvl)");
		_definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 100f, "Eitr cost (Max Lvl)");
		_definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 60f, "Cooldown (Min Lvl)");
		_definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 45f, "Cooldown (Max Lvl)");
		_definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
		_definition.RequiredLevel = Cfg("Required Level To Learn", 50, "Required Level");
		_range = Cfg("Cast Range (m)", 40f, "How far away you can call the storm.");
		_tick = Cfg("Seconds Between Strikes", 0.5f,
			"How often lightning strikes each enemy under the storm (damage per strike scales so the per-second damage stays the same).");
		SetAnimation(CastAnimations.CastAnim.MageSummon, 0.6f);
	}

	public override Color SkillColor => new Color(0.45f, 0.75f, 1f);

	/// <summary>
	/// _tick is null until the constructor binds it, hence the 0.5 s fallback; configured gaps
	/// below 0.1 s are raised to 0.1.
	/// </summary>
	protected override float TickSeconds => _tick != null ? Mathf.Max(0.1f, _tick.Value) : 0.5f;

	public override void Execute(System.Func<bool> stopCondition)
	{
		Player p = Player.m_localPlayer;
		if (p == null) return;
		// The aim point is dropped onto the ground, so the clouds and the height test in Strikes
		// share its level.
		Vector3 at = Ground(AimPoint(p, WithRange(_range.Value), out _));
		FaceAim(p, at);
		float radius = ZallarexUtils.CalculateSkillAoe(this, -1);
		float seconds = ZallarexUtils.CalculateSkillDuration(this, -1);
		float tick = TickSeconds;

		var pkg = new ZPackage();
		// Package 40 carries spot, radius, duration and strike gap, in the order of ShowStorm's
		// parameters.
		pkg.Write(40);
		pkg.Write(at);
		pkg.Write(radius);
		pkg.Write(seconds);
		pkg.Write(tick);
		Paladin.PalVisuals.SendPackage(pkg);

		// Per-second damage times the gap gives each strike's damage: 40 dps at 0.5 s gives 20 per
		// strike, so the per-second total stays the same for any gap.
		Plugin.Instance.StartCoroutine(Storm(p, at, ZallarexUtils.CalculateSkillValue(this, -1) * tick, radius, seconds, tick));
		StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
	}

	// The first strike lands one gap after the cast, while the clouds gather.
	private static System.Collections.IEnumerator Storm(Player p, Vector3 at, float dmg, float radius, float seconds, float tick)
	{
		// Strikes come at one gap, two gaps and so on up to the duration; the 0.001 slack keeps
		// the last one despite float drift, so 8 s at 0.5 s gives 16 strikes.
		for (float t = tick; t <= seconds + 0.001f; t += tick)
		{
			yield return new WaitForSeconds(tick);
			// A missing or dead caster ends the strikes early, while the clouds other clients
			// build keep their own timer.
			if (p == null || p.IsDead()) yield break;
			Strikes(at, dmg, radius);
		}
	}

	// One round: a bolt on every enemy under the storm; with none there, now and then one on the ground.
	private static void Strikes(Vector3 at, float dmg, float radius)
	{
		var under = new System.Collections.Generic.List<Character>();
		foreach (Character c in Character.GetAllCharacters())
		{
			if (!IsEnemy(c)) continue;
			Vector3 d = c.transform.position - at;
			float up = d.y;
			d.y = 0f;
			// Counts enemies within the radius plus their own size on the ground plane, from 5 m
			// below the spot up to the 15 m cloud height.
			if (d.magnitude <= radius + c.GetRadius() && up > -5f && up < CloudHeight) under.Add(c);
		}
		foreach (Character c in under)
		{
			Bolt(c.transform.position, c.GetCenterPoint());
			SpellHit(c, NewHit(c, 0f, 0f, dmg, 0f, 0.5f), SpellPower.Share(InternalName), InternalName);
		}
		// With nobody under the storm, half the rounds show a bolt on random ground in the radius;
		// it only sends the visual package and deals no damage.
		if (under.Count == 0 && Random.value < 0.5f)
		{
			Vector2 o = Random.insideUnitCircle * radius;
			Vector3 spot = Ground(at + new Vector3(o.x, 0f, o.y));
			Bolt(spot, spot + Vector3.up * 0.3f);
		}
	}

	private static void Bolt(Vector3 feet, Vector3 centre)
	{
		var pkg = new ZPackage();
		pkg.Write(34);
		pkg.Write(feet);
		pkg.Write(centre);
		Paladin.PalVisuals.SendPackage(pkg);
	}

	private static Vector3 Ground(Vector3 p)
	{
		// Casts from 20 m above, 60 m down, so ground between 20 m above and 40 m below is found;
		// with no hit the point is returned unchanged.
		return Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 60f, GroundMask) ? hit.point : p;
	}

	/// <summary>The storm as every player sees it: dark clouds over the spot for its time, lit from
	/// inside about as often as the lightning strikes.</summary>
	internal static void ShowStorm(Vector3 at, float radius, float seconds, float strikeEvery)
	{
		var go = new GameObject("ZallaRex_Thunderstorm");
		go.transform.position = at;
		go.AddComponent<StormCloud>().Init(radius, seconds, strikeEvery);
	}

	public override string GetSpecialTags() => "<color=#7ec8ff>Targeted, Lightning Damage, Area, Damage Over Time, Stagger</color>";

	public override string BuildDescription() => Describe("Lightning Damage Per Second", "", true, "Storm Radius",
		"Lightning strikes each enemy under it every " + Fmt(TickSeconds) + "s.");

	private sealed class StormCloud : MonoBehaviour
	{
		/// <summary>
		/// Seconds the clouds take to fade in, and again to fade out.
		/// </summary>
		private const float Gather = 1f;
		private readonly System.Collections.Generic.List<Material> _puffs = new System.Collections.Generic.List<Material>();
		private Color _cloud;
		private Light _flash;
		private float _radius, _life, _every, _age, _next, _flashAt = -10f;

		internal void Init(float radius, float seconds, float strikeEvery)
		{
			// The clamps keep the cloud at least 1 m wide, its life at least one gather time and
			// flashes at least 0.1 s apart.
			_radius = Mathf.Max(1f, radius);
			_life = Mathf.Max(Gather, seconds);
			_every = Mathf.Max(0.1f, strikeEvery);
			_cloud = Paladin.PalVisuals.SoftShader() != null ? new Color(0.14f, 0.15f, 0.2f, 0.85f) : new Color(0.28f, 0.32f, 0.42f, 1f);
			// About 1.5 puffs per meter of radius, clamped to 8–30: radius 8 gives 12, radius 12
			// gives 18.
			int n = Mathf.Clamp(Mathf.RoundToInt(_radius * 1.5f), 8, 30);
			for (int i = 0; i < n; i++)
			{
				// Puffs start fully transparent, and Update fades them in.
				Material m = Paladin.PalVisuals.SoftMaterial("pal_mote.png", new Color(_cloud.r, _cloud.g, _cloud.b, 0f));
				GameObject q = Paladin.PalVisuals.Quad("puff", m, transform);
				Vector2 o = Random.insideUnitCircle * _radius;
				q.transform.localPosition = new Vector3(o.x, CloudHeight + Random.Range(-1f, 1.5f), o.y);
				q.transform.localScale = Vector3.one * Random.Range(7f, 11f);
				q.AddComponent<Paladin.Billboard>();
				_puffs.Add(m);
			}
			var f = new GameObject("flash");
			f.transform.SetParent(transform, false);
			_flash = Paladin.PalVisuals.AddLight(f, _radius * 2.5f, 0f);
			if (_flash != null) _flash.color = new Color(0.75f, 0.85f, 1f);
		}

		private void Update()
		{
			_age += Time.deltaTime;
			// The object lives the storm time plus one gather time for the fade-out.
			if (_age >= _life + Gather)
			{
				Destroy(gameObject);
				return;
			}
			// k rises from 0 to 1 over the first second and falls back over the last: with an 8 s
			// life, age 0.5 gives 0.5, age 4 gives 1 and age 8.5 gives 0.5.
			float k = Mathf.Clamp01(_age / Gather) * Mathf.Clamp01((_life + Gather - _age) / Gather);
			// Without the soft shader alpha does nothing, so the colour itself fades.
			float rgb = Paladin.PalVisuals.SoftShader() != null ? 1f : k;
			var c = new Color(_cloud.r * rgb, _cloud.g * rgb, _cloud.b * rgb, _cloud.a * k);
			foreach (Material m in _puffs)
			{
				if (m.HasProperty("_Color")) m.SetColor("_Color", c);
				if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
			}
			// New flashes start only during the storm itself, at random gaps of 0.6 to 1.6 times
			// the strike interval; _next starts at 0, so the first flash comes on the first frame.
			if (_age >= _next && _age < _life)
			{
				_next = _age + _every * Random.Range(0.6f, 1.6f);
				_flashAt = _age;
				Vector2 o = Random.insideUnitCircle * _radius;
				if (_flash != null) _flash.transform.localPosition = new Vector3(o.x, CloudHeight - 2f, o.y);
			}
			// Each flash peaks at 6 times k and dies out linearly over 0.25 s; _flashAt starting
			// at -10 keeps the light dark until the first flash.
			if (_flash != null) _flash.intensity = 6f * k * Mathf.Max(0f, 1f - (_age - _flashAt) / 0.25f);
		}
	}
}
