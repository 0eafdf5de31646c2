/*
 * Turns certain monster attacks into a ground shockwave. TremorFx handles area or slam-named
 * attacks of the listed slam monsters. GroundPoundFx handles the listed monsters' attacks whose
 * weapon or animation name contains a configured word, firing the wave half a second later.
 * TremorPatch calls both, plus KallFx.Slam, before Attack.OnAttackTrigger, each in its own try so
 * one failure does not stop the rest. Both paths act only on the attacker's owning instance above
 * a star level, scale damage from the weapon's total damage, and start Roll, a coroutine that
 * widens a ring every 0.1 s and strikes each grounded player once as the front reaches them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>Stone golem slam: when one body-slams the ground the shockwave
    ///          runs out along the floor in front of it, hurting and knocking back players on the ground caught in it.</summary>
    internal static class TremorFx
    {
        /// <summary>
        /// Monster names are parsed once from config on first use, falling back to StoneGolem.
        /// </summary>
        private static HashSet<string> _who;

        /// <summary>
        /// Binds a private Attack field, returning null instead of throwing when the field cannot
        /// be bound. Callers check for null before using it.
        /// </summary>
        private static AccessTools.FieldRef<Attack, T> Ref<T>(string f)
        {
            try { return AccessTools.FieldRefAccess<Attack, T>(f); } catch { return null; }
        }
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackChar = Ref<Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = Ref<ItemDrop.ItemData>("m_weapon");

        internal static void Slam(Attack atk)
        {
            if (atk == null || MonsterAbilities.Tremor == null || !MonsterAbilities.Tremor.Value) return;
            if (AttackChar == null) return;
            var u = AttackChar(atk);
            // Players and dead monsters never slam.
            if (u == null || u.IsPlayer() || u.IsDead()) return;
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (var s in (MonsterAbilities.TremorMonsters?.Value ?? "StoneGolem").Split(','))
                    if (s.Trim().Length > 0) _who.Add(s.Trim());
            }
            if (!_who.Contains(Utils.GetPrefabName(u.gameObject))) return;
            // The ground-slam-shaped attacks: an area attack, or a named slam.
            string an = (atk.m_attackAnimation ?? "").ToLowerInvariant();
            // The animation name is lowered first, so matching ignores case. Example: any Area
            // attack passes, as does a melee attack animated "Stomp_1", while a melee "swing" does
            // not.
            if (atk.m_attackType != Attack.AttackType.Area && !an.Contains("slam") &&
                !an.Contains("stomp") && !an.Contains("smash") && !an.Contains("ground")) return;

            // Broadcast only from the owner instance of this AI.
            var nz = u.GetComponent<ZNetView>();
            if (nz == null || !nz.IsValid() || !nz.IsOwner()) return;
            // Below the configured star level the attack stays plain.
            if (MonsterControl.Stars(u) < MonsterAbilities.TremorLevel.Value) return;

            var wpn = AttackWeapon != null ? AttackWeapon(atk) : null;
            // The base is the weapon's summed damage. With no weapon or zero total, nothing
            // happens.
            float w = wpn?.m_shared != null ? wpn.m_shared.m_damages.GetTotalDamage() : 0f;
            if (w <= 0f) return;
            // Example: weapon total 80, DamageMult 1.5 and TremorPct 50 give 80 × 1.5 × 0.5 = 60
            // blunt per player struck.
            float dmg = w * MonsterControl.DamageMult(u, w) * Mathf.Max(0f, MonsterAbilities.TremorPct.Value) / 100f;
            // The wave centres 1.5 units ahead of the attacker.
            Vector3 at = u.transform.position + u.transform.forward * 1.5f;
            // Reach and speed are floored at 1, so Roll's ring always grows and its loop ends.
            float reach = Mathf.Max(1f, MonsterAbilities.TremorReach.Value);
            float speed = Mathf.Max(1f, MonsterAbilities.TremorSpeed.Value);
            // Dust rings, sent from the owner's instance.
            try { var fp = new ZPackage(); fp.Write(15); fp.Write(at + Vector3.up * 0.15f);
                // The visual's size is a third of the reach, for example 4 for a reach of 12.
                fp.Write(reach / 3f); fp.Write(new Vector3(0.7f, 0.62f, 0.5f));
                ZallaRex.Paladin.PalVisuals.SendPackage(fp); } catch {}
            // Runs on the plugin's MonoBehaviour because a static class cannot host a coroutine.
            Plugin.Instance.StartCoroutine(Roll(u, at, reach, speed, dmg));
        }

        /// <summary>
        /// Gives the same visual and wave as Slam for callers that pick their own centre and
        /// damage. Speed is floored here because GroundPoundFx passes its config value raw.
        /// </summary>
        internal static void Send(Character c, Vector3 at, float reach, float speed, float dmg)
        {
            try { var fp = new ZPackage(); fp.Write(15); fp.Write(at + Vector3.up * 0.15f);
                fp.Write(reach / 3f); fp.Write(new Vector3(0.7f, 0.62f, 0.5f));
                ZallaRex.Paladin.PalVisuals.SendPackage(fp); } catch {}
            Plugin.Instance.StartCoroutine(Roll(c, at, reach, Mathf.Max(1f, speed), dmg));
        }

        internal static IEnumerator Roll(Character c, Vector3 at, float reach, float speed, float dmg)
        {
            // Every player already handled goes in here, so each is damaged at most once per wave.
            var hit = new HashSet<Player>();
            float r = 0f;
            while (r < reach)
            {
                // The radius grows by speed × 0.1 per 0.1 s step, that is speed units per second,
                // capped at reach. Example: speed 20 and reach 12 give radii 2, 4 … 12 over six
                // steps, after which the loop ends.
                r = Mathf.Min(reach, r + speed * 0.1f);
                var near = new List<Player>();
                Player.GetPlayersInRange(at, r, near);
                foreach (var p in near)
                {
                    if (p == null || p.IsDead() || hit.Contains(p)) continue;
                    Vector3 off = p.transform.position - at;
                    off.y = 0f;
                    // Distance is measured flat, ignoring height. A player more than 1.5 inside
                    // the current radius is marked and never struck by this wave.
                    if (off.magnitude < r - 1.5f) { hit.Add(p); continue; } // shockwave already past
                    hit.Add(p);
                    // Airborne players are still marked, so being off the ground when the front
                    // arrives spares them for the whole wave.
                    if (!p.IsOnGround()) continue;
                    var hd = new HitData();
                    hd.m_damage.m_blunt = dmg;
                    hd.m_point = p.transform.position;
                    hd.m_dir = off.normalized;
                    // The push is a fixed 40 with full stagger, directed away from the centre,
                    // whatever the damage.
                    hd.m_pushForce = 40f;
                    hd.m_staggerMultiplier = 1f;
                    // The attacker is credited only while the source still exists.
                    if (c != null) hd.SetAttacker(c);
                    p.Damage(hd);
                }
                // This wait matches the 0.1 factor in the radius step.
                yield return new WaitForSeconds(0.1f);
            }
        }

    }

    /// <summary>Ground Pound: a heavy goblin overhead (the Combo's finisher) punches the ground and sends the Tremor shockwave
    ///          out. Only the configured attacks trigger it; the rest of the swing is left alone.</summary>
    internal static class GroundPoundFx
    {
        /// <summary>
        /// Monster names and lowered match words are each parsed once from config on first use.
        /// </summary>
        private static HashSet<string> _who;
        private static string[] _words;

        private static AccessTools.FieldRef<Attack, T> Ref<T>(string f)
        {
            try { return AccessTools.FieldRefAccess<Attack, T>(f); } catch { return null; }
        }

        // Logs each listed monster's attacks and which of them send the shockwave.
        internal static void Build(System.Func<string, GameObject> find, Transform container)
        {
            foreach (var raw in (MonsterAbilities.GroundPoundMonsters?.Value ?? "GoblinBrute").Split(','))
            {
                string name = raw.Trim();
                // Names that find cannot resolve, and prefabs without a Humanoid or default items,
                // are skipped. Build only writes to the log.
                var h = name.Length > 0 ? find(name)?.GetComponent<Humanoid>() : null;
                if (h?.m_defaultItems == null) continue;
                var seen = new List<string>();
                foreach (var gi in h.m_defaultItems)
                {
                    var d = gi != null ? gi.GetComponent<ItemDrop>() : null;
                    var s = d != null ? d.m_itemData?.m_shared : null;
                    if (s?.m_attack == null) continue;
                    // Each entry shows the item name and attack animation, tagged when Matches
                    // would fire for them.
                    seen.Add(gi.name + " (" + s.m_attack.m_attackAnimation + (Matches(gi.name, s.m_attack.m_attackAnimation) ? ", shockwave" : "") + ")");
                }
                Plugin.Log.LogInfo("Ground Pound: " + name + " attacks: " + string.Join("; ", seen));
            }
        }

        private static bool Matches(string item, string anim)
        {
            if (_words == null)
            {
                var l = new List<string>();
                foreach (var s in (MonsterAbilities.GroundPoundAttacks?.Value ?? "combo").Split(','))
                    if (s.Trim().Length > 0) l.Add(s.Trim().ToLowerInvariant());
                _words = l.ToArray();
            }
            // Item and animation names are joined and lowered so a word can match either. Example:
            // word "combo" with animation "Combo3" gives a hay ending "combo3", which matches.
            string hay = (item ?? "").ToLowerInvariant() + " " + (anim ?? "").ToLowerInvariant();
            foreach (var w in _words) if (hay.Contains(w)) return true;
            return false;
        }

        internal static void Swing(Attack atk)
        {
            if (atk == null || MonsterAbilities.GroundPound == null || !MonsterAbilities.GroundPound.Value) return;
            if (AttackChar == null) return;
            var u = AttackChar(atk);
            if (u == null || u.IsPlayer() || u.IsDead()) return;
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (var s in (MonsterAbilities.GroundPoundMonsters?.Value ?? "GoblinBrute").Split(','))
                    if (s.Trim().Length > 0) _who.Add(s.Trim());
            }
            if (!_who.Contains(Utils.GetPrefabName(u.gameObject))) return;
            var wpn = AttackWeapon != null ? AttackWeapon(atk) : null;
            // The weapon's drop prefab name is used, otherwise its shared name.
            if (!Matches(wpn?.m_dropPrefab != null ? wpn.m_dropPrefab.name : wpn?.m_shared?.m_name, atk.m_attackAnimation)) return;

            // Owner's instance only.
            var nz = u.GetComponent<ZNetView>();
            if (nz == null || !nz.IsValid() || !nz.IsOwner()) return;
            // Below GroundPoundLevel stars the swing stays plain.
            if (MonsterControl.Stars(u) < MonsterAbilities.GroundPoundLevel.Value) return;

            float w = wpn?.m_shared != null ? wpn.m_shared.m_damages.GetTotalDamage() : 0f;
            if (w <= 0f) return;
            // Cancellation token so a new overhead restarts cleanly.
            var tok = _token.GetValue(u, _ => new int[1]);
            // Each swing bumps the attacker's counter and keeps its own value. After fires only if
            // no later swing changed it, so two overheads within 0.5 s give one wave, from the
            // later.
            int mine = ++tok[0];
            // Uses the same formula as Tremor, scaled by GroundPoundPct. Weapon 50 with DamageMult
            // 1 and GroundPoundPct 60 gives 30.
            float dmg = w * MonsterControl.DamageMult(u, w) * Mathf.Max(0f, MonsterAbilities.GroundPoundPct.Value) / 100f;
            Plugin.Instance.StartCoroutine(After(u, tok, mine, dmg));
        }

        private static System.Collections.IEnumerator After(Humanoid c, int[] tok, int mine, float dmg)
        {
            // The overhead hits near the end of its animation, on the floor in front of it.
            yield return new WaitForSeconds(0.5f);
            // The wave is dropped when the token is stale or the attacker has been destroyed or
            // died. Unity's == catches destroyed objects.
            if (tok[0] != mine || c == null || c.IsDead()) yield break;
            // Position and facing are read after the delay, so the wave follows any turn during
            // the swing.
            Vector3 at = c.transform.position + c.transform.forward * 1.5f;
            // Reach is floored here, and speed is floored inside Send.
            TremorFx.Send(c, at, Mathf.Max(1f, MonsterAbilities.GroundPoundReach.Value),
                MonsterAbilities.GroundPoundSpeed.Value, dmg);
        }

        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackChar = Ref<Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = Ref<ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// Weak keys let each counter vanish with its character.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, int[]> _token = new();
    }

    /// <summary>
    /// The prefix runs before every Attack.OnAttackTrigger, and each handler filters for its own
    /// monsters.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class TremorPatch
    {
        private static void Prefix(Attack __instance)
        {
            // Each handler has its own try, so an exception in one leaves the others and the
            // attack itself running.
            try { TremorFx.Slam(__instance); } catch {}
            try { GroundPoundFx.Swing(__instance); } catch {}
            try { KallFx.Slam(__instance); } catch {}
        }
    }
}
