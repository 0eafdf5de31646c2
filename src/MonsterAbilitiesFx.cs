// File: MonsterAbilitiesFx.cs — the tick- and hit-driven half of the monster abilities.
//   Pack Tactics   : a Beast among its own, close by → attack speed on a shared ZDO
//                    flag, no circling and no low-health flee while the pack holds.
//   Pack Howl      : a timed SE on the howler (move speed); its remaining time is
//                    stamped on the ZDO.
//   Plague Strike  : a share of a poisoner's hit damage is announced as a plague pool
//                    through ElderPoolFx.Announce, behind a per-attacker cooldown.
//   Mossy Shell    : a shield that regrows after the monster hasn't been hit for a while,
//                    polled by the shared AI tick; hits are recorded from RPC_Damage.
//   Soul Rend      : a poisoner's hit on the local player drains stamina, with a visual
//                    on the shared PalVisuals pipe.
//   Blood Drain    : a leech's venom drinks it back into the leech as health; the tick
//                    damage is read straight off SE_Poison's m_damageLeft.
//   Thick Skull    : the first hit at full health is shaved down.
//   Alarm Horn     : when a monster gets its first target, close kin without a target of
//                    their own are handed that target and alerted, and the caller howls.
//   Disturbed Depths: the Leviathan rising to strike sometimes summons a Serpent.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // ---- Pack Tactics: attack speed while a pack is close, on a shared ZDO flag ----
    internal static class PackTacticsFx
    {
        /// <summary>
        /// ZDO key for the pack flag. Speed reads it on every peer, but only the owner's Tick
        /// writes it, so every client follows the owner's verdict on whether the pack holds.
        /// </summary>
        internal static readonly int ZdoOn = "ZallaRex_PackTactics".GetStableHashCode();
        private static readonly FieldInfo FCircle = AccessTools.Field(typeof(MonsterAI), "m_circulateWhileCharging");
        private static readonly FieldInfo FFlee = AccessTools.Field(typeof(MonsterAI), "m_fleeIfLowHealth");

        /// <summary>
        /// Circle and Flee hold the AI's own values from before the pack formed, so they can be put
        /// back when it breaks. Null means nothing was saved.
        /// </summary>
        private sealed class State { public bool Wolf; public bool On; public float Next; public object Circle, Flee; }
        private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
        // per-instance cache: the hot per-frame paths must not re-string-match
        // prefab names against the whitelist (GC + CPU), and prefab+ownership
        // don't change over an AI's life. The name match runs once per entity;
        // the ownership check stays live in the callers (tamable packs).
        private static readonly ConditionalWeakTable<Character, object> _isWolf = new ConditionalWeakTable<Character, object>();
        /// <summary>
        /// ConditionalWeakTable values must be reference types, so membership is cached as one of
        /// these two sentinels and compared by reference.
        /// </summary>
        private static readonly object Yes = new object(), No = new object();
        private static HashSet<string> _who;
        private static bool IsWolf(Character c)
        {
            if (c == null || c.IsPlayer()) return false;
            // Built from the setting on first use and then kept. Later calls don't read the
            // setting again.
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string s in (MonsterAbilities.PackTacticsMonsters?.Value ?? "Wolf").Split(','))
                    if (s.Trim().Length > 0) _who.Add(s.Trim());
            }
            // The name match runs once per Character. The table holds its entry only while the
            // Character itself is alive.
            return _isWolf.GetValue(c, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;
        }

        internal static float Speed(Character c)
        {
            // 1 is the neutral attack-speed factor for anything that isn't a pack beast.
            if (c == null || c.IsPlayer() || MonsterAbilities.PackTactics == null
                || !MonsterAbilities.PackTactics.Value || !IsWolf(c)) return 1f;
            var net = c.GetComponent<ZNetView>();
            var zdo = net != null && net.IsValid() ? net.GetZDO() : null;
            if (zdo == null || !zdo.GetBool(ZdoOn)) return 1f;
            // PackTacticsAttack 15 gives 1.15. A negative setting clamps to 1.
            return 1f + Mathf.Max(0f, MonsterAbilities.PackTacticsAttack.Value) / 100f;
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.PackTactics == null) return;
            var c = ai.GetComponent<Character>();
            // A random first delay of up to a second spreads many beasts' once-a-second scans over
            // different frames. Wolf status is fixed at the first tick.
            var st = _state.GetValue(ai, a => new State { Wolf = IsWolf(c), Next = Time.time + UnityEngine.Random.Range(0f, 1f) });
            if (!st.Wolf || Time.time < st.Next) return;
            st.Next = Time.time + 1f;

            bool pack = false;
            if (MonsterAbilities.PackTactics.Value && c != null && !c.IsDead() && MonsterControl.Stars(c) >= MonsterAbilities.PackTacticsLevel.Value)
            {
                float r = Mathf.Max(1f, MonsterAbilities.PackTacticsRadius.Value);
                int need = Mathf.Max(1, MonsterAbilities.PackTacticsNeeded.Value);
                int found = 0;
                // Tame beasts only count tame kin and wild only wild, so a tamed wolf never joins
                // a wild pack.
                bool tamed = c.IsTamed();
                foreach (var n in Character.GetAllCharacters())
                {
                    // The beast itself is skipped, so PacktacticsNeeded 2 means two other beasts
                    // in range.
                    if (n == null || n == c || n.IsDead() || n.IsTamed() != tamed || !IsWolf(n)) continue;
                    if (Vector3.Distance(n.transform.position, c.transform.position) > r) continue;
                    // Stops at the first count that meets the need, so a large crowd doesn't cost
                    // a full scan.
                    if (++found >= need) { pack = true; break; }
                }
            }
            // Everything below runs only on a change, so the ZDO write, field swaps and SE changes
            // happen at transitions, not every second.
            if (pack == st.On) return;
            st.On = pack;

            var net = c != null ? c.GetComponent<ZNetView>() : null;
            // Only the owner writes the shared flag. The local AI fields and the SE below still
            // follow this client's own verdict.
            if (net != null && net.IsValid() && net.IsOwner()) net.GetZDO().Set(ZdoOn, pack);

            // the pack: no circling (the rally heads for the target instead of
            // orbiting it), no low-health flee (the pack charges on)
            var seRally = c != null ? c.GetSEMan() : null;
            if (pack)
            {
                // The AI's value is saved before it is overwritten. Reversing the two calls would
                // save the overridden value and lose the original.
                try { st.Circle = FCircle?.GetValue(ai); FCircle?.SetValue(ai, false); } catch { }
                try { st.Flee = FFlee?.GetValue(ai); FFlee?.SetValue(ai, 0f); } catch { }
                try { if (seRally != null && !seRally.HaveStatusEffect(SE_ZallaRex_PackTactics.Hash)) seRally.AddStatusEffect(SE_ZallaRex_PackTactics.Hash, true); } catch { }
            }
            else
            {
                // Restores only what the pack phase saved. A beast whose pack never formed keeps
                // its fields untouched.
                try { if (st.Circle != null) FCircle?.SetValue(ai, st.Circle); } catch { }
                try { if (st.Flee != null) FFlee?.SetValue(ai, st.Flee); } catch { }
                try { seRally?.RemoveStatusEffect(SE_ZallaRex_PackTactics.Hash, true); } catch { }
            }
        }
    }
    public class SE_ZallaRex_PackTactics : SE_Stats, IZallarexNoTimer
    {
        /// <summary>
        /// `new` hides the base Hash so this SE is looked up under its own name.
        /// </summary>
        public new static readonly int Hash = SEName.GetStableHashCode();
        public const string SEName = "ZallaRex_PackTactics";
        public override void Setup(Character character)
        {
            // ttl 0 gives no expiry. The effect lasts until Tick removes it when the pack breaks.
            m_ttl = 0f;
            m_tooltip = $"Pack Tactics: attacking {MonsterAbilities.PackTacticsAttack?.Value ?? 15f:0}% faster with the pack close";
            base.Setup(character);
        }
    }

    // ---- Pack Howl: a timed run-speed SE, its remaining time stamped on the ZDO ----
    public class SE_ZallaRex_PackHowl : SE_Stats
    {
        public new static readonly int Hash = SEName.GetStableHashCode();
        public const string SEName = "ZallaRex_PackHowl";
        public override void Setup(Character character)
        {
            // These are the fallbacks when the settings aren't bound: 6 s and a 0.2 speed
            // modifier. A bound time never drops below 0.5 s.
            m_ttl = MonsterAbilities.PackHowl != null ? Mathf.Max(0.5f, MonsterAbilities.PackHowlTime.Value) : 6f;
            // PackHowlMove 20 gives m_speedModifier 0.2.
            m_speedModifier = MonsterAbilities.PackHowlMove != null ? Mathf.Max(0f, MonsterAbilities.PackHowlMove.Value) / 100f : 0.2f;
            m_tooltip = "Pack Howl: running and attacking faster";
            base.Setup(character);
            Stamp(character);
        }
        /// <summary>
        /// A renewed howl restamps the ZDO, so the shared end time moves with the reset ttl.
        /// </summary>
        public override void ResetTime() { base.ResetTime(); Stamp(m_character); }
        private void Stamp(Character c)
        {
            try
            {
                // remaining time rides the beast's ZDO, written by its owner
                var net = c != null ? c.GetComponent<ZNetView>() : null;
                if (net != null && net.IsValid() && net.IsOwner() && ZNet.instance != null)
                    net.GetZDO().Set(PackHowlFx.ZdoUntil, (float)ZNet.instance.GetTimeSeconds() + m_ttl);
            }
            catch { }
        }
    }

    // ---- Plague Strike: a share of a poisoner's hit becomes a plague pool (per-attacker cooldown) ----
    internal static class PlagueStrikeFx
    {
        private static HashSet<string> _who;
        /// <summary>
        /// A one-element array lets the cooldown be updated in place inside the weak table, which
        /// can't hold a bare float.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, float[]> _next = new ConditionalWeakTable<Character, float[]>();
        internal static float OnHit(Character attacker, Character target, HitData hit)
        {
            if (attacker == null || target == null || hit == null || MonsterAbilities.PlagueStrike == null || !MonsterAbilities.PlagueStrike.Value) return 1f;
            if (_who == null) { _who = new HashSet<string>(); foreach (string s in (MonsterAbilities.PlagueStrikeMonsters?.Value ?? "Skeleton_Poison").Split(',')) if (s.Trim().Length > 0) _who.Add(s.Trim()); }
            if (!_who.Contains(Utils.GetPrefabName(attacker.gameObject)) || MonsterControl.Stars(attacker) < MonsterAbilities.PlagueStrikeLevel.Value) return 1f;
            var nx = _next.GetValue(attacker, k => new float[1]);
            if (Time.time < nx[0]) return 1f;
            // 40 total hit damage at PlagueStrikePct 25 gives a pool worth 10.
            float dmg = hit.GetTotalDamage() * Mathf.Max(0f, MonsterAbilities.PlagueStrikePct.Value) / 100f;
            if (dmg <= 0f) return 1f;
            // The cooldown starts only when a pool is announced. A zero-damage hit doesn't use it
            // up.
            nx[0] = Time.time + Mathf.Max(0.2f, MonsterAbilities.PlagueStrikeCooldown.Value);
            // The size setting is halved after a 0.3 floor, so 4 gives 2 and 0.1 gives 0.15. The
            // time setting has a 0.5 s floor.
            ElderPoolFx.Announce(target.transform.position, Mathf.Max(0.3f, MonsterAbilities.PlagueStrikeSize.Value) / 2f, Mathf.Max(0.5f, MonsterAbilities.PlagueStrikeTime.Value), dmg, attacker.GetZDOID());
            // Always returns 1. The hit itself is never scaled here, only copied into the pool.
            return 1f;
        }
    }

    // ---- Mossy Shell: a shield that regrows once the monster is left alone ----
    internal static class MossyShellFx
    {
        // 0 until assigned: the tick no-ops until then
        internal static int Hash;
        /// <summary>
        /// LastHurt starts at -999 so a monster never hit counts as long undisturbed and gets its
        /// shield on its first eligible tick.
        /// </summary>
        private sealed class State { public bool On; public float Next; public float LastHurt = -999f; }
        private static readonly ConditionalWeakTable<Character, State> _state = new ConditionalWeakTable<Character, State>();
        private static HashSet<string> _who;
        private static State Of(Character c)
        {
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string s in (MonsterAbilities.MossyShellMonsters?.Value ?? "Abomination").Split(','))
                    if (s.Trim().Length > 0) _who.Add(s.Trim());
            }
            // Whether a monster carries the shell is fixed the first time it is looked up.
            return _state.GetValue(c, k => new State { On = _who.Contains(Utils.GetPrefabName(k.gameObject)) });
        }

        // a hit that carries damage resets the regrow timer
        internal static void Hit(Character c, HitData hit)
        {
            // A hit that carries no damage doesn't reset the regrow timer.
            if (c == null || c.IsPlayer() || hit == null || hit.GetTotalDamage() <= 0f) return;
            var st = Of(c);
            if (!st.On) return;
            st.LastHurt = Time.time;
        }

        // after a quiet spell: top up the existing shield or stamp one with the full bank
        internal static void Tick(MonsterAI ai)
        {
            // Hash 0 means the shield SE isn't registered yet.
            if (Hash == 0 || MonsterAbilities.MossyShell == null || !MonsterAbilities.MossyShell.Value) return;
            var c = ai.GetComponent<Character>();
            if (c == null) return;
            var st = Of(c);
            if (!st.On || Time.time < st.Next) return;
            st.Next = Time.time + 1f;
            if (c.IsDead() || c.IsTamed() || MonsterControl.Stars(c) < MonsterAbilities.MossyShellLevel.Value) return;
            // Regrow time has a 1 s floor. With 10, a monster hit at t=50 regrows from t=60.
            if (Time.time - st.LastHurt < Mathf.Max(1f, MonsterAbilities.MossyShellRegrow.Value)) return;
            // 1000 max health at MossyShellPct 20 gives a 200 shield.
            float bank = c.GetMaxHealth() * Mathf.Max(0f, MonsterAbilities.MossyShellPct.Value) / 100f;
            if (bank <= 0f) return;
            if (c.GetSEMan()?.GetStatusEffect(Hash) is SE_ZallaRex_SkillShield live)
            {
                // Within half a point counts as already full, so float drift doesn't refresh a
                // full shield every second.
                if (live.Amount >= bank - 0.5f) return;
                // The ttl and timer are reset on every top-up, so a regrown shield outlasts the
                // 600 s window again.
                live.Amount = bank; live.m_ttl = 600f; live.ResetTime();
                live.m_tooltip = $"Absorbs {Mathf.RoundToInt(bank)} damage";
            }
            else SkillEffects.Shield(c, Hash, bank, 600f);
        }
    }
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class MossyShellHitPatch
    {
        /// <summary>
        /// High priority puts this ahead of default-priority prefixes on RPC_Damage. __1 is the
        /// HitData argument by position.
        /// </summary>
        [HarmonyPriority(800)]
        private static void Prefix(Character __instance, HitData __1) { try { MossyShellFx.Hit(__instance, __1); } catch { } }
    }

    // ---- Soul Rend: a wraith's hit saps the local player's stamina ----
    internal static class SoulRendFx
    {
        internal static bool From(Character target, HitData hit)
        {
            var p = target as Player;
            // Only the client of the hit local player answers true, so the stamina drain happens
            // once, where that player's stamina lives.
            if (p == null || p != Player.m_localPlayer || hit == null) return false;
            if (MonsterAbilities.SoulRend == null || !MonsterAbilities.SoulRend.Value) return false;
            var a = hit.GetAttacker();
            if (a == null || a.IsPlayer()) return false;
            if (_who == null) { _who = new HashSet<string>(); foreach (string s in (MonsterAbilities.SoulRendMonsters?.Value ?? "Wraith").Split(',')) if (s.Trim().Length > 0) _who.Add(s.Trim()); }
            return _who.Contains(Utils.GetPrefabName(a.gameObject)) && MonsterControl.Stars(a) >= MonsterAbilities.SoulRendLevel.Value;
        }
        private static HashSet<string> _who;
        internal static void Apply(Player p)
        {
            if (p == null || p.IsDead()) return;
            // 200 max stamina at SoulRendPct 10 drains 20. The setting is clamped to 0-100 so it
            // never drains more than the full bar.
            float drain = p.GetMaxStamina() * Mathf.Clamp(MonsterAbilities.SoulRendPct.Value, 0f, 100f) / 100f;
            if (drain <= 0f) return;
            p.UseStamina(drain);
            try
            {
                var pkg = new ZPackage();
                pkg.Write(15);
                pkg.Write(p.GetCenterPoint());
                pkg.Write(0.6f);
                pkg.Write(new Vector3(0.35f, 0.75f, 0.85f));
                ZallaRex.Paladin.PalVisuals.SendPackage(pkg);
            }
            catch { }
        }
    }

    // ---- Blood Drain: the leech's venom drinks it back into the leech ----
    [HarmonyPatch(typeof(SE_Poison), "UpdateStatusEffect")]
    internal static class BloodDrainTickPatch
    {
        // the damage a poison tick dealt is the drop in m_damageLeft across the update
        private static readonly AccessTools.FieldRef<SE_Poison, float> Left = Ref();
        /// <summary>
        /// A null accessor when the field can't be found makes both Prefix and Postfix no-ops.
        /// </summary>
        private static AccessTools.FieldRef<SE_Poison, float> Ref() { try { return AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft"); } catch { return null; } }
        private static void Prefix(SE_Poison __instance, out float __state)
        {
            // -1 marks "not read", and Postfix skips on it. A real m_damageLeft is never negative.
            __state = -1f;
            try { if (Left != null && __instance.m_character != null) __state = Left(__instance); } catch { }
        }
        private static void Postfix(SE_Poison __instance, float __state)
        {
            // If m_damageLeft goes from 30 to 27 across the update, 3 was dealt. Drops under 0.001
            // are ignored as float noise.
            try { if (__state >= 0f && Left != null) { float d = __state - Left(__instance); if (d > 0.001f) BloodDrainFx.Ticked(__instance.m_character, d); } }
            catch { }
        }
    }
    internal static class BloodDrainFx
    {
        internal static bool From(Character target, HitData hit)
        {
            if (!MonsterAbilities.HitHere(target, hit)) return false;
            if (MonsterAbilities.BloodDrain == null || !MonsterAbilities.BloodDrain.Value) return false;
            var a = hit.GetAttacker();
            if (a == null || a.IsPlayer() || a.IsDead()) return false;
            if (_who == null) { _who = new HashSet<string>(); foreach (string s in (MonsterAbilities.BloodDrainMonsters?.Value ?? "Leech").Split(',')) if (s.Trim().Length > 0) _who.Add(s.Trim()); }
            return _who.Contains(Utils.GetPrefabName(a.gameObject)) && MonsterControl.Stars(a) >= MonsterAbilities.BloodDrainLevel.Value;
        }

        private static HashSet<string> _who;
        private sealed class Feed { public Character Leech; public float Left; }
        private static readonly ConditionalWeakTable<Character, Feed> _feeds = new ConditionalWeakTable<Character, Feed>();

        // a leech's poison on the target: bank what it added, so later ticks can pay it back
        internal static void Poisoned(Character target, Character leech, float added)
        {
            if (target == null || leech == null || added <= 0f) return;
            var f = _feeds.GetValue(target, _ => new Feed());
            // A different leech on the same target wipes the bank, so only the latest leech is
            // paid back.
            if (f.Leech != leech) { f.Leech = leech; f.Left = 0f; }
            // Repeated poisonings from the same leech stack: 5 then 4 banks 9.
            f.Left += added;
        }

        internal static void Ticked(Character target, float dealt)
        {
            if (target == null || dealt <= 0f || !_feeds.TryGetValue(target, out var f) || f.Leech == null || f.Left <= 0f) return;
            // Capped at the bank. With a bank of 5, a 3 tick drains 3 and leaves 2, and a later 4
            // tick drains only 2.
            float drained = Mathf.Min(dealt, f.Left);
            f.Left -= drained;
            // The bank is charged before the leech check, so a dead leech's share is spent and the
            // bank cleared rather than held for it.
            if (f.Leech == null || f.Leech.IsDead()) { f.Leech = null; f.Left = 0f; return; }
            Drain(f.Leech, drained);
        }

        // the leech heals for BloodDrainPct% of what its venom just took
        internal static void Drain(Character leech, float taken)
        {
            if (leech == null || leech.IsDead() || taken <= 0f) return;
            // 3 taken at BloodDrainPct 50 heals 1.5.
            float heal = taken * Mathf.Max(0f, MonsterAbilities.BloodDrainPct.Value) / 100f;
            if (heal > 0f) leech.Heal(heal, true);
        }
    }

    // ---- Thick Skull: the first hit at full health is shaved down ----
    internal static class ThickSkullFx
    {
        private static readonly ConditionalWeakTable<Character, object> _is = new ConditionalWeakTable<Character, object>();
        private static readonly object Yes = new object(), No = new object();
        private static HashSet<string> _who;
        internal static void Before(Character c, HitData hit)
        {
            if (c == null || c.IsPlayer() || hit == null || MonsterAbilities.ThickSkull == null || !MonsterAbilities.ThickSkull.Value) return;
            if (_who == null) { _who = new HashSet<string>(); foreach (string s in (MonsterAbilities.ThickSkullMonsters?.Value ?? "Goblin").Split(',')) if (s.Trim().Length > 0) _who.Add(s.Trim()); }
            if (_is.GetValue(c, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) != Yes) return;
            // Any hit at full health qualifies, so a monster that heals back to full is shaved
            // again. 0.999 absorbs float rounding.
            if (c.GetHealth() < c.GetMaxHealth() * 0.999f) return;                       // only the first hit after full
            if (MonsterControl.Stars(c) < MonsterAbilities.ThickSkullLevel.Value) return;
            if (hit.GetTotalDamage() <= 0f) return;
            // ThickSkullPct 30 multiplies every damage type by 0.7. The setting is clamped to
            // 0-100%, so the hit is never raised or inverted.
            hit.m_damage.Modify(1f - Mathf.Clamp01(MonsterAbilities.ThickSkullPct.Value / 100f));
            try { var pkg = new ZPackage(); pkg.Write(15); pkg.Write(c.GetTopPoint()); pkg.Write(0.8f); pkg.Write(new Vector3(0.7f, 0.68f, 0.62f)); ZallaRex.Paladin.PalVisuals.SendPackage(pkg); } catch { }
        }
    }

    // ---- Alarm Horn: a Fuling that notices you calls the watch — targets only, the respond loop moves ----
    internal static class AlarmHornFx
    {
        private static readonly FieldInfo FTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly MethodInfo MAlert = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// HadTarget remembers last tick's state so the horn fires only on the no-target to target
        /// edge.
        /// </summary>
        private sealed class State { public bool On; public bool HadTarget; public float Next; }
        private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
        private static HashSet<string> _who;
        private static HashSet<string> Who()
        {
            if (_who == null) { _who = new HashSet<string>(); foreach (string s in (MonsterAbilities.AlarmHornMonsters?.Value ?? "Goblin").Split(',')) if (s.Trim().Length > 0) _who.Add(s.Trim()); }
            return _who;
        }
        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.AlarmHorn == null || !MonsterAbilities.AlarmHorn.Value) return;
            var st = _state.GetValue(ai, a => new State { On = Who().Contains(Utils.GetPrefabName(a.gameObject)) });
            if (!st.On) return;
            var tgt = ai.GetTargetCreature();
            // HadTarget is updated before the cooldown check, so an edge that lands during the
            // cooldown is used up and not replayed later.
            bool fresh = tgt != null && !st.HadTarget;
            st.HadTarget = tgt != null;
            if (!fresh || Time.time < st.Next) return;
            var c = ai.GetComponent<Character>();
            if (c == null || c.IsDead() || c.IsTamed() || MonsterControl.Stars(c) < MonsterAbilities.AlarmHornLevel.Value) return;
            // The cooldown is set only once the horn actually sounds. It has a 1 s floor.
            st.Next = Time.time + Mathf.Max(1f, MonsterAbilities.AlarmHornCooldown.Value);
            PackHowlFx.PlayHowl(c);                            // the horn
            try { var pkg = new ZPackage(); pkg.Write(15); pkg.Write(c.transform.position + Vector3.up * 0.2f); pkg.Write(2.2f); pkg.Write(new Vector3(0.95f, 0.55f, 0.2f)); ZallaRex.Paladin.PalVisuals.SendPackage(pkg); } catch { }
            float r = Mathf.Max(1f, MonsterAbilities.AlarmHornRadius.Value);
            int called = 0;
            foreach (var n in Character.GetAllCharacters())
            {
                if (n == null || n == c || n.IsDead() || n.IsTamed() || !Who().Contains(Utils.GetPrefabName(n.gameObject))) continue;
                if (Vector3.Distance(n.transform.position, c.transform.position) > r) continue;
                var nnv = n.GetComponent<ZNetView>();
                var nai = n.GetComponent<MonsterAI>();
                // Only kin this client owns are changed, and only if they have no target yet.
                if (nnv == null || !nnv.IsOwner() || nai == null || nai.GetTargetCreature() != null) continue;   // itself busy: leave it be
                try { FTarget?.SetValue(nai, tgt); MAlert?.Invoke(nai, new object[] { true }); called++; } catch { }
                // Marking the called kin as already targeted stops it sounding its own horn next
                // tick on the target it was handed.
                _state.GetValue(nai, a => new State { On = true }).HadTarget = true;
            }
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"Alarm Horn: {Utils.GetPrefabName(c.gameObject)} called {called} Fulings.");
        }
    }

    // ---- Disturbed Depths: troubling the Leviathan brings a Serpent up for it ----
    // When the Leviathan leaves to strike, its owner sometimes instantiates a Serpent
    // nearby at the water line, turned toward the Leviathan and alerted on the
    // closest player.
    [HarmonyPatch(typeof(Leviathan), "Leave")]
    internal static class LeviathanDivePatch
    {
        private static readonly FieldInfo FTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly MethodInfo MAlert = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        // the Leviathan leaves BOTH when it surfaces to strike and when it submerges
        // again: only the surfacing matters for this ability
        private static readonly AccessTools.FieldRef<Leviathan, bool> Left = LeftRef();
        private static AccessTools.FieldRef<Leviathan, bool> LeftRef() { try { return AccessTools.FieldRefAccess<Leviathan, bool>("m_left"); } catch { return null; } }
        private static void Prefix(Leviathan __instance)
        {
            try
            {
                if (__instance == null || MonsterAbilities.LeviathanSerpent == null || !MonsterAbilities.LeviathanSerpent.Value) return;
                // m_left already true means this Leave is the dive back down.
                if (Left != null && Left(__instance)) return;                            // diving back down: not an event
                var net = __instance.GetComponent<ZNetView>();
                if (net == null || !net.IsValid() || !net.IsOwner()) return;             // only the Leviathan's owner decides
                // The chance is a percent: 25 passes when the random value is below 0.25.
                if (UnityEngine.Random.value * 100f >= MonsterAbilities.LeviathanSerpentChance.Value) return;
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Serpent") : null;
                if (prefab == null) return;
                // a random bearing from the Leviathan's spot, just below the water line
                Vector2 d = UnityEngine.Random.insideUnitCircle.normalized;
                // insideUnitCircle can return a zero vector, whose normalized form is zero. That
                // case falls back to a fixed bearing.
                if (d.sqrMagnitude < 0.01f) d = Vector2.right;
                // 30 stands in when there is no ZoneSystem. The Serpent spawns 1 m below the water
                // level.
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                // Distance has a 5 m floor, so the Serpent never spawns on top of the Leviathan.
                Vector3 pos = __instance.transform.position + new Vector3(d.x, 0f, d.y) * Mathf.Max(5f, MonsterAbilities.LeviathanSerpentDistance.Value);
                pos.y = water - 1f;
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(__instance.transform.position - pos));
                var ai = go.GetComponent<MonsterAI>();
                // target the closest living player within 80m of the Leviathan, if any
                Player t = null; float best = 80f;
                foreach (var pl in Player.GetAllPlayers())
                {
                    if (pl == null || pl.IsDead()) continue;
                    float dd = Vector3.Distance(pl.transform.position, __instance.transform.position);
                    if (dd < best) { best = dd; t = pl; }
                }
                // The Serpent is alerted even when no player was close enough to hand it a target.
                if (ai != null) { if (t != null) FTarget?.SetValue(ai, t); MAlert?.Invoke(ai, new object[] { true }); }
                if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Disturbed Depths: a Serpent comes to see what the Leviathan was up to.");
            }
            catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Disturbed Depths: " + e.Message); }
        }
    }
}
