using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
// Bats with enough stars numb the player they bite. The slow stacks up to a set number of stacks.
// The slow and its clearing come from the shared elite-debuff base; this class holds only the bat's trigger.
namespace ZallaRex;

internal static class NumbingBiteFx
{
	private static HashSet<string> _who;
	internal static bool From(Character target, HitData hit)
	{
		if (!MonsterAbilities.HitHere(target, hit)) return false;
		if (MonsterAbilities.NumbingBite == null || !MonsterAbilities.NumbingBite.Value) return false;
		Character a = hit.GetAttacker(); if (a == null || a.IsPlayer()) return false;
		if (_who == null) { _who = new HashSet<string>(); foreach (string s in (MonsterAbilities.NumbingBiteMonsters?.Value ?? "Bat").Split(',')) if (s.Trim().Length > 0) _who.Add(s.Trim()); }
		// Only non-player attackers named in the roster, with at least NumbingBiteLevel stars,
		// count.
		return _who.Contains(Utils.GetPrefabName(a.gameObject)) && MonsterControl.Stars(a) >= MonsterAbilities.NumbingBiteLevel.Value;
	}
	internal static void Apply(Character p)
	{
		SEMan se = p != null ? p.GetSEMan() : null; if (se == null) return;
		// The stack cap is at least 1 even if the config is 0 or negative.
		SE_ZallaRex_EliteDebuff.Stack(se, SE_ZallaRex_Numbed.Hash, Mathf.Max(0.5f, MonsterAbilities.NumbingBiteTime.Value), Mathf.Max(1, MonsterAbilities.NumbingBiteMax.Value));
	}
}

public class SE_ZallaRex_Numbed : SE_ZallaRex_EliteDebuff
{
	public const string SEName = "ZallaRex_Numbed";
	public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);
	public override void Refresh()
	{
		// For example, 10 per bite with 3 stacks gives 30% slower. The total is capped at 90%
		// however many stacks there are.
		float p = Mathf.Clamp(MonsterAbilities.NumbingBitePer.Value * Stacks, 0f, 90f);
		m_speedModifier = -p / 100f;
		m_tooltip = $"Numbed by bat bites: {p:0}% slower";
	}
}
