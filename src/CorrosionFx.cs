using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
// Blobs with enough stars corrode the armour of the player they hit. The player's body armour
// is cut by a set share for a while. A new hit refreshes the cut; it does not stack.
// A monster under corrosion takes that same share more physical damage.
namespace ZallaRex;

internal static class CorrosionFx
{
	private static HashSet<string> _who;
	internal static bool From(Character target, HitData hit)
	{
		if (!MonsterAbilities.HitHere(target, hit)) return false;
		if (MonsterAbilities.Corrosion == null || !MonsterAbilities.Corrosion.Value) return false;
		// Only a hit that dealt damage or poison counts.
		if (hit.GetTotalDamage() <= 0f && hit.m_damage.m_poison <= 0f) return false;
		Character a = hit.GetAttacker(); if (a == null || a.IsPlayer()) return false;
		// The roster is built on first use and never rebuilt, so later edits to the monster list
		// are not seen. Blank entries are dropped. With no config entry the list is just
		// BlobElite.
		if (_who == null) { _who = new HashSet<string>(); foreach (string s in (MonsterAbilities.CorrosionMonsters?.Value ?? "BlobElite").Split(',')) if (s.Trim().Length > 0) _who.Add(s.Trim()); }
		return _who.Contains(Utils.GetPrefabName(a.gameObject)) && MonsterControl.Stars(a) >= MonsterAbilities.CorrosionLevel.Value;
	}
	// Refresh, not stack: the cut is the same every time.
	internal static void Apply(Character p)
	{
		SEMan se = p != null ? p.GetSEMan() : null; if (se == null) return;
		// A cap of one stack makes a new hit refresh the timer instead of adding a stack. A time
		// below 0.5 s is raised to 0.5 s.
		SE_ZallaRex_EliteDebuff.Stack(se, SE_ZallaRex_Corroded.Hash, Mathf.Max(0.5f, MonsterAbilities.CorrosionTime.Value), 1);
	}
}

public class SE_ZallaRex_Corroded : SE_ZallaRex_EliteDebuff
{
	public const string SEName = "ZallaRex_Corroded";
	public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);
	// Read live from the config each time it is used
	internal static float Cut => Mathf.Clamp01(MonsterAbilities.CorrosionPct.Value / 100f);
	public override void Refresh()
	{
		m_tooltip = $"Corroded: {Cut * 100f:0}% less armor";
	}
}

// A corroded monster takes more blunt, slash and pierce damage, by the same share.
internal static class CorrosionMonsterFx
{
	internal static void Before(Character c, HitData hit)
	{
		if (c == null || c.IsPlayer() || hit == null || c.GetSEMan()?.HaveStatusEffect(SE_ZallaRex_Corroded.Hash) != true) return;
		// With Cut 0.25, m is 1.25, so 40 slash becomes 50. Fire, frost, poison and the other
		// types are left as they are.
		float m = 1f + SE_ZallaRex_Corroded.Cut;
		hit.m_damage.m_blunt *= m;
		hit.m_damage.m_slash *= m;
		hit.m_damage.m_pierce *= m;
	}
}

// A corroded player's body armour is cut by the same share.
[HarmonyPatch(typeof(Player), "GetBodyArmor")]
internal static class CorrosionArmorPatch
{
	private static void Postfix(Player __instance, ref float __result)
	{
		// With Cut 1 the armour becomes zero. If anything throws, the game's own armour value is
		// kept.
		try { if (__instance.GetSEMan()?.HaveStatusEffect(SE_ZallaRex_Corroded.Hash) ?? false) __result *= 1f - SE_ZallaRex_Corroded.Cut; } catch { }
	}
}

// Draugr with enough stars leave the player they hit with less healing for a while.
internal static class GravesCallFx
{
	private static HashSet<string> _who;
	internal static bool From(Character target, HitData hit)
	{
		if (!MonsterAbilities.HitHere(target, hit)) return false;
		if (MonsterAbilities.GravesCall == null || !MonsterAbilities.GravesCall.Value) return false;
		Character a = hit.GetAttacker(); if (a == null || a.IsPlayer()) return false;
		if (_who == null) { _who = new HashSet<string>(); foreach (string s in (MonsterAbilities.GravesCallMonsters?.Value ?? "Draugr").Split(',')) if (s.Trim().Length > 0) _who.Add(s.Trim()); }
		return _who.Contains(Utils.GetPrefabName(a.gameObject)) && MonsterControl.Stars(a) >= MonsterAbilities.GravesCallLevel.Value;
	}
	internal static void Apply(Character p)
	{
		SEMan se = p != null ? p.GetSEMan() : null; if (se == null) return;
		SE_ZallaRex_EliteDebuff.Stack(se, SE_ZallaRex_GravesCall.Hash, Mathf.Max(0.5f, MonsterAbilities.GravesCallTime.Value), 1);
	}
}

public class SE_ZallaRex_GravesCall : SE_ZallaRex_EliteDebuff
{
	public const string SEName = "ZallaRex_GravesCall";
	public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);
	public override void Refresh() { m_tooltip = $"Grave's Call: {Mathf.Clamp(MonsterAbilities.GravesCallPct.Value, 0f, 100f):0}% less healing"; }
}
