using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SoftReferenceableAssets;
using Random = UnityEngine.Random;
// Fuling shamans whip their allies into a battle frenzy. A frenzied ally runs and attacks faster.
// It stops circling and fleeing. If no living player is its target, it charges the nearest one.
// The shaman only casts once she has enough stars and is fighting something.
namespace ZallaRex;



internal static class FrenzyFx
{
	/// <summary>
	/// The frenzy end time is stored on the ZDO in network seconds, so every client's Speed check
	/// reads the same end time.
	/// </summary>
	internal static readonly int ZdoUntil = StringExtensionMethods.GetStableHashCode("ZallaRex_FrenzyUntil");
	private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
	private static readonly FieldInfo FTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
	private static readonly MethodInfo MAlert = AccessTools.Method(typeof(BaseAI), "SetAlerted", null, null);
	private static readonly FieldInfo FCircle = AccessTools.Field(typeof(MonsterAI), "m_circulateWhileCharging");
	private static readonly FieldInfo FFlee = AccessTools.Field(typeof(MonsterAI), "m_fleeIfLowHealth");
	/// <summary>
	/// Entries go away with their AI or character, so no cleanup is needed when monsters despawn.
	/// </summary>
	private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
	private static readonly ConditionalWeakTable<Character, object> _isAlly = new ConditionalWeakTable<Character, object>();
	/// <summary>
	/// These act as markers because the table can only hold reference values. IsAlly compares
	/// against Yes by reference.
	/// </summary>
	private static readonly object Yes = new object();
	private static readonly object No = new object();
	private sealed class State
	{
		public bool Shaman;
		public bool Ally;
		public bool Wild;
		public bool ToldLevel;
		public bool ToldAlone;
		public float Next;
		public object Circle;
		public object Flee;
	}
	private static string _anim;
	private static HashSet<string> _allies;
	/// <summary>
	/// Built once from config. Blank entries are dropped, and with no config entry the list is just
	/// Goblin.
	/// </summary>
	private static HashSet<string> Allies() { if (_allies == null) { _allies = new HashSet<string>(); foreach (string s in (MonsterAbilities.FrenzyAllies?.Value ?? "Goblin").Split(',')) if (s.Trim().Length > 0) _allies.Add(s.Trim()); } return _allies; }
	// Remembered for each character. The roster stays fixed once it is built.
	private static bool IsAlly(Character c) { return c != null && !c.IsPlayer() && _isAlly.GetValue(c, delegate(Character k) { return Allies().Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No; }) == Yes; }
	// The cast animation comes from the attack of the shaman's shield or protect item.
	internal static void Build(Func<string, GameObject> find, Transform container)
	{
		// With no shaman prefab or no default items, _anim stays null and Cast skips the
		// animation.
		Humanoid p = find("GoblinShaman")?.GetComponent<Humanoid>(); if (p?.m_defaultItems == null) return;
		foreach (GameObject od in p.m_defaultItems)
		{
			if (od == null) continue;
			string n = od.name.ToLowerInvariant(); Attack ap = od.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
			if ((n.Contains("protect") || n.Contains("shield")) && ap != null) { _anim = ap.m_attackAnimation; break; }
		}
	}

	// Attack-speed multiplier for an ally while the frenzy time stamped on its ZDO is still running.
	internal static float Speed(Character c)
	{
		if (c == null || c.IsPlayer() || !IsAlly(c) || ZNet.instance == null) return 1f;
		ZNetView v = c.GetComponent<ZNetView>(); ZDO z = v != null && v.IsValid() ? v.GetZDO() : null;
		// The stamp is compared against network time, not Time.time, because the owner writes it
		// and any client reads it.
		if (z == null || z.GetFloat(ZdoUntil, 0f) <= (float)ZNet.instance.GetTimeSeconds()) return 1f;
		// For example, FrenzyAttack 30 gives 1.3. A negative value counts as 0.
		return 1f + Mathf.Max(0f, MonsterAbilities.FrenzyAttack.Value) / 100f;
	}

	internal static void Tick(MonsterAI ai)
	{
		if (MonsterAbilities.Frenzy == null) return; // the core is off; so am I
		// Each AI's role is worked out once and cached.
		State st = _state.GetValue(ai, delegate(MonsterAI a) { string n = Utils.GetPrefabName(a.gameObject); return new State { Shaman = n == "GoblinShaman", Ally = Allies().Contains(n), Next = Time.time + Random.Range(2f, 5f) }; }); // the first check is spread over 2-5 s
		if (st.Ally) Rage(ai, st);
		if (st.Shaman && MonsterAbilities.Frenzy.Value) Cast(ai, st);
	}

	// While frenzied, the ally stops circling and fleeing. When the frenzy ends, the old values come back.
	// If no living player is its target, the nearest player within 40 m becomes the target.
	private static void Rage(MonsterAI ai, State st)
	{
		Character c = ai.GetComponent<Character>();
		bool mad = c != null && !c.IsDead() && c.GetSEMan().HaveStatusEffect(SE_ZallaRex_Frenzy.Hash);
		if (mad && !st.Wild)
		{
			// The originals are saved only on the change into frenzy, so later ticks never
			// overwrite them with false or 0.
			st.Wild = true; // keep the originals to restore later
			try { st.Circle = FCircle?.GetValue(ai); FCircle?.SetValue(ai, false); } catch { }
			try { st.Flee = FFlee?.GetValue(ai); FFlee?.SetValue(ai, 0f); } catch { }
		}
		else if (!mad && st.Wild)
		{
			st.Wild = false;
			// A null saved value means the read failed, so the field is left as it is.
			try { if (st.Circle != null) FCircle?.SetValue(ai, st.Circle); } catch { }
			try { if (st.Flee != null) FFlee?.SetValue(ai, st.Flee); } catch { }
		}
		if (!mad) return;
		// If a living player is already the target, it stays the target.
		Player cur = ai.GetTargetCreature() as Player; if (cur != null && !cur.IsDead()) return;
		// Only players closer than 40 m can be picked.
		Player near = null; float bd = 40f;
		foreach (Player p in Player.GetAllPlayers()) { if (p == null || p.IsDead()) continue; float d = Vector3.Distance(p.transform.position, c.transform.position); if (d < bd) { bd = d; near = p; } }
		if (near == null) return;
		// The target is set through reflection, and the AI is alerted so it acts on the new target
		// right away.
		try { FTarget?.SetValue(ai, near); MAlert?.Invoke(ai, new object[] { true }); } catch { }
	}

	// Once per cooldown, the shaman frenzies the nearest living, unbuffed allies in range.
	// Each of them also gets a red burst, sent to everyone.
	private static void Cast(MonsterAI ai, State st)
	{
		if (Time.time < st.Next) return;
		Character self = ai.GetComponent<Character>(); if (self == null || self.IsDead() || self.InAttack() || self.IsStaggering() || self.IsTamed()) return;
		if (ai.GetTargetCreature() == null) return;
		// This is logged once per shaman, and the level is checked again every 5 s.
		if (MonsterControl.Stars(self) < MonsterAbilities.FrenzyLevel.Value) { if (!st.ToldLevel) { st.ToldLevel = true; Plugin.Log.LogInfo($"Battle Frenzy: a level {MonsterControl.Stars(self)} Fuling Shaman is in a fight, but casting starts at level {MonsterAbilities.FrenzyLevel.Value}."); } st.Next = Time.time + 5f; return; }
		float r = Mathf.Max(1f, MonsterAbilities.FrenzyRange.Value);
		List<KeyValuePair<float, Character>> who = new List<KeyValuePair<float, Character>>();
		// Allies that are already frenzied are skipped, so a cast never goes only to refresh an
		// existing frenzy.
		foreach (Character t in Character.GetAllCharacters()) { if (t == null || t == self || t.IsDead() || t.IsTamed() || !IsAlly(t)) continue; float d = Vector3.Distance(t.transform.position, self.transform.position); if (d > r || t.GetSEMan().HaveStatusEffect(SE_ZallaRex_Frenzy.Hash)) continue; who.Add(new KeyValuePair<float, Character>(d, t)); }
		// With nobody in range she checks again each second.
		if (who.Count == 0) { if (!st.ToldAlone) { st.ToldAlone = true; Plugin.Log.LogInfo($"Battle Frenzy: a level {MonsterControl.Stars(self)} Fuling Shaman is in a fight with no unbuffed Fuling within {r:0} m to whip up."); } st.Next = Time.time + 1f; return; } // and she'll cast the moment one's in reach
		who.Sort((x, y) => x.Key.CompareTo(y.Key)); // nearest takes it
		// The cooldown is at least 1 s.
		st.Next = Time.time + Mathf.Max(1f, MonsterAbilities.FrenzyCooldown.Value);
		if (!string.IsNullOrEmpty(_anim)) { try { Zanim(self)?.SetTrigger(_anim); } catch { } }
		// For example, with 5 allies in range and FrenzyCount 3, the 3 nearest are frenzied. A
		// count of 0 or less still frenzies one.
		int n = Mathf.Min(who.Count, Mathf.Max(1, MonsterAbilities.FrenzyCount.Value));
		Plugin.Log.LogInfo($"Battle Frenzy: a level {MonsterControl.Stars(self)} Fuling Shaman whips up {n} {(n == 1 ? "ally" : "allies")}.");
		for (int i = 0; i < n; i++) { Character t = who[i].Value;
			try { t.GetSEMan().AddStatusEffect(SE_ZallaRex_Frenzy.Hash, true, 0, 0f, -1); } catch { }
			try { ZPackage pk = new ZPackage(); pk.Write(15); pk.Write(t.transform.position + Vector3.up * 0.2f); pk.Write(1.2f); pk.Write(new Vector3(0.95f, 0.25f, 0.15f)); Paladin.PalVisuals.SendPackage(pk); } catch { }
		}
	}
}

public class SE_ZallaRex_Frenzy : SE_Stats
{
	public const string SEName = "ZallaRex_Frenzy";
	public static readonly int Hash = StringExtensionMethods.GetStableHashCode(SEName);
	public override void Setup(Character character)
	{
		// If a config entry is null, the values fall back to 15 s and +50% move speed. The time is
		// at least 0.5 s.
		m_ttl = MonsterAbilities.FrenzyTime != null ? Mathf.Max(0.5f, MonsterAbilities.FrenzyTime.Value) : 15f;
		m_speedModifier = MonsterAbilities.FrenzyMove != null ? Mathf.Max(0f, MonsterAbilities.FrenzyMove.Value) / 100f : 0.5f;
		m_tooltip = "Battle Frenzy: running and attacking faster, going all out";
		base.Setup(character);
		// Only the owner writes the stamp, after m_ttl is set.
		Stamp(character);
	}
	public override void ResetTime()
	{
		base.ResetTime();
		// A refresh extends the timer, so the end time is stamped again to keep Speed in step.
		Stamp(m_character);
	}
	private void Stamp(Character c)
	{
		try { ZNetView v = c != null ? c.GetComponent<ZNetView>() : null; if (v != null && v.IsValid() && v.IsOwner() && ZNet.instance != null) v.GetZDO().Set(FrenzyFx.ZdoUntil, (float)ZNet.instance.GetTimeSeconds() + m_ttl); } catch { }
	}
}
