/*
 * Qualifying a hit and applying the chill are split: From checks the ability switch, that the
 * attacker is a non-player on the roster, and its star level; Apply then gives the player the
 * chill through the shared elite-debuff Stack, capped at one stack. The speed cut is read from the
 * config on each Refresh.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using SoftReferenceableAssets;
// Draugr with enough stars chill the player they hit, which slows the player for a while.
// Another chilling hit refreshes the slow; it does not stack.
namespace ZallaRex;

internal static class GraveChillFx
{
	/// <summary>
	/// Built once, on the first check that gets past the switch, from the comma-separated config
	/// list (default "Draugr"), trimmed and without empties; later edits to that list are not
	/// picked up.
	/// </summary>
	private static HashSet<string> _who;
	internal static bool From(Character target, HitData hit)
	{
		if (!MonsterAbilities.HitHere(target, hit)) return false;
		if (MonsterAbilities.GraveChill == null || !MonsterAbilities.GraveChill.Value) return false;
		Character a = hit.GetAttacker(); if (a == null || a.IsPlayer()) return false;
		if (_who == null) { _who = new HashSet<string>(); foreach (string s in (MonsterAbilities.GraveChillMonsters?.Value ?? "Draugr").Split(',')) if (s.Trim().Length > 0) _who.Add(s.Trim()); }
		return _who.Contains(Utils.GetPrefabName(a.gameObject)) && MonsterControl.Stars(a) >= MonsterAbilities.GraveChillLevel.Value;
	}
	internal static void Apply(Character p)
	{
		SEMan se = p != null ? p.GetSEMan() : null; if (se == null) return;
		// The duration is floored at 0.5 s, so a zero or negative setting still gives a brief
		// chill.
		SE_ZallaRex_EliteDebuff.Stack(se, SE_ZallaRex_GraveChill.Hash, Mathf.Max(0.5f, MonsterAbilities.GraveChillTime.Value), 1);
	}
}

public class SE_ZallaRex_GraveChill : SE_ZallaRex_EliteDebuff
{
	public const string SEName = "ZallaRex_GraveChill";
	public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);
	public override void Refresh()
	{
		// Clamped to 0–90: a setting of 30 gives a modifier of -0.3, and a setting of 150 gives
		// -0.9, so the player never stops fully.
		float p = Mathf.Clamp(MonsterAbilities.GraveChillPct.Value, 0f, 90f);
		m_speedModifier = -p / 100f;
		m_tooltip = $"A Draugr's grave-cold: {p:0}% slower";
	}
}
