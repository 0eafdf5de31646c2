/*
 * Gives a configured boss two roll-based abilities. Tick runs per monster AI. On every call it
 * tracks whether she is rolling and adds Ash Skin when a roll ends. At most four times a second it
 * also sets or clears the Frenzied Roll effect and, while she is frenzied, shortens the wait
 * before her next roll. Dealt raises the push and stagger of hits she lands mid-roll while
 * frenzied, and Before shrinks the damage she takes while Ash Skin is on. The name list and the
 * roll words are read from config once, on first use.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // Morgen. Her roll attacks are found by the configured name words. Ash Skin: each time a roll ends
    // she takes less damage for a short while. Frenzied Roll: below the health threshold she rolls more
    // often and her rolls knock you down.
    internal static class MorgenFx
    {
        /// <summary>
        /// Per-AI state: On caches whether this monster is on the list, Rolling holds the roll
        /// state seen by the last tick, and Next is the time of the next frenzy check.
        /// </summary>
        private sealed class State { public bool On; public bool Rolling; public float Next; }
        /// <summary>
        /// Reads the humanoid's private current attack; it is null if the field can't be found, and
        /// roll detection then always reports no roll.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = CurrentAttackRef();
        /// <summary>
        /// Reads and writes the item's private last attack time; it is null if the field can't be
        /// found, and the frenzied speed-up is then skipped.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemDrop.ItemData, float> LastAttack = LastAttackRef();
        private static HashSet<string> _who;
        private static string[] _words;
        private static readonly ConditionalWeakTable<MonsterAI, State> _state =
            new ConditionalWeakTable<MonsterAI, State>();
        /// <summary>
        /// Holds, per item, the last attack time this code wrote or first saw, used to tell a new
        /// attack from one that was already moved back.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, float[]> _seen =
            new ConditionalWeakTable<ItemDrop.ItemData, float[]>();

        private static AccessTools.FieldRef<Humanoid, Attack> CurrentAttackRef()
        {
            try { return AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack"); }
            catch { return null; }
        }

        private static AccessTools.FieldRef<ItemDrop.ItemData, float> LastAttackRef()
        {
            try { return AccessTools.FieldRefAccess<ItemDrop.ItemData, float>("m_lastAttackTime"); }
            catch { return null; }
        }

        private static bool Is(Character c)
        {
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string n in (MonsterAbilities.MorgenMonsters?.Value ?? "Morgen").Split(new[] { ',' }))
                    if (n.Trim().Length > 0) _who.Add(n.Trim());
            }

            return c != null && !c.IsPlayer() && _who.Contains(c.gameObject.GetPrefabName());
        }

        private static bool IsRoll(string item, string anim)
        {
            if (_words == null)
            {
                var w = new List<string>();
                foreach (string n in (MonsterAbilities.MorgenRollWords?.Value ?? "roll").Split(new[] { ',' }))
                    if (n.Trim().Length > 0) w.Add(n.Trim().ToLowerInvariant());
                _words = w.ToArray();
            }

            // Matching is a case-insensitive substring test because both sides are lowercased; a
            // null name or animation counts as empty.
            string s = (item ?? "").ToLowerInvariant() + " " + (anim ?? "").ToLowerInvariant();
            foreach (string w in _words)
                if (s.Contains(w)) return true;
            return false;
        }

        private static bool IsRoll(ItemDrop.ItemData it)
        {
            // Uses the drop prefab name when there is one and the shared name otherwise, the same
            // choice Rolling makes.
            return it?.m_shared?.m_attack != null &&
                IsRoll(it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name,
                    it.m_shared.m_attack.m_attackAnimation);
        }

        // Shows which of Morgen's weapon attacks count as a roll, so you can add any missing name.
        internal static void Build(System.Func<string, GameObject> find, Transform container)
        {
            foreach (string n in (MonsterAbilities.MorgenMonsters?.Value ?? "Morgen").Split(new[] { ',' }))
            {
                string name = n.Trim();
                Humanoid hum = name.Length > 0 ? find(name)?.GetComponent<Humanoid>() : null;
                if (hum?.m_defaultItems == null) continue;
                var log = new List<string>();
                foreach (GameObject w in hum.m_defaultItems)
                {
                    ItemDrop.ItemData.SharedData s = w != null ? w.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (s?.m_attack == null) continue;
                    // Checks the weapon prefab's own name, so the log shows what the roll words
                    // are tested against.
                    log.Add(w.name + " (" + s.m_attack.m_attackAnimation +
                        (IsRoll(w.name, s.m_attack.m_attackAnimation) ? ", roll" : "") + ")");
                }
                Plugin.Log.LogInfo("Morgen: " + name + " attacks: " + string.Join("; ", log));
            }
        }

        private static bool Rolling(Character c)
        {
            // Only a humanoid that is in the middle of an attack can be rolling.
            if (!(c is Humanoid hum) || CurrentAttack == null || !c.InAttack()) return false;
            Attack a = CurrentAttack(hum);
            ItemDrop.ItemData w = hum.GetCurrentWeapon();
            string item = w == null ? null : (w.m_dropPrefab != null ? w.m_dropPrefab.name : w.m_shared?.m_name);
            return a != null && IsRoll(item, a.m_attackAnimation);
        }

        private static bool Frenzied(Character c)
        {
            // Example: FrenziedHealth 40 with 2000 max health makes her frenzied below 800.
            return c.GetHealth() < c.GetMaxHealth() *
                Mathf.Clamp01(MonsterAbilities.FrenziedHealth.Value / 100f);
        }

        // Ash Skin is added each time a roll ends. Below the health threshold, Frenzied Roll is shown
        // as a status effect, and each time she attacks with an item she can roll with, its last attack
        // time is moved back so the next one comes sooner by the frenzied rate.
        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.FrenziedRoll == null) return;
            Character c = ai.GetComponent<Character>();
            // The list check runs once per AI and is cached; death, taming and star level are
            // checked again on every call.
            State st = _state.GetValue(ai, _ => new State { On = Is(c) });
            if (!st.On || c == null || c.IsDead() || c.IsTamed() ||
                MonsterControl.Stars(c) < MonsterAbilities.MorgenLevel.Value) return;

            SEMan sm = c.GetSEMan();
            // Checked on every call, before the quarter-second gate, so a roll that ends between
            // frenzy checks still triggers Ash Skin.
            bool rolling = Rolling(c);
            // A roll has ended when the last call saw one and this call doesn't; adding Ash Skin
            // again restarts its timer.
            if (st.Rolling && !rolling && MonsterAbilities.AshSkin.Value)
                sm.AddStatusEffect(SE_ZallaRex_AshSkin.Hash, true);
            st.Rolling = rolling;

            if (Time.time < st.Next) return;
            // Everything below runs at most once every 0.25 seconds.
            st.Next = Time.time + 0.25f;

            bool frenzied = MonsterAbilities.FrenziedRoll.Value && Frenzied(c);
            bool has = sm.HaveStatusEffect(SE_ZallaRex_FrenziedRoll.Hash);
            if (frenzied && !has) sm.AddStatusEffect(SE_ZallaRex_FrenziedRoll.Hash, true);
            else if (!frenzied && has) sm.RemoveStatusEffect(SE_ZallaRex_FrenziedRoll.Hash, true);

            if (!frenzied || LastAttack == null || !(c is Humanoid hum) || hum.GetInventory() == null) return;
            // Rates below 1 are treated as 1, which moves nothing.
            float rate = Mathf.Max(1f, MonsterAbilities.FrenziedRate.Value);
            foreach (ItemDrop.ItemData it in hum.GetInventory().GetAllItems())
            {
                if (!IsRoll(it)) continue;
                // The first time an item is seen, its current time is stored, so an attack made
                // before tracking began isn't moved.
                float[] seen = _seen.GetValue(it, _ => new[] { LastAttack(it) });
                float now = LastAttack(it);
                // An unchanged value means there has been no new attack since the last write, so
                // the time isn't moved twice.
                if (Mathf.Approximately(now, seen[0])) continue;
                // Moves the time back by interval × (1 − 1/rate), leaving interval/rate of the
                // wait; for example, an interval of 10 and a rate of 2 move it back 5 seconds.
                float push = now - it.m_shared.m_aiAttackInterval * (1f - 1f / rate);
                LastAttack(it) = push;
                // Stores the written value so the next tick treats this attack as already handled.
                seen[0] = push;
            }
        }

        // While frenzied, her rolls knock down whoever they hit
        internal static float Dealt(Character attacker, Character target, HitData hit)
        {
            // Always returns 1, leaving damage unscaled; the frenzied case changes only push and
            // stagger.
            if (hit == null || target == null || target == attacker) return 1f;
            if (MonsterAbilities.FrenziedRoll == null || !MonsterAbilities.FrenziedRoll.Value) return 1f;
            if (!Is(attacker) || MonsterControl.Stars(attacker) < MonsterAbilities.MorgenLevel.Value) return 1f;
            if (!Frenzied(attacker) || !Rolling(attacker)) return 1f;
            // Raises push and stagger to at least these floors without lowering hits that are
            // already stronger.
            hit.m_pushForce = Mathf.Max(hit.m_pushForce, 120f);
            hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 10f);
            return 1f;
        }

        // While Ash Skin is on, the hits she takes are scaled down
        internal static void Before(Character c, HitData hit)
        {
            if (hit == null || MonsterAbilities.AshSkin == null || !MonsterAbilities.AshSkin.Value || !Is(c)) return;
            if (!c.GetSEMan().HaveStatusEffect(SE_ZallaRex_AshSkin.Hash)) return;
            // Example: AshSkinPct 30 scales every damage type by 0.7; values over 100 clamp to no
            // damage at all.
            float pct = Mathf.Clamp01(MonsterAbilities.AshSkinPct.Value / 100f);
            hit.m_damage.Modify(1f - pct);
        }
    }

    public class SE_ZallaRex_AshSkin : SE_Stats, IZallarexLabel
    {
        public const string SEName = "ZallaRex_AshSkin";
        public static readonly int Hash = SEName.GetStableHashCode();

        /// <summary>
        /// Falls back to -50% when the config isn't bound.
        /// </summary>
        public string Label => "-" + (MonsterAbilities.AshSkinPct?.Value ?? 50f).ToString("0") + "%";

        public override void Setup(Character character)
        {
            // Lasts the configured time but never less than 0.2 seconds, or 1.5 seconds before the
            // config is bound.
            m_ttl = MonsterAbilities.AshSkinTime != null ? Mathf.Max(0.2f, MonsterAbilities.AshSkinTime.Value) : 1.5f;
            base.Setup(character);
        }

        public override string GetIconText()
        {
            return Label;
        }

        public override string GetTooltipString()
        {
            return "Ash Skin: " + Label + " damage taken";
        }
    }

    // Added and removed by MorgenFx.Tick and counts no time of its own
    public class SE_ZallaRex_FrenziedRoll : SE_Stats, IZallarexNoTimer
    {
        public const string SEName = "ZallaRex_FrenziedRoll";
        public static readonly int Hash = SEName.GetStableHashCode();

        public override void Setup(Character character)
        {
            // A ttl of 0 keeps the effect until Tick removes it.
            m_ttl = 0f;
            m_tooltip = "Frenzied Roll: rolling far more often, rolls knock you down";
            base.Setup(character);
        }
    }
}
