/*
 * Builds and registers the paladin class: one ZallarexClass whose skills wrap each PalSkill,
 * sorted by learn level, with three tree descriptions. Register also installs PaladinHost for rank
 * and cooldown lookups and queues SetIcons to run once an ObjectDB exists. SetIcons reads Def, so
 * it depends on Register having run first. PaladinHost returns ranks only while the paladin class
 * is active. PaladinZallarexSkill adapts a PalSkill to the skill tab: its level comes from
 * Pal.Rank, casting goes through PalActives with cooldown and cast-ticket handling, and its
 * descriptions include itemised damage and heal sums.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ZallaRex.Mage;

namespace ZallaRex.Paladin
{
	// ------------------------------------------------------------ Setup
	internal static class PaladinSetup
	{
		public const string Id = "paladin";
		public static ZallarexClass Def;

		internal static void Register()
		{
			Pal.Log = Plugin.Log;
			PalConfig.Init(Paths.ConfigPath);

			Def = new ZallarexClass(Id, "Paladin",
				"A holy knight who fights with weapon and shield and wields the Light. Paladins heal and shield their " +
				"allies, bless the ground beneath them and burn the undead with holy fire. Uses Eitr.",
				"Eitr", new Color(1f, 0.82f, 0.35f), "paladin_silhouette.png");

			foreach (PalSkill d in PalSkills.All)
				Def.Add(new PaladinZallarexSkill(d));
			// List.Sort is not stable, so skills with equal RequiredLevel may change their
			// relative order.
			Def.Skills.Sort((a, b) => a.RequiredLevel.CompareTo(b.RequiredLevel));

			// Indices 0 to 2 are the three talent trees, each with a name, role and focus text.
			Def.TreeNames[0] = "Templar"; Def.TreeRoles[0] = "Tank / Defense";
			Def.TreeFocus[0] = "The party's wall: blocks that heal and restore Eitr, Divine Shield, Devotion Aura, " +
				"Hammer of Justice, Judgment, Avenger's Shield and Divine Intervention.";
			Def.TreeNames[1] = "Inquisitor"; Def.TreeRoles[1] = "Holy Fire DPS";
			Def.TreeFocus[1] = "Holy fire and judgment: Holy Strike, Holy Lance, Light's Hammer, Retribution Aura, Avenging Wrath, " +
				"Blessing of Conquest, Holy Fire that burns longer and crits that hit harder.";
			Def.TreeNames[2] = "Dawnkeeper"; Def.TreeRoles[2] = "Healing / Protection / Auras";
			Def.TreeFocus[2] = "Healing and auras: Holy Light, Divine Glory, Consecration's healing, Restoration Aura, the Blessings, Divine Intervention and stronger, wider auras.";
			Classes.Register(Def);

			// From here on, Pal code asks PaladinHost for ranks and cooldowns.
			Pal.Host = new PaladinHost();

			// Runs later, when the ObjectDB is available, because the item icon fallbacks read
			// from it.
			GameData.OnObjectDB.Add(SetIcons);
		}

		internal static void Patch(Harmony h) { PalPatches.Apply(h); }

		private static void SetIcons(ObjectDB db)
		{
			// An existing icon is kept; otherwise the embedded file is used, then the silver mace
			// item icon.
			Def.Icon = Def.Icon ?? GameData.EmbeddedIcon(Def.IconFile) ?? GameData.ItemIcon(db, "MaceSilver");
			foreach (PalSkill s in PalSkills.All)
			{
				// The first available icon wins: cached, embedded, item icons, then the class
				// icon; it is stored back in PalIcons so the talent pass below can find it.
				Sprite icon = PalIcons.Get(s.Id) ?? GameData.EmbeddedIcon(s.IconFile)
					?? GameData.ItemIcon(db, s.IconItems) ?? Def.Icon;
				PalIcons.Set(s.Id, icon);
				ZallarexSkill t = Def.GetSkill(s.Id);
				if (t != null)
					t.Definition.Icon = icon;
			}
			// Talents that already have an icon are left alone; the others try art, then their
			// skill, then IconSkill, and so on until one is found.
			foreach (TalentDef t in Def.Talents)
			{
				if (t.Icon != null) continue;
				t.Icon = Talents.ArtIcon(t);
				if (t.Icon != null) continue;
				// an active ability reuses its own icon
				if (t.Skill != null) { t.Icon = t.Skill.Icon; continue; }
				if (!string.IsNullOrEmpty(t.IconSkill))
				{
					t.Icon = PalIcons.Get(t.IconSkill);
					if (t.Icon != null) continue;
				}
				PalSkill s = PalSkills.Get(t.Id);
				if (s != null) t.Icon = PalIcons.Get(s.Id);
				else
				{
					// A stat such as "skill:Paladin_X" splits into the id "Paladin_X", and the
					// first match supplies the icon.
					foreach (StatMod m in t.Mods)
						if (m.Stat.StartsWith("skill:Paladin_"))
						{ t.Icon = PalIcons.Get(m.Stat.Split(':')[1]); break; }
					if (t.Icon == null) t.Icon = GameData.ItemIcon(db, t.IconItems) ?? Def.Icon;
				}
			}
		}
	}

	internal sealed class PaladinHost : IPaladinHost
	{
		public bool IsPaladin
		{
			get { return Progress.Current != null && Progress.Current.Id == PaladinSetup.Id; }
		}

		public int GetRank(string skillId)
		{
			// Returns 0 when another class is active or the id is unknown.
			if (!IsPaladin) return 0;
			PalSkill s = PalSkills.Get(skillId);
			if (s == null) return 0;
			// A talent-learned skill is either 1 or 0, whatever rank the talent has.
			if (s.TalentId != null)                   // learned from a talent
				return Talents.SavedRank(Progress.Current, s.TalentId) > 0 ? 1 : 0;
			// Passives take their rank from the class tree, and actives from character level
			// through RankAt.
			int r = s.Passive ? ClassTree.Rank(Progress.Current, skillId) : ZallarexUtils.RankAt(s.LearnLevel.Value, s.MaxRank.Value, Progress.Level());
			if (r <= 0) return 0;
			// The relic bonus is added only when the base rank is positive, so it can't unlock a
			// skill.
			return r + EpicLootStats.RankBonus(skillId);   // Epic Loot relic bonus
		}

		public void StartCooldown(string skillId, float seconds)
		{
			ZallarexClass c = PaladinSetup.Def;
			ZallarexSkill s = c == null ? null : c.GetSkill(skillId);
			// Does nothing when the class or the skill is missing.
			if (s != null) s.StartCooldown(seconds, false);
		}
	}

	/// <summary>A paladin ability as the tab shows it.</summary>
	internal sealed class PaladinZallarexSkill : ZallarexSkill, IStatPassive
	{
		public readonly PalSkill Skill;

		// ---- Constitution / Intelligence passives feed the player's own totals ----
		public string StatKey
		{
			get
			{
				// Only these two passives feed stat totals; every other skill returns null.
				if (Skill == PalSkills.DevoutMind) return "intpct";
				if (Skill == PalSkills.Fortitude) return "conpct";
				return null;
			}
		}
		public float CurrentBonus
		{
			get
			{
				// Unlearned passives contribute nothing.
				if (Level <= 0) return 0f;
				if (Skill == PalSkills.DevoutMind) return Skill.Mine("int");
				if (Skill == PalSkills.Fortitude) return Skill.Mine("con");
				return 0f;
			}
		}

		public PaladinZallarexSkill(PalSkill s)
		{
			Skill = s;
			this._definition._InternalName = s.Id;
			this._definition.Name = s.Name;
			this._definition.Description = s.Description;
			this._definition.MaxLevel = s.MaxRank;
			this._definition.RequiredLevel = s.LearnLevel;
		}

		public override int Level
		{
			// Reads 0 whenever another class is the current one.
			get { return PaladinSetup.Def == null || Progress.Current != PaladinSetup.Def ? 0 : Pal.Rank(Skill.Id); }
		}

		// ---- casting ------------------------------------------------------------
		public override void Execute(Func<bool> stopCondition)
		{
			if (Player.m_localPlayer == null || Skill.Passive) return;
			// Rank is at least 1, so the cooldown length is defined even at level 0.
			int rank = Mathf.Max(1, Level);

			if (PalActives.IsHeld(Skill.Id))          // a cast time - the cooldown starts once it lands
			{
				// The cast ticket is deferred so that its commit or cancel waits for the held
				// cast's callback.
				CastTicket ticket = Caster.Defer();
				PalActives.CastHeld(Skill.Id, stopCondition, delegate(CastResult res)
				{
					// A failed cast starts no cooldown; any other outcome that is not Done still
					// starts the cooldown but cancels the ticket.
					if (res != CastResult.Failed)
						StartCooldown(Skill.Cooldown(rank), false);
					if (res == CastResult.Done) ticket?.Commit(); else ticket?.Cancel();
				});
				return;
			}

			CastResult outcome = PalActives.Cast(Skill.Id);
			if (outcome != CastResult.Failed)
				StartCooldown(Skill.Cooldown(rank), false);
			// Instant casts that don't finish cancel the current cast, even when the cooldown has
			// started.
			if (outcome != CastResult.Done) Caster.Current?.Cancel();
		}

		public override bool CanExecute()
		{
			if (Skill.Passive) return false;
			string reason;
			bool ok = PalActives.CanCast(Skill.Id, out reason);
			// The center-screen message appears only when CanCast gave a reason.
			if (!ok && !string.IsNullOrEmpty(reason) && Player.m_localPlayer != null)
				Player.m_localPlayer.Message(MessageHud.MessageType.Center, reason, 0, null);
			return ok;
		}

		// ---- text --------------------------------------------------------------
		public override string School { get { return Skill.Passive ? "" : "Holy"; } }

		public override string GetSpecialTags()
		{
			if (!Skill.Passive) return "<color=#ff8a6a>" + Skill.Tags + "</color>";
			return "<color=#7ec8ff>Passive</color><color=#ff8a6a>, " + Skill.Tags + "</color>";
		}

		public override string BuildDescription()
		{
			return Skill.Describe(Level, ExtraLines);
		}

		private string ExtraLines(int rank)
		{
			// Assembles the extra description lines: one skill-specific line first, then the power
			// breakdown, then Consecration's heal breakdown.
			string prefix = null;
			// Example: 3 configured targets plus 1 from talents shows 4; the minimum is 1.
			if (Skill == PalSkills.Avenger) prefix = string.Format("Enemies Hit: {0}", Mathf.Max(1, PalConfig.AvengerTargets.Value + Mathf.RoundToInt(Talents.Stat("avengerbounces"))));
			else if (Skill.Toggle) prefix = "Only one aura can be active at a time. Cast again to turn it off.";
			else if (Skill == PalSkills.HolyLance) prefix = string.Format("While flying: you take {0:0}% damage and can't be staggered or knocked back. No fall damage.", PalConfig.LanceDamageTaken.Value);
			else if (Skill == PalSkills.Judgment)
			{
				float heal = Skill.Get("heal", rank);
				float healShare = Mathf.Max(0f, PalConfig.JudgmentHealShare.Value) / 100f;
				float healSp = SpellPower.Current() * healShare;
				float healMul = PalCombat.HealMultiplier();
				// The worked heal is (base + spell power share) times the healing multiplier, and
				// the limit note appears only when the limit is positive.
				prefix = string.Format("Mark Lasts: {0:0}s\n", PalConfig.JudgmentDuration.Value) +
					string.Format("Heal On Hit: {0} base + {1} spell power ({2:0.#}%) = {3} per hit, for every player who hits it",
						PalSkill.Fmt(heal, 1), PalSkill.Fmt(healSp, 1), healShare * 100f, PalSkill.Fmt((heal + healSp) * healMul, 1)) +
					(PalConfig.JudgmentHealLimit.Value > 0f ? string.Format(" (at most once every {0:0.##} s each)", PalConfig.JudgmentHealLimit.Value) : "");
			}
			else if (Skill == PalSkills.DivineShield && PalConfig.ShieldEitrPercent.Value > 0f)
				prefix = string.Format("Plus {0:0}% of your max Eitr", PalConfig.ShieldEitrPercent.Value);

			string power = PowerCalc(rank);
			if (power != null) prefix = prefix == null ? power : prefix + "\n" + power;

			if (Skill == PalSkills.Consecration)
			{
				string heal = HealCalc(Skill.Get("heal", rank), "Paladin_ConsecrationHeal", "Heal Per Second");
				if (heal != null) prefix = prefix == null ? heal : prefix + "\n" + heal;
			}
			return prefix;
		}

		// the worked healing sum, same idea as PowerCalc: base + spell power x coefficient, then the player's healing bonuses
		private static string HealCalc(float baseHeal, string powerKey, string label)
		{
			// Example: base 10, spell power 50 and a 20% share give 10 + 10 = 20; a multiplier of
			// 1.1 adds "+10%" and a final 22.
			float share = SpellPower.Share(powerKey);
			float sp = SpellPower.Current();
			float spPart = sp * share;
			float total = baseHeal + spPart;
			float mul = PalCombat.HealMultiplier();
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.AppendLine(label + ": " + PalSkill.Fmt(baseHeal, 1) + " base + " + PalSkill.Fmt(spPart, 1) + " spell power = " + PalSkill.Fmt(total, 1));
			sb.Append(string.Format("Healing Spell Power Coefficient: {0:0.#}% of {1}", share * 100f, PalSkill.Fmt(sp, 1)));
			// Bonus lines are shown only when the multiplier differs from 1 by more than 0.0005.
			if (Mathf.Abs(mul - 1f) > 0.0005f)
			{
				sb.Append(string.Format("\nHealing Bonuses: {0}{1:0.#}%", mul >= 1f ? "+" : "", (mul - 1f) * 100f));
				sb.Append("\nFinal " + label + ": " + PalSkill.Fmt(total * mul, 1));
			}
			return sb.ToString();
		}

		// the hit, itemised: base + power x coefficient, then the bonuses
		private string PowerCalc(int rank)
		{
			float share = SpellPower.Share(Skill.Id);
			// Skills without a spell power share get no breakdown.
			if (share <= 0f) return null;

			float baseVal, spc = 0f;
			string basisWord = "Per Hit", term = "Damage", weaponNote = null;
			float weapon = WeaponDamage();

			// Example: a weapon total of 40 with a bonus of 50 gives a base of 20.
			if (Skill == PalSkills.HolyStrike)      { baseVal = weapon * Skill.Get("bonus", rank) / 100f; term = "Bonus Damage"; weaponNote = "base = " + PalSkill.Fmt(Skill.Get("bonus", rank), 0) + "% of your weapon's " + PalSkill.Fmt(weapon, 0); }
			else if (Skill == PalSkills.Consecration){ baseVal = Skill.Get("dps", rank); basisWord = "Per Second"; }
			else if (Skill == PalSkills.Hammer || Skill == PalSkills.HolyLance) baseVal = Skill.Get("damage", rank);
			else if (Skill == PalSkills.LightsHammer){ baseVal = Skill.Get("flat", rank) + weapon * Skill.Get("weapon", rank) / 100f; weaponNote = "base = " + PalSkill.Fmt(Skill.Get("flat", rank), 0) + " + " + PalSkill.Fmt(Skill.Get("weapon", rank), 0) + "% of your weapon's " + PalSkill.Fmt(weapon, 0); }
			else if (Skill == PalSkills.Avenger)    { baseVal = Skill.Get("damage", rank); basisWord = "Per Enemy"; weaponNote = "plus your shield's block power"; }
			else if (Skill == PalSkills.Glory || Skill == PalSkills.LayOnHands) { baseVal = Skill.Get("heal", rank); term = "Heal"; basisWord = ""; }
			else if (Skill == PalSkills.Judgment)   { baseVal = Skill.Get("damage", rank); term = "Strike Damage"; basisWord = ""; }
			else if (Skill == PalSkills.HolyShield) { baseVal = Skill.Get("damage", rank); term = "Strike Back"; basisWord = "Per Block"; weaponNote = Mathf.Max(1, PalConfig.HolyShieldCharges.Value) + " blocks, x2 on a parry"; }
			else if (Skill == PalSkills.DivineShield) { baseVal = Skill.Get("absorb", rank); term = "Absorbs"; basisWord = ""; }
			else return null;

			bool isHeal = Skill == PalSkills.Glory || Skill == PalSkills.LayOnHands;
			bool isShield = Skill == PalSkills.DivineShield;
			bool crossed = false;
			float sp = SpellPower.Current();
			if (Skill == PalSkills.Judgment) // one per-power coefficient drives both lines: whichever power is higher, not a mix
			{
				float att = AttackPower.Current();
				// crossed switches the wording to attack power when that power is used.
				crossed = att > sp;
				sp = Mathf.Max(att, sp);
			}
			float spPart = sp * share;
			float total = baseVal + spPart;
			string powerWord = crossed ? "attack power" : "spell power";
			string line = basisWord.Length > 0 ? term + " " + basisWord : term;

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.AppendLine(line + ": " + PalSkill.Fmt(baseVal, 1) + " base + " + PalSkill.Fmt(spPart, 1) + " " + powerWord + " = " + PalSkill.Fmt(total, 1));
			if (weaponNote != null) sb.AppendLine("<color=#9a9a9a>(" + weaponNote + ")</color>");
			sb.Append(Skill == PalSkills.Judgment
				? string.Format("Attack Or Spell Power Coefficient: {0:0.#}% of {1} ({2}, the higher)", share * 100f, PalSkill.Fmt(sp, 1), powerWord)
				: string.Format("Spell Power Coefficient: {0:0.#}% of {1}", share * 100f, PalSkill.Fmt(sp, 1)));
			// Divine Shield uses the Healing Light bonus, heals use the healing multiplier, and
			// everything else uses DamageBonus.
			float mul = isShield ? 1f + PalSkills.HealingLight.Mine("bonus") / 100f
				: isHeal ? PalCombat.HealMultiplier() : DamageBonus();
			if (Mathf.Abs(mul - 1f) > 0.0005f)
			{
				sb.Append(string.Format("\n{0} Bonuses: {1}{2:0.#}%", isShield ? "Shield (Healing Light)" : isHeal ? "Healing" : "Damage", mul >= 1f ? "+" : "", (mul - 1f) * 100f));
				sb.Append("\nFinal " + line + ": " + PalSkill.Fmt(total * mul, 1));
			}
			return sb.ToString();
		}

		private static float DamageBonus()
		{
			// The Holy school is used only while ZallarexSkills.On is set; otherwise the school is
			// None.
			float mul = DamagePool.Multiplier(ZallarexSkills.On ? (Skills.SkillType)MagicSchools.Holy : Skills.SkillType.None, false, true);
			Player me = Player.m_localPlayer;
			if (me != null)
			{
				SE_PAL_Wrath wrath = me.GetSEMan().GetStatusEffect(SE_PAL_Wrath.Hash) as SE_PAL_Wrath;
				// Avenging Wrath compounds the bonus: 1.2 with a Power of 20 gives 1.2 * 1.2 =
				// 1.44.
				if (wrath != null && wrath.Power > 0f) mul *= 1f + wrath.Power / 100f;
			}
			return mul;
		}

		private static float WeaponDamage()
		{
			ItemDrop.ItemData w = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetCurrentWeapon();
			if (w == null) return 0f;
			// Exceptions and negative totals both give 0.
			try { return Mathf.Max(0f, w.GetDamage().GetTotalDamage()); } catch { return 0f; }
		}

		// ---- the card ----------------------------------------------------------
		public override Color SkillColor { get { return new Color(1f, 0.82f, 0.35f); } }

		public override bool IsPassive { get { return Skill.Passive; } }

		public override bool FromTalent { get { return Skill.TalentId != null; } }

		public override string LockedText
		{
			get { return Skill.TalentId != null ? "Learn it from the " + Skill.Name + " talent (class tree)" : base.LockedText; }
		}

		public override CostType _costType { get { return Skill.Passive ? CostType.None : CostType.Eitr; } }

		public override int MaxLevel
		{
			get { return Skill.EffectiveMaxRank; }
		}

		public override string DescribeAtRank(int rank)
		{
			return Skill.Describe(rank, ExtraLines);
		}

		public override float CurrentCost
		{
			// Costs use at least rank 1, so an unlearned skill shows its rank-1 cost.
			get { return Skill.Cost(Mathf.Max(1, Level)); }
		}
		public override float BaseCost
		{
			get { return Skill.BaseCost(Mathf.Max(1, Level)); }
		}
	}
}
