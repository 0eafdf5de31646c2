/*
 * Runs Beacon of the Light and the three party Blessings, and scales the local player's melee hits
 * under Blessing of Conquest. Beacon keeps a single target, expiry, share and range in static
 * fields, and Share forwards part of each reported heal to that target. Each Blessing cast turns
 * its rank numbers into the status effect's integer level. Bless applies the effect to the caster
 * directly and sends it to nearby party members by routed RPC. Apply removes the same caster's
 * other blessings first, and the effect classes unpack the level in SetLevel. Register must run on
 * the current ZRoutedRpc before any remote blessing can arrive.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Paladin
{
	// ------------------------------------------------------------ Beacon of the Light
	internal static class PalBeacon
	{
		/// <summary>
		/// Only one beacon exists per client, so a new cast overwrites the target, expiry, share
		/// and range of the previous one.
		/// </summary>
		private static Character _target;
		/// <summary>
		/// Time.time at which the beacon lapses; Share clears the target once this has passed.
		/// </summary>
		private static float _ends;
		/// <summary>
		/// Percent of each heal that is forwarded, so 25 means a quarter.
		/// </summary>
		private static float _share;
		private static float _range;

		internal static CastResult Cast(Player me, int rank)
		{
			PalSkill s = PalSkills.Beacon;
			float range = s.Get("range", rank);
			// Only other players count as a mark; with nobody under the crosshair the caster
			// beacons themself.
			Character mark = PalCombat.UnderCrosshair(range, delegate(Character c) { return c is Player && c != me; }) ?? me;
			// The duration setting is in minutes and has a floor of one minute, so 2 becomes 120 s
			// and 0.5 becomes 60 s.
			float duration = Mathf.Max(1f, s.Get("duration", rank)) * 60f;

			_target = mark;
			_share = Mathf.Max(0f, s.Get("share", rank));
			_range = Mathf.Max(1f, s.Get("range", rank));
			_ends = Time.time + duration;

			// The status effect level carries the rounded share with a minimum of 1, and the
			// duration arrives as its skillLevel.
			mark.GetSEMan().AddStatusEffect(SE_PAL_Beacon.Hash, true, Mathf.Max(1, Mathf.RoundToInt(_share)), duration);
			PalVisuals.Burst(mark.transform.position, 1.2f);
			SpellSounds.Play("pal_holy_light", mark.transform.position, 1f, 1f, 40f);
			return CastResult.Done;
		}

		/// <summary>Called when somebody is healed - shares the configured slice with the beacon.</summary>
		internal static void Share(Character healed, float amount)
		{
			// Heals that land on the beacon itself are not shared again.
			if (_target == null || healed == null || healed == _target || amount <= 0f || _share <= 0f) return;
			// Expiry or a dead target clears _target, so later calls stop at the first check.
			if (Time.time > _ends || _target.IsDead()) { _target = null; return; }
			Player me = Pal.Me;
			// Range is measured from the local caster to the beacon, not from the healed
			// character.
			if (me == null || Vector3.Distance(me.transform.position, _target.transform.position) > _range) return;
			// Example: a 100 heal with a share of 25 heals the beacon for 25.
			_target.Heal(amount * _share / 100f);
		}
	}

	// ------------------------------------------------------------ Blessings (auras to the party)
	/// <summary>
	/// Blessing of Recovery / Vitality / Conquest are handed to every party member within range. The caster sends its own
	/// rank-derived numbers by RPC and each receiver applies the status effect itself.
	/// </summary>
	internal static class PalBlessings
	{
		private const string Rpc = "ZallaRex_PalBlessing";
		/// <summary>
		/// The three accepted blessing hashes; OnBlessing rejects any other hash, and Apply uses
		/// the list to find sibling blessings.
		/// </summary>
		private static readonly int[] All = { SE_PAL_Recovery.Hash, SE_PAL_Vitality.Hash, SE_PAL_Conquest.Hash };
		/// <summary>
		/// Tracks the RPC instance that holds the handler, so repeated calls don't register twice
		/// while a new instance registers again.
		/// </summary>
		private static ZRoutedRpc _registeredOn;

		internal static void Register(ZRoutedRpc rpc)
		{
			if (rpc == null || rpc == _registeredOn) return;
			_registeredOn = rpc;
			rpc.Register<ZPackage>(Rpc, OnBlessing);
		}

		/// <summary>Every blessing replaces whichever other blessing this caster had running before.</summary>
		private static void Bless(Player me, float range, int hash, int level, float duration)
		{
			// Apply compares this id with each effect's Caster to decide which blessings this cast
			// replaces.
			long caster = ZNet.GetUID();
			string name = me.GetPlayerName();
			foreach (Player p in Party.MembersNear(me.transform.position, range))
			{
				if (p == null || p.IsDead()) continue;
				// The caster applies locally, while every other member receives a package
				// addressed by UserID; members with id 0 are skipped.
				if (p == me) { Apply(caster, name, hash, level, duration); continue; }
				long uid = p.GetZDOID().UserID;
				if (uid == 0L || ZRoutedRpc.instance == null) continue;
				ZPackage pkg = new ZPackage();
				// Write order (long, string, int, int, float) must match the read order in
				// OnBlessing.
				pkg.Write(caster); pkg.Write(name); pkg.Write(hash); pkg.Write(level); pkg.Write(duration);
				ZRoutedRpc.instance.InvokeRoutedRPC(uid, Rpc, new object[] { pkg });
			}
		}

		/// <summary>
		/// The sender argument is ignored, and the caster identity comes from the payload.
		/// </summary>
		private static void OnBlessing(long sender, ZPackage pkg)
		{
			try
			{
				long caster = pkg.ReadLong();
				string casterName = pkg.ReadString();
				int hash = pkg.ReadInt();
				int level = pkg.ReadInt();
				float duration = pkg.ReadSingle();
				// only the blessings themselves travel this way, with the numbers a cast produces
				if (Array.IndexOf(All, hash) < 0 || level < 0) return;
				// Durations that are NaN, infinite or not positive are dropped.
				if (float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0f) return;
				Apply(caster, casterName, hash, level, duration);
			}
			catch (Exception ex) { Pal.Warn("Blessing: " + ex.Message); }
		}

		/// <summary>
		/// Runs on the receiving client and touches only its local player.
		/// </summary>
		private static void Apply(long caster, string casterName, int hash, int level, float duration)
		{
			Player me = Player.m_localPlayer;
			if (me == null || me.IsDead()) return;
			SEMan sem = me.GetSEMan();
			// Only blessings of another kind from the same caster are removed, so blessings from
			// different paladins can stack.
			for (int i = 0; i < All.Length; i++)
			{
				if (All[i] == hash) continue;
				SE_PAL_Blessing other = sem.GetStatusEffect(All[i]) as SE_PAL_Blessing;
				if (other != null && other.Caster == caster) sem.RemoveStatusEffect(All[i], true);
			}
			sem.AddStatusEffect(hash, true, level, duration);
			// The caster is set after the effect exists, so the tooltip gains its "Blessed by"
			// line.
			SE_PAL_Blessing se = sem.GetStatusEffect(hash) as SE_PAL_Blessing;
			if (se != null) se.SetCaster(caster, casterName);
		}

		// ---- the three casts ----
		internal static CastResult Recovery(Player me, int rank)
		{
			PalSkill s = PalSkills.Recovery;
			float healMul = PalCombat.HealMultiplier();
			// The health percent is scaled by the caster's healing multiplier before packing, so
			// receivers get the caster's bonus.
			int packed = SE_PAL_Recovery.Pack(s.Get("hp", rank) * healMul, s.Get("eitr", rank));
			float duration = Mathf.Max(1f, s.Get("duration", rank)) * 60f;
			Bless(me, s.Get("range", rank), SE_PAL_Recovery.Hash, packed, duration);
			PalVisuals.Burst(me.transform.position, 1.4f);
			SpellSounds.Play("pal_blessing_recovery", me.transform.position, 1f, 1f, 45f);
			return CastResult.Done;
		}

		internal static CastResult Vitality(Player me, int rank)
		{
			PalSkill s = PalSkills.Vitality;
			// The clamp keeps the level at 1 or more, because SetLevel ignores a level of 0.
			int pct = Mathf.Clamp(Mathf.RoundToInt(s.Get("pct", rank)), 1, 999);
			float duration = Mathf.Max(1f, s.Get("duration", rank)) * 60f;
			Bless(me, s.Get("range", rank), SE_PAL_Vitality.Hash, pct, duration);
			PalVisuals.Burst(me.transform.position, 1.4f);
			SpellSounds.Play("pal_blessing_vitality", me.transform.position, 1f, 1f, 45f);
			return CastResult.Done;
		}

		internal static CastResult Conquest(Player me, int rank)
		{
			PalSkill s = PalSkills.Conquest;
			// Crit is packed as 0, so the tooltip leaves out the crit line.
			int packed = SE_PAL_Conquest.Pack(s.Get("melee", rank), s.Get("speed", rank), 0f);
			float duration = Mathf.Max(1f, s.Get("duration", rank)) * 60f;
			Bless(me, s.Get("range", rank), SE_PAL_Conquest.Hash, packed, duration);
			PalVisuals.Burst(me.transform.position, 1.4f);
			SpellSounds.Play("pal_blessing_conquest", me.transform.position, 1f, 1f, 45f);
			return CastResult.Done;
		}

		internal static SE_PAL_Conquest MyConquest()
		{
			Player me = Player.m_localPlayer;
			return me == null ? null : me.GetSEMan()?.GetStatusEffect(SE_PAL_Conquest.Hash) as SE_PAL_Conquest;
		}

		/// <summary>Fractional bonus from Blessing of Vitality.</summary>
		internal static float VitalityBonus()
		{
			Player me = Player.m_localPlayer;
			SE_PAL_Vitality v = me == null ? null : me.GetSEMan()?.GetStatusEffect(SE_PAL_Vitality.Hash) as SE_PAL_Vitality;
			// Example: Percent 15 gives 0.15, and 0 is returned without the effect.
			return v == null ? 0f : v.Percent / 100f;
		}
	}

	// ------------------------------------------------------------ Blessing status effects
	public abstract class SE_PAL_Blessing : PalEffect
	{
		public long Caster;
		public string CasterName = "";
		/// <summary>
		/// The text without the caster line; SetCaster and SetText both rebuild m_tooltip from
		/// _text and CasterName, so either call order gives the same tooltip.
		/// </summary>
		protected string _text = "";

		internal void SetCaster(long caster, string name)
		{
			Caster = caster;
			CasterName = name ?? "";
			m_tooltip = string.IsNullOrEmpty(CasterName) ? _text : _text + "\nBlessed by " + CasterName;
		}

		protected void SetText(string text)
		{
			_text = text;
			m_tooltip = string.IsNullOrEmpty(CasterName) ? _text : _text + "\nBlessed by " + CasterName;
		}
	}

	public class SE_PAL_Recovery : SE_PAL_Blessing
	{
		public const string SEName = "ZallaRex_PAL_Recovery";
		public static readonly int Hash = SEName.GetStableHashCode();
		protected override string SkillId { get { return "Paladin_BlessingOfRecovery"; } }

		public float HealPercent;
		public float EitrPerSecond;
		private float _timer;

		/// <summary>
		/// Hundredths of the health percent fill the high digits and hundredths of Eitr per second
		/// fill the low four: 1.5 and 2.25 pack to 150*10000+225 = 1500225, and the clamps keep the
		/// result below int.MaxValue.
		/// </summary>
		public static int Pack(float hpPct, float eitrPerSecond)
		{
			return Mathf.Clamp(Mathf.RoundToInt(hpPct * 100f), 0, 99999) * 10000
				+ Mathf.Clamp(Mathf.RoundToInt(eitrPerSecond * 100f), 0, 9999);
		}

		public override void SetLevel(int itemLevel, float skillLevel)
		{
			base.SetLevel(itemLevel, skillLevel);
			// Unpacking 1500225 gives 150/100 = 1.5% and 225/100 = 2.25 Eitr; a level of 0 keeps
			// the previous values.
			if (itemLevel > 0) { HealPercent = (itemLevel / 10000) / 100f; EitrPerSecond = (itemLevel % 10000) / 100f; }
			// skillLevel carries the cast duration in seconds, which becomes the time to live.
			if (skillLevel > 0f) m_ttl = skillLevel;
			EnsureIcon();
			SetText(string.Format("Heal {0:0.##}% of max Health per second\nRestore {1:0.##} Eitr per second", HealPercent, EitrPerSecond));
		}

		public override void UpdateStatusEffect(float dt)
		{
			base.UpdateStatusEffect(dt);
			// Only the owning client ticks, so each heal is applied once.
			if (m_character == null || !m_character.IsOwner() || m_character.IsDead()) return;
			_timer += dt;
			if (_timer < 1f) return;
			// Subtracting one second instead of resetting keeps the leftover time, so there is one
			// tick per elapsed second.
			_timer -= 1f;

			float max = m_character.GetMaxHealth();
			// Example: with 200 max health and 1.5%, each tick heals 3.
			if (HealPercent > 0f && m_character.GetHealth() < max) m_character.Heal(max * HealPercent / 100f, false);
			if (EitrPerSecond > 0f && m_character is Player p && p.GetEitr() < p.GetMaxEitr()) p.AddEitr(EitrPerSecond);
		}
	}

	public class SE_PAL_Vitality : SE_PAL_Blessing
	{
		public const string SEName = "ZallaRex_PAL_Vitality";
		public static readonly int Hash = SEName.GetStableHashCode();
		protected override string SkillId { get { return "Paladin_BlessingOfVitality"; } }

		public int Percent;

		public override void SetLevel(int itemLevel, float skillLevel)
		{
			base.SetLevel(itemLevel, skillLevel);
			if (itemLevel > 0) Percent = itemLevel;
			if (skillLevel > 0f) m_ttl = skillLevel;
			EnsureIcon();
			// The single Percent is shown for all three bonuses.
			SetText(string.Format("Max Health, Eitr and Stamina +{0}%\nSpell power +{1}%\nAttack power +{2}%", Percent, Percent, Percent));
		}
	}

	public class SE_PAL_Conquest : SE_PAL_Blessing
	{
		public const string SEName = "ZallaRex_PAL_Conquest";
		public static readonly int Hash = SEName.GetStableHashCode();
		protected override string SkillId { get { return "Paladin_BlessingOfConquest"; } }

		public int MeleePercent;
		public int SpeedPercent;
		public int CritPercent;

		/// <summary>
		/// Packs as melee*10000 + speed*100 + crit, so 25, 10 and 0 give 251000; speed and crit are
		/// limited to two digits each.
		/// </summary>
		public static int Pack(float melee, float speed, float crit)
		{
			return Mathf.Clamp(Mathf.RoundToInt(melee), 0, 9999) * 10000
				+ Mathf.Clamp(Mathf.RoundToInt(speed), 0, 99) * 100
				+ Mathf.Clamp(Mathf.RoundToInt(crit), 0, 99);
		}

		public override void SetLevel(int itemLevel, float skillLevel)
		{
			base.SetLevel(itemLevel, skillLevel);
			if (itemLevel > 0)
			{
				// 251000 unpacks to melee 25, (2510 % 100) = 10 speed and 0 crit.
				MeleePercent = itemLevel / 10000;
				SpeedPercent = (itemLevel / 100) % 100;
				CritPercent = itemLevel % 100;
			}
			if (skillLevel > 0f) m_ttl = skillLevel;
			EnsureIcon();
			SetText(string.Format("Melee attack damage +{0}%\nAttack speed +{1}%", MeleePercent, SpeedPercent) +
				(CritPercent > 0 ? string.Format("\nCrit chance +{0}%", CritPercent) : ""));
		}
	}

	[HarmonyPatch(typeof(Character), "Damage")]
	internal static class ConquestDamagePatch
	{
		/// <summary>
		/// Runs before every Character.Damage call, but acts only on the local player's hits on
		/// another character.
		/// </summary>
		private static void Prefix(Character __instance, HitData hit)
		{
			try
			{
				Player me = Player.m_localPlayer;
				if (me == null || hit == null || __instance == me || hit.GetAttacker() != me) return;
				// ranged hits, magic, bow and crossbow hits and status ticks aren't melee attacks to multiply
				if (hit.m_ranged) return;
				if (hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic
					|| hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows) return;
				if (HitKinds.IsValheimTick(hit))
					return;
				SE_PAL_Conquest conquest = PalBlessings.MyConquest();
				// Example: MeleePercent 25 multiplies every damage type of the hit by 1.25.
				if (conquest != null && conquest.MeleePercent > 0)
					hit.m_damage.Modify(1f + conquest.MeleePercent / 100f);
			}
			catch { /* leave the hit as the game dealt it */ }
		}
	}
}
