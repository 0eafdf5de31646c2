using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Random = UnityEngine.Random;
// Deathsquitos at any star hit harder. Their item damage gets a straight multiplier.
// Their sting also leaves a bleed, scaled by the damage that got through.
namespace ZallaRex;

internal static class SquitoFx
{
	internal static int Bleed;
	internal static void Build(Func<string, GameObject> find, Transform container)
	{
		Humanoid h = find(Prefab)?.GetComponent<Humanoid>(); if (h?.m_defaultItems == null) return;
		// Percent: 150 gives 1.5x and negatives clamp to 0. With the sting off the multiplier is
		// 1, which puts back the stored damage.
		float mult = MonsterAbilities.SquitoSting.Value ? Mathf.Max(0f, MonsterAbilities.SquitoDamage.Value) / 100f : 1f;
		foreach (GameObject it in h.m_defaultItems)
		{
			ItemDrop.ItemData.SharedData sh = it != null ? it.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
			if (sh == null || sh.m_damages.GetTotalDamage() <= 0f) continue;
			if (!_orig.TryGetValue(it.name, out HitData.DamageTypes orig)) { orig = sh.m_damages; _orig[it.name] = orig; } // the vanilla damage is kept once, so rebuilds don't compound
			HitData.DamageTypes d = orig; d.Modify(mult); sh.m_damages = d;
			Plugin.Log.LogInfo($"Deathsquito Sting: {it.name} hits for {d.GetTotalDamage():0.#} (vanilla {orig.GetTotalDamage():0.#}).");
		}
	}
	private static readonly Dictionary<string, HitData.DamageTypes> _orig = new Dictionary<string, HitData.DamageTypes>();
	private const string Prefab = "Deathsquito";
	internal static bool From(Character target, HitData hit)
	{
		// Bleed of zero means no bleed effect is registered, so no sting applies.
		if (!MonsterAbilities.HitHere(target, hit) || Bleed == 0) return false;
		if (MonsterAbilities.SquitoSting == null || !MonsterAbilities.SquitoSting.Value) return false;
		Character a = hit.GetAttacker(); return a != null && !a.IsPlayer() && Utils.GetPrefabName(a.gameObject) == Prefab;
	}
	internal static void Sting(Character p, float taken)
	{
		if (p == null || p.IsDead() || taken <= 0f) return; // if nothing got through, nothing bleeds
		// Bleed is a percent of damage taken: 20 taken at 25 gives 5.
		float d = taken * Mathf.Max(0f, MonsterAbilities.SquitoBleed.Value) / 100f; if (d <= 0f) return;
		// The time is rounded and held between 1 and 60. Failures while adding the effect are
		// swallowed.
		try { p.GetSEMan().AddStatusEffect(Bleed, true, Mathf.Clamp(Mathf.RoundToInt(MonsterAbilities.SquitoBleedTime.Value), 1, 60), d, -1); } catch { }
	}
}
