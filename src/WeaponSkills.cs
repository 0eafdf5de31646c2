/*
 * Splits two-handed swords, axes and hammers into skills of their own, trains every weapon skill
 * from the damage actually dealt and from blocks, and turns skill levels into crit, stamina,
 * projectile speed, durability and equip speed bonuses. Register fills the weapon set that
 * IsWeapon reads, so before it runs every check that depends on IsWeapon fails. Register also
 * queues AssignItems to retag item prefabs once the ObjectDB exists. Patch installs Harmony hooks
 * at the lowest priority; every hook catches its own exceptions, so a failed bonus leaves the
 * game's method running. Durability uses a prefix/postfix pair that passes the pre-attack
 * durability through Harmony's state argument.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// Weapons get skills of their own: Greatswords (two-handed swords), Battleaxes (two-handed axes)
// and Sledges (two-handed hammers). Dual weapons named in the config keep their one-handed skill.
// From level 25 on: less weapon wear and faster equipping; swing stamina is saved over the
// vanilla skill bonus.
internal static class WeaponSkills
{
    /// <summary>
    /// Skill ids returned by ZallarexSkills.Register; they keep their default value when Register
    /// returns early because the skill system is off.
    /// </summary>
    internal static Skills.SkillType Greatswords, Battleaxes, Sledges;
    internal static ConfigEntry<string> DualWield;
    /// <summary>
    /// The skills that weapon bonuses apply to: the twelve added by Register, including the three
    /// new ones.
    /// </summary>
    private static readonly HashSet<Skills.SkillType> _weapons = new HashSet<Skills.SkillType>();

    /// <summary>
    /// Returns false whenever the skill system is off, even for skills already in the set, so every
    /// bonus gated on it switches off too.
    /// </summary>
    internal static bool IsWeapon(Skills.SkillType t)
        => ZallarexSkills.On && _weapons.Contains(t);

    internal static void Bind(ConfigFile cfg)
    {
        // Only AssignItems reads this value, and it runs when the ObjectDB is ready.
        DualWield = cfg.Bind("15 - Skills", "Dual weapons that keep their one handed skill",
            "AxeBerzerkr,KnifeSkollAndHati",
            "Two-handed items whose prefab name starts with one of these (comma separated) keep their one-handed skill instead of moving to Greatswords, Battleaxes or Sledges: dual axes level Axes, dual knives level Knives. Takes effect after a restart.");
    }

    internal static void Register()
    {
        if (!ZallarexSkills.On) return;
        // Each new skill is passed the vanilla skill it splits from, which is the same pairing
        // OneHandedOf returns.
        Greatswords = ZallarexSkills.Register("greatswords", "Greatswords",
            "Two-handed swords: Krom, Slayer and the rest.", Skills.SkillType.Swords);
        Battleaxes = ZallarexSkills.Register("battleaxes", "Battleaxes",
            "Two-handed axes.", Skills.SkillType.Axes);
        Sledges = ZallarexSkills.Register("sledges", "Sledges",
            "Two-handed hammers.", Skills.SkillType.Clubs);
        foreach (var t in new[] { Skills.SkillType.Swords, Greatswords, Skills.SkillType.Knives,
            Skills.SkillType.Axes, Battleaxes, Skills.SkillType.Clubs, Sledges,
            Skills.SkillType.Spears, Skills.SkillType.Polearms, Skills.SkillType.Unarmed,
            Skills.SkillType.Bows, Skills.SkillType.Crossbows })
        {
            // Each of the twelve weapon skills joins the set, is handed to ZallarexSkills.Manage
            // and gets a level 25 unlock describing the durability and equip bonuses below.
            _weapons.Add(t);
            ZallarexSkills.Manage(t);
            SkillUnlocks.Add(t, 25, "Practiced",
                "This weapon loses 0.5% less durability and equips 2% faster per skill level.");
        }
        // Items can only be retagged once the ObjectDB is loaded, so AssignItems is queued here
        // rather than called now.
        GameData.OnObjectDB.Add(AssignItems);
    }

    // The vanilla skill a two-handed skill grew out of.
    internal static Skills.SkillType OneHandedOf(Skills.SkillType t)
    {
        // With the skill system off, Register skipped the three new ids, so the input is returned
        // as it is.
        if (!ZallarexSkills.On) return t;
        if (t == Greatswords) return Skills.SkillType.Swords;
        if (t == Battleaxes) return Skills.SkillType.Axes;
        if (t == Sledges) return Skills.SkillType.Clubs;
        return t;
    }

    /// <summary>
    /// Walks every item prefab. Torches that use Clubs lose their skill. Two-handed weapons using
    /// Swords, Axes or Clubs move to Greatswords, Battleaxes or Sledges, unless their prefab name
    /// starts with a configured dual prefix. Other two-handed skills, such as Polearms, are left
    /// alone.
    /// </summary>
    private static void AssignItems(ObjectDB db)
    {
        var dual = new List<string>();
        // Each piece is trimmed and empty pieces are dropped. Without that, "A,,B" or a trailing
        // comma would add an empty prefix, and every name starts with it.
        foreach (var p in (DualWield.Value ?? "").Split(','))
        { var s = p.Trim(); if (s.Length > 0) dual.Add(s); }
        int moved = 0;
        foreach (var it in db.m_items)
        {
            // Null entries, prefabs without an ItemDrop, and items without shared data are
            // skipped.
            var drop = it != null ? it.GetComponent<ItemDrop>() : null;
            var sh = drop != null ? drop.m_itemData?.m_shared : null;
            if (sh == null) continue;
            // Torches swing with Clubs; they train no skill.
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Torch
                && sh.m_skillType == Skills.SkillType.Clubs)
            {
                ZallarexSkills.Reassign(sh, Skills.SkillType.None);
                moved++;
                continue;
            }
            if (sh.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) continue;
            bool isDual = false;
            foreach (var d in dual)
                if (it.name.StartsWith(d, StringComparison.OrdinalIgnoreCase)) { isDual = true; break; }
            if (isDual) continue;
            // Items already moved no longer carry these three skills, so running this again
            // changes nothing for them.
            if (sh.m_skillType == Skills.SkillType.Swords) { ZallarexSkills.Reassign(sh, Greatswords); moved++; }
            else if (sh.m_skillType == Skills.SkillType.Axes) { ZallarexSkills.Reassign(sh, Battleaxes); moved++; }
            else if (sh.m_skillType == Skills.SkillType.Clubs) { ZallarexSkills.Reassign(sh, Sledges); moved++; }
        }
        // The count includes the torches that lost Clubs.
        if (moved > 0 && Plugin.DebugLog.Value)
            Plugin.Log.LogInfo($"Skills: {moved} items moved to ZallaRex's weapon skills.");
    }

    /// <summary>
    /// Exp grows with the square root of damage: 10 gives 1.5, 40 gives 3 and 250 gives 7.5. Zero,
    /// negative and NaN damage give 0, because !(damage &gt; 0f) is also true for NaN.
    /// </summary>
    internal static float DamageExp(float damage)
        => !(damage > 0f) ? 0f : 1.5f * Mathf.Sqrt(damage / 10f);

    // What the target actually takes after its resistances/weaknesses, capped at its health.
    internal static float Dealt(Character target, HitData hit)
    {
        // If the target's modifiers cannot be read, the hit is worth nothing.
        HitData.DamageModifiers m;
        try { m = target.GetDamageModifiers(); } catch { return 0f; }
        HitData.DamageTypes d = hit.m_damage;
        // Each damage type is scaled by MonsterInfo.Multiplier of the target's modifier for it,
        // and untyped m_damage is added unscaled. The sum is clamped between 0 and the target's
        // current health, so overkill earns no extra exp.
        return Mathf.Clamp(d.m_damage
            + d.m_blunt * MonsterInfo.Multiplier(m.GetModifier(HitData.DamageType.Blunt))
            + d.m_slash * MonsterInfo.Multiplier(m.GetModifier(HitData.DamageType.Slash))
            + d.m_pierce * MonsterInfo.Multiplier(m.GetModifier(HitData.DamageType.Pierce))
            + d.m_chop * MonsterInfo.Multiplier(m.GetModifier(HitData.DamageType.Chop))
            + d.m_pickaxe * MonsterInfo.Multiplier(m.GetModifier(HitData.DamageType.Pickaxe))
            + d.m_fire * MonsterInfo.Multiplier(m.GetModifier(HitData.DamageType.Fire))
            + d.m_frost * MonsterInfo.Multiplier(m.GetModifier(HitData.DamageType.Frost))
            + d.m_lightning * MonsterInfo.Multiplier(m.GetModifier(HitData.DamageType.Lightning))
            + d.m_poison * MonsterInfo.Multiplier(m.GetModifier(HitData.DamageType.Poison))
            + d.m_spirit * MonsterInfo.Multiplier(m.GetModifier(HitData.DamageType.Spirit)),
            0f, Mathf.Max(0f, target.GetHealth()));
    }

    internal static void OnHit(Character target, HitData hit)
    {
        // Only the local player's weapon or spell hits on living, untamed creatures count.
        var p = Player.m_localPlayer;
        if (p == null || hit == null || target == null || target is Player) return;
        // The hit must use a weapon skill or a magic school, so hits tagged with any other skill
        // give nothing.
        if (hit.GetAttacker() != p || (!IsWeapon(hit.m_skill) && !MagicSchools.IsSchool(hit.m_skill))
            || target.IsTamed() || target.IsDead()) return;
        // This runs from a Character.Damage prefix, so the health cap in Dealt uses health from
        // before the hit. TalentProcs then receives the same hit.
        ZallarexSkills.Grant(p, hit.m_skill, DamageExp(Dealt(target, hit)));
        TalentProcs.OnMeleeHit(target, hit);
    }

    // Crit bonuses from the weapon skill's level.
    internal static float CritChanceBonus(HitData hit, bool spell)
        => (spell || hit == null || !IsWeapon(hit.m_skill) ? 0f : ZallarexSkills.Level(hit.m_skill) * 0.001f)
         + CombatBonuses.ExtraCritChance(hit);

    /// <summary>
    /// Adds 0.5% crit damage per level, so level 60 gives 0.3. The chance bonus above is 0.1% per
    /// level plus CombatBonuses' extra.
    /// </summary>
    internal static float CritDamageBonus(HitData hit, bool spell)
        => spell || hit == null || !IsWeapon(hit.m_skill) ? 0f
         : ZallarexSkills.Level(hit.m_skill) * 0.005f;

    // Durability - returns the fraction of wear spared: 0.5% per level from level 25 on.
    internal static float DurabilityCut(Player p, Skills.SkillType t)
    {
        // Level 24 gives nothing, then the cut jumps to 0.125 at 25. Level 60 spares 30% of the
        // wear and level 100 spares half; Clamp01 only bites above level 200.
        if (!IsWeapon(t)) return 0f;
        float lvl = ZallarexSkills.Level(p, t);
        return !(lvl >= 25f) ? 0f : Mathf.Clamp01(0.005f * lvl);
    }

    // Equip speed - the queued equip duration shrinks as the skill grows (2% per level from
    // level 25 on). Returns the divisor; 1 = unchanged.
    internal static float EquipSpeed(Player p, Skills.SkillType t)
    {
        // Blocking also qualifies here while skills are on, even though it is not in the weapon
        // set. At level 25 the divisor is 1.5, so the duration drops to two thirds; at level 100
        // it is 3.
        if (!IsWeapon(t) && !(ZallarexSkills.On && t == Skills.SkillType.Blocking)) return 1f;
        float lvl = ZallarexSkills.Level(p, t);
        return !(lvl >= 25f) ? 1f : 1f + 0.02f * lvl;
    }

    // --- hooks -----------------------------------------------------------------------------

    // Attack's fields are private; they are reached through cached reflection.
    private static readonly FieldInfo FChar = AccessTools.Field(typeof(Attack), "m_character");
    private static readonly FieldInfo FWeapon = AccessTools.Field(typeof(Attack), "m_weapon");

    // The attack's character if it is the local player; null otherwise.
    private static Player LocalAttacker(Attack a)
    {
        // A missing field makes FChar null, and ?. then yields null. Reflection errors also return
        // null, so callers treat either case as not the local player.
        try
        {
            Player p = FChar?.GetValue(a) as Player;
            return p != null && p == Player.m_localPlayer ? p : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A null result makes the callers skip their bonus.
    /// </summary>
    private static ItemDrop.ItemData WeaponOf(Attack a)
    {
        try { return FWeapon?.GetValue(a) as ItemDrop.ItemData; }
        catch { return null; }
    }

    /// <summary>
    /// Does nothing while the skill system is off. Each method is patched on its own, so a method
    /// that cannot be found only drops its own bonus.
    /// </summary>
    internal static void Patch(Harmony h)
    {
        if (!ZallarexSkills.On) return;
        // Damage gets a prefix, so exp is computed before the game applies the hit.
        Hook(typeof(Character), "Damage", new[] { typeof(HitData) }, nameof(DamagePre), null);
        Hook(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) }, null, nameof(BlockPost));
        // A postfix at Priority.Last scales whatever cost the other patches on the same method
        // have already produced.
        Hook(typeof(Attack), "GetAttackStamina", null, null, nameof(AttackStaminaPost));
        Hook(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain", null, null, nameof(DrawStaminaPost));
        // A prefix, so the scaled velocity is what Setup goes on to use.
        Hook(typeof(Projectile), "Setup", null, nameof(ProjectilePre), null);
        // Durability: the wear of each attack path is measured before and after.
        Hook(typeof(Attack), "DoMeleeAttack", null, nameof(DurabilityPre), nameof(DurabilityPost));
        Hook(typeof(Attack), "ProjectileAttackTriggered", null, nameof(DurabilityPre), nameof(DurabilityPost));
        Hook(typeof(Attack), "DoNonAttack", null, nameof(DurabilityPre), nameof(DurabilityPost));
        // Equip duration: patch the queued action the vanilla entry point pushes.
        Hook(typeof(Player), "QueueEquipAction", null, null, nameof(EquipPost));

        // Patches one method by name; a missing method only logs a warning.
        void Hook(Type t, string method, Type[] args, string prefix = null, string postfix = null)
        {
            try
            {
                // When args is null the method is found by name alone; a lookup error lands in the
                // catch below and is logged like a missing method.
                var m = args != null ? AccessTools.Method(t, method, args)
                                     : AccessTools.Method(t, method);
                if (m == null) { Plugin.Log.LogWarning($"Weapon skills: {t.Name}.{method} not found (game update?)"); return; }
                // Both patches get Priority.Last, so among patches on the same method they run
                // after higher-priority ones.
                h.Patch(m, prefix: prefix != null ? new HarmonyMethod(AccessTools.Method(typeof(WeaponSkills), prefix))
                                                      { priority = Priority.Last } : null,
                            postfix: postfix != null ? new HarmonyMethod(AccessTools.Method(typeof(WeaponSkills), postfix))
                                                       { priority = Priority.Last } : null);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Weapon skills ({t.Name}.{method}): {e.Message}"); }
        }
    }

    /// <summary>
    /// __0 is the HitData argument by position. The prefix returns void, so Damage always runs;
    /// errors are logged only when debug logging is on.
    /// </summary>
    private static void DamagePre(Character __instance, HitData __0)
    {
        try { OnHit(__instance, __0); }
        catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Weapon EXP: " + e.Message); }
    }

    // Stamina = vanilla cost x (1 - 0.4k) / (1 - 0.33k), k = skill factor. Draw drain and
    // attack stamina use the same curve.
    private static void DrawStaminaPost(ItemDrop.ItemData __instance, ref float __result)
    {
        try
        {
            Player p = Player.m_localPlayer;
            // Free actions, a missing local player and items without a weapon skill keep the
            // vanilla result. The local player's skill factor is applied to whichever item is
            // queried.
            if (__result <= 0f || p == null || __instance?.m_shared == null
                || !IsWeapon(__instance.m_shared.m_skillType)) return;
            float f = p.GetSkillFactor(__instance.m_shared.m_skillType);
            float den = 1f - 0.33f * f;
            // Worked example: factor 0.5 gives 0.8 / 0.835 ≈ 0.958, about 4% cheaper; factor 1
            // gives 0.6 / 0.67 ≈ 0.896. The den guard only fails for factors above about 3, and
            // those are left unscaled.
            if (den > 0.01f) __result *= (1f - 0.4f * f) / den;
        }
        catch { }
    }

    // A successful block by the local player gives the wielded weapon's skill 1 exp.
    private static void BlockPost(Humanoid __instance, bool __result)
    {
        try
        {
            // A false result means the block failed, and blocks by other humanoids are ignored.
            if (!__result || !(__instance is Player p) || p != Player.m_localPlayer) return;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            // The exp goes to the current weapon's skill; if that skill is not a weapon skill,
            // nothing is granted.
            if (w != null && IsWeapon(w.m_shared.m_skillType))
                ZallarexSkills.Grant(p, w.m_shared.m_skillType, 1f);
        }
        catch { }
    }

    private static void AttackStaminaPost(Attack __instance, ref float __result)
    {
        try
        {
            // Free attacks return before LastAttackStamina is touched.
            if (__result <= 0f) return;
            Player p = LocalAttacker(__instance);
            ItemDrop.ItemData w = p != null ? WeaponOf(__instance) : null;
            if (w == null) return;
            // The cost is recorded for every local attack with a weapon, even when that weapon's
            // skill gets no reduction.
            if (IsWeapon(w.m_shared.m_skillType))
            {
                float f = p.GetSkillFactor(w.m_shared.m_skillType);
                float den = 1f - 0.33f * f;
                if (den > 0.01f) __result *= (1f - 0.4f * f) / den;
            }
            // The local player's last final attack stamina cost.
            LastAttackStamina = __result;
        }
        catch { }
    }

    /// <summary>
    /// Written only by AttackStaminaPost. It starts at 0 and keeps its previous value between
    /// qualifying attacks.
    /// </summary>
    internal static float LastAttackStamina;

    // Bows, crossbows and spears: the local player's skill factor scales the projectile's velocity.
    private static void ProjectilePre(Character __0, ref Vector3 __1, HitData __3)
    {
        try
        {
            // By position, __0 is the owner, __1 the velocity passed by ref and __3 the hit data.
            if (__0 == null || __0 != Player.m_localPlayer || __3 == null) return;
            Skills.SkillType t = __3.m_skill;
            if (!IsWeapon(t) || (t != Skills.SkillType.Bows && t != Skills.SkillType.Crossbows
                && t != Skills.SkillType.Spears)) return;
            // A skill factor of 0.5 multiplies the velocity by 1.5, and a factor of 1 doubles it.
            __1 *= 1f + __0.GetSkillFactor(t);
        }
        catch { }
    }

    private static void DurabilityPre(Attack __instance, out float __state)
    {
        // -1 tells the postfix to skip: it stays when the attacker is not the local player, when
        // there is no weapon, or on an error.
        __state = -1f;
        try
        {
            if (LocalAttacker(__instance) == null) return;
            // Reset the per-swing tree/rock hit flags, then snapshot the weapon's durability.
            GatheringSkills.SwingHitTree = GatheringSkills.SwingHitRock = false;
            ItemDrop.ItemData w = WeaponOf(__instance);
            if (w != null) __state = w.m_durability;
        }
        catch { }
    }

    private static void DurabilityPost(Attack __instance, float __state)
    {
        try
        {
            if (__state < 0f) return;
            Player p = LocalAttacker(__instance);
            ItemDrop.ItemData w = p != null ? WeaponOf(__instance) : null;
            if (w == null) return;
            // Worked example: the state is 100 and durability is 98 after the attack. Level 60
            // gives a cut of 0.3; with no gathering cut, 0.6 is restored and the weapon ends at
            // 98.6.
            float worn = __state - w.m_durability;
            float cut = worn > 0f ? DurabilityCut(p, w.m_shared.m_skillType) : 0f;
            // Combat and gathering wear cuts stack.
            if (worn > 0f) cut = 1f - (1f - cut) * (1f - GatheringSkills.SwingWearCut(p));
            // The Min keeps a repaired value from ever rising above the durability before the
            // attack.
            if (cut > 0f) w.m_durability = Mathf.Min(__state, w.m_durability + worn * cut);
        }
        catch { }
    }

    // The queued equip action's duration is divided by the equip speed.
    private static readonly FieldInfo FQueue = AccessTools.Field(typeof(Player), "m_actionQueue");

    /// <summary>
    /// __0 is the item being equipped. Only the last queued action is changed, and only when its
    /// m_item is that same item, so actions queued earlier keep their duration.
    /// </summary>
    private static void EquipPost(Player __instance, ItemDrop.ItemData __0)
    {
        try
        {
            if (__instance != Player.m_localPlayer || __0?.m_shared == null) return;
            Skills.SkillType equipSkill = __0.m_shared.m_skillType;
            float speed = EquipSpeed(__instance, equipSkill);
            // A speed of 1 means below level 25 or a skill with no equip bonus.
            if (speed <= 1f) return;
            if (!(FQueue?.GetValue(__instance) is System.Collections.IList q) || q.Count == 0) return;
            object last = q[q.Count - 1];
            Type at = last.GetType();
            // The action's fields are looked up by name on its runtime type at every call; if
            // either is missing, nothing changes.
            FieldInfo fi = at.GetField("m_item"), fd = at.GetField("m_duration");
            if (fi == null || fd == null || fi.GetValue(last) as ItemDrop.ItemData != __0) return;
            // A queued duration of 1 at level 50 (speed 2) becomes 0.5.
            fd.SetValue(last, (float)fd.GetValue(last) / speed);
        }
        catch { }
    }
}
