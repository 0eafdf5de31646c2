/*
 * Casts a party Intellect buff and keeps its amount in a status effect. Execute works out the
 * Intellect and duration from the skill level and gives the effect to each living party member in
 * range plus the caster. It then plays effects and starts the cooldown. SetLevel on the effect
 * takes those two numbers as its amount and lifetime, and IntellectOf reads the amount back for a
 * player.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZallaRex.AnimationHelpers;

namespace ZallaRex.Mage;

/// <summary>Buff: more Intellect (Eitr pool, spell power) for you and your party.</summary>
public sealed class Mage_ArcaneBrilliance : MageSkill
{
	public const string InternalName = "Mage_ArcaneBrilliance";
	private readonly ConfigEntry<float> _range;

	public Mage_ArcaneBrilliance()
		: base(InternalName, "Arcane Brilliance", "Fill yourself and your party with arcane insight: more Intellect for an hour. Intellect raises your max Eitr and your spell power.")
	{
		_definition.MinLvlValue = Cfg("MIN Lvl Intellect", 5f, "Intellect (Min Lvl)");
		_definition.MaxLvlValue = Cfg("MAX Lvl Intellect", 40f, "Intellect (Max Lvl)");
		_definition.MinLvlDuration = Cfg("MIN Lvl Duration", 3600f, "Duration in seconds (Min Lvl)");
		_definition.MaxLvlDuration = Cfg("MAX Lvl Duration", 3600f, "Duration in seconds (Max Lvl)");
		_definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 40f, "Eitr cost (Min Lvl)");
		_definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 40f, "Eitr cost (Max Lvl)");
		_definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 10f, "Cooldown (Min Lvl)");
		_definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 10f, "Cooldown (Max Lvl)");
		_definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
		_definition.RequiredLevel = Cfg("Required Level To Learn", 6, "Required Level");
		_range = Cfg("Party Range (m)", 50f, "Party members this close to you get the buff too.");
		SetAnimation(CastAnimations.CastAnim.MageShield, 0.4f, null);
	}

	public override Color SkillColor => new Color(0.55f, 0.6f, 1f);

	public override void Execute(Func<bool> stopCondition)
	{
		var player = Player.m_localPlayer;
		if (player == null) return;
		// Rounded and capped to 0–999, the same cap SetLevel enforces.
		int intellect = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(ZallarexUtils.CalculateSkillValue(this, -1)), 0, SE_ZallaRex_ArcaneBrilliance.MaxIntellect);
		float duration = ZallarexUtils.CalculateSkillDuration(this, -1);
		var targets = Party.MembersNear(player.transform.position, _range.Value);
		// The caster is added when the party query leaves them out, so a solo cast still buffs
		// them.
		if (!targets.Contains(player)) targets.Add(player);
		foreach (var t in targets)
		{
			if (t == null || t.IsDead()) continue;
			// Intellect goes in as the item level and the duration as the skill level; SetLevel
			// turns them into Intellect and m_ttl, and resetting the time refreshes a buff already
			// running.
			t.GetSEMan().AddStatusEffect(SE_ZallaRex_ArcaneBrilliance.Hash, true, intellect, duration);
		}
		using (Fx.Hush()) Fx.PlayFirst(player.transform.position, "vfx_HealthUpgrade", "vfx_Potion_eitr_minor");
		SpellSounds.Play("zallarex_brilliance", player.transform.position + Vector3.up, 0.9f, 1f, 40f);
		StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
	}

	public override string GetSpecialTags() => "<color=#9fb0ff>Buff, Affects Party Members Nearby, Intellect</color>";
	public override string BuildDescription() => Describe("Intellect", "", true, null,
		"Reaches your party within " + Fmt(_range?.Value ?? 50f) + " m.");
}

/// <summary>Buff status effect: Intellect.</summary>
public class SE_ZallaRex_ArcaneBrilliance : StatusEffect
{
	public const string SEName = "ZallaRex_ArcaneBrilliance";
	public static readonly int Hash = SEName.GetStableHashCode();
	internal const int MaxIntellect = 999;

	/// <summary>Intellect of this player's active Brilliance; 0 if none.</summary>
	internal static int IntellectOf(Player p)
	{
		if (p == null) return 0;
		// Zero when the player has no SEMan or no Brilliance effect.
		return (p.GetSEMan()?.GetStatusEffect(Hash) as SE_ZallaRex_ArcaneBrilliance)?.Intellect ?? 0;
	}

	public int Intellect;

	public override void SetLevel(int itemLevel, float skillLevel)
	{
		base.SetLevel(itemLevel, skillLevel);
		// An item level of 0 keeps the stored value; 1200, being over the cap, gives 0 Intellect.
		if (itemLevel > 0) Intellect = itemLevel <= MaxIntellect ? itemLevel : 0;   // a stale huge value is never added to the player
		// A positive skill level is the time to live in seconds, 3600 for an hour.
		if (skillLevel > 0) m_ttl = skillLevel;
		m_tooltip = string.Format("+{0} Intellect", Intellect);
		// Progress.Touch runs whenever the buff's level is set, it starts or it ends.
		Progress.Touch();
	}
	public override void Setup(Character character) { base.Setup(character); Progress.Touch(); }
	public override void Stop() { base.Stop(); Progress.Touch(); }
	public override string GetTooltipString() => m_tooltip;
}
