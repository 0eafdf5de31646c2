using UnityEngine;
using ZallaRex.AnimationHelpers;

namespace ZallaRex.Mage;

/// <summary>
/// A share of your spell power per skill, added as bonus damage to every hit that names it:
/// share 1.0 adds the whole spell power.
/// </summary>
internal static class SpellPower
{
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
		if (!_share.TryGetValue(skillId, out var e)) return 0f;
		return Mathf.Max(0f, e.Value) / 100f;
	}

	/// <summary>Talent + gear, scaled by the blessing bonus: the figure all spells scale by.</summary>
	internal static float Current()
	{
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
		float main = Mathf.Max(d.m_fire, Mathf.Max(d.m_frost, Mathf.Max(d.m_lightning, d.m_spirit)));
		if (main <= 0f) return;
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

public sealed class Mage_Thunderstorm : MageSkill
{
    public override void Execute(System.Func<bool> stopCondition) { }
}
