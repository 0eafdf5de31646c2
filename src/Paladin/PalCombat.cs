/*
 * Shared combat helpers for the local paladin: picking targets under the crosshair, filtering
 * enemies and living players by range, building holy hits and pushing them through the game's
 * damage pipeline, and scaling heals. HolyDamage and HolyPhysical add spell power, build the hit
 * with NewHit, scale the holy part with Holy.Scaled and hand it to Deal; HolyDamage then feeds
 * Searing, which queues a burn in HolyFire. DealingSpell, DealingDot and PendingHolyRaw are static
 * flags raised only while a Damage call runs and lowered in a finally block. EchoHit only queues a
 * hit; it fires when TickEchoes runs after its time.
 */
using System.Collections.Generic;
using ZallaRex.Mage;
using UnityEngine;

namespace ZallaRex.Paladin
{
    public static class PalCombat
    {
        /// <summary>True while PalCombat itself is dealing a damage.</summary>
        internal static bool DealingSpell;

        /// <summary>True while dealing damage-over-time.</summary>
        internal static bool DealingDot;

        /// <summary>The holy part of the hit being applied right now (0 = none).</summary>
        internal static float PendingHolyRaw;

        /// <summary>
        /// Undead the faction tag doesn't catch — a prefab name list. Parsed once per config value, not per hit.
        /// </summary>
        private static HashSet<string> _undead;
        /// <summary>
        /// The config text the cached set was built from; a different string forces a rebuild on
        /// the next lookup.
        /// </summary>
        private static string _undeadSrc;

        /// <summary>Undead by faction, or by a prefab name in the config list.</summary>
        public static bool IsUndead(Character c)
        {
            if (c == null) return false;
            // Faction is checked first; if GetFaction throws, the exception is swallowed and the
            // name list decides.
            try { if (c.GetFaction() == Character.Faction.Undead) return true; }
            catch { }
            string src = PalConfig.UndeadNames.Value ?? "";
            // Example: "Draugr, Skeleton ,," yields {Draugr, Skeleton}, since blank pieces are
            // skipped and matching ignores case.
            if (_undead == null || _undeadSrc != src)
            {
                _undeadSrc = src;
                _undead = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (string part in src.Split(','))
                {
                    string name = part.Trim();
                    if (name.Length > 0) _undead.Add(name);
                }
            }
            return _undead.Contains(Utils.GetPrefabName(c.gameObject));
        }

        public static bool IsEnemy(Character c)
        {
            Player me = Pal.Me;
            // Requires a local player and rejects null, the paladin itself and the dead before
            // asking BaseAI about hostility.
            return c != null && me != null && c != me && !c.IsDead() && BaseAI.IsEnemy(me, c);
        }

        public static List<Character> EnemiesInRange(Vector3 pos, float radius)
        {
            var list = new List<Character>();
            // Gathers every character in the radius, then keeps only those IsEnemy accepts.
            Character.GetCharactersInRange(pos, radius, list);
            list.RemoveAll(c => !IsEnemy(c));
            return list;
        }

        public static List<Player> PlayersInRange(Vector3 pos, float radius)
        {
            List<Player> list = Party.MembersNear(pos, radius);
            // The paladin counts as in range when within the radius, even if Party.MembersNear
            // left them out, and is never added twice.
            if (Pal.Me != null && !list.Contains(Pal.Me) && Vector3.Distance(Pal.Me.transform.position, pos) <= radius) list.Add(Pal.Me);
            list.RemoveAll(p => p == null || p.IsDead());
            return list;
        }

        /// <summary>Apply the same holy hit again after a delay — the cast "flowed through" and struck a second time.</summary>
        internal static void EchoHit(Character target, HitData hit, float delay)
        {
            if (target == null || hit == null) return;
            // A negative delay is clamped to zero, so the echo fires on the next TickEchoes.
            Echoes.Add(new Echo { Target = target, Hit = hit, At = Time.time + Mathf.Max(0f, delay) });
        }

        private struct Echo { public Character Target; public HitData Hit; public float At; }
        private static readonly List<Echo> Echoes = new List<Echo>();

        internal static void TickEchoes()
        {
            // Walks backwards so RemoveAt never skips an entry; a due echo is removed even when
            // its target is gone.
            for (int i = Echoes.Count - 1; i >= 0; i--)
            {
                Echo e = Echoes[i];
                if (Time.time < e.At) continue;
                Echoes.RemoveAt(i);
                if (e.Target == null || e.Target.IsDead() || Pal.Me == null) continue;
                // Re-aimed at the target's current centre, since it may have moved during the
                // delay.
                e.Hit.m_point = e.Target.GetCenterPoint();
                e.Hit.SetAttacker(Pal.Me);
                // Echoes are flagged as damage-over-time, not as DealingSpell, while they land.
                DealingDot = true;
                try { e.Target.Damage(e.Hit); }
                catch { }
                finally { DealingDot = false; }
                PalVisuals.WeaponGlowEnd(Pal.Me, e.Hit.m_point);
            }
        }

        public static HitData NewHit(Character target, Vector3 from)
        {
            Vector3 to = target.GetCenterPoint();
            // The direction is flattened to the horizontal; a caster almost straight above the
            // target (squared length under 0.01) falls back to Vector3.forward.
            Vector3 dir = to - from;
            dir.y = 0f;
            var hit = new HitData { m_point = to };
            hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 1f;
            // The hit trains the holy school only when ZallarexSkills.On; otherwise no skill is
            // credited.
            hit.m_skill = ZallarexSkills.On ? MagicSchools.Holy : Skills.SkillType.None;
            hit.m_ranged = true;
            hit.SetAttacker(Pal.Me);
            return hit;
        }

        /// <summary>A holy hit through the standard damage pipeline — armour, weakness/resistance, modifiers all apply.</summary>
        public static void HolyDamage(Character target, float amount, Vector3 from, float push = 0f, float stagger = 1f, bool canBurn = true, string sp = null)
        {
            // Spell power is added before scaling, so Searing gets the boosted but unscaled
            // amount: 20 plus 5 spell power scales 25 for the hit and burns from 25.
            if (target == null || amount <= 0f || Pal.Me == null) return;
            amount += SpellPowerFor(sp);
            HitData hit = NewHit(target, from);
            float raw = Holy.Scaled(target, amount);
            hit.m_damage.m_damage = raw;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = stagger;
            Deal(target, hit, raw);
            if (canBurn) Searing(target, amount);
        }

        /// <summary>A mixed hit: holy plus a physical type.</summary>
        public static void HolyPhysical(Character target, float amount, string physical, float physicalAmount, Vector3 from, float push = 0f, float stagger = 1f, string sp = null)
        {
            // Only the combined total must be positive, so a purely physical hit still goes
            // through; no burn is applied here.
            if (target == null || amount + physicalAmount <= 0f || Pal.Me == null) return;
            amount += SpellPowerFor(sp);
            HitData hit = NewHit(target, from);
            float raw = Holy.Scaled(target, amount);
            hit.m_damage.m_damage = raw;
            // The physical part is added after Holy.Scaled and is not scaled by it; only the holy
            // raw value reaches PendingHolyRaw.
            if (physicalAmount > 0f) AddPhysical(ref hit.m_damage, physical, physicalAmount);
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = stagger;
            Deal(target, hit, raw);
        }

        /// <summary>The spell-power share a skill adds to its hit; none when no skill is named.</summary>
        internal static float SpellPowerFor(string skillId)
        {
            if (string.IsNullOrEmpty(skillId)) return 0f;
            return SpellPower.Current() * SpellPower.Share(skillId);
        }

        internal static void AddPhysical(ref HitData.DamageTypes d, string type, float amount)
        {
            // Any type other than "slash" or "pierce", including null, lands as blunt.
            switch (type)
            {
                case "slash": d.m_slash += amount; break;
                case "pierce": d.m_pierce += amount; break;
                default: d.m_blunt += amount; break;
            }
        }

        internal static string MainPhysical(HitData hit)
        {
            float b = hit.m_damage.m_blunt, s = hit.m_damage.m_slash, p = hit.m_damage.m_pierce;
            // Ties favour slash, then pierce: slash 10, pierce 10, blunt 5 gives "slash"; all zero
            // gives "blunt".
            if (s >= b && s >= p && s > 0f) return "slash";
            if (p >= b && p > 0f) return "pierce";
            return "blunt";
        }

        private static void Deal(Character target, HitData hit, float holyRaw)
        {
            // Both flags are cleared in finally even when Damage throws; the exception is logged
            // as a warning, not rethrown.
            DealingSpell = true;
            PendingHolyRaw = holyRaw;
            try { target.Damage(hit); }
            catch (System.Exception ex) { Pal.Warn(ex.Message); }
            finally
            {
                DealingSpell = false;
                PendingHolyRaw = 0;
            }
        }

        internal static void Searing(Character target, float holyAmount)
        {
            // Burn percent is the skill's "burn" plus the holyburn talent: 10 + 5 on 40 holy
            // queues a total of 6.
            float pct = PalSkills.Searing.Mine("burn") + Talents.Stat("holyburn");
            if (pct <= 0f || target == null || holyAmount <= 0f) return;
            HolyFire.Add(target, holyAmount * pct / 100f);
        }

        public static float HealMultiplier()
        {
            // The percents add before multiplying: 20 + 10 + 5 conviction gives 1.35, and Wrath at
            // Power 50 then makes it 2.025.
            float m = 1f + PalSkills.HealingLight.Mine("bonus") / 100f + Talents.Stat("healing") / 100f
                      + PalConviction.Percent() / 100f;
            if (Pal.Me != null && Pal.Me.GetSEMan().HaveStatusEffect(SE_PAL_Wrath.Hash)
                && Pal.Me.GetSEMan().GetStatusEffect(SE_PAL_Wrath.Hash) is SE_PAL_Wrath w) m *= 1f + w.Power / 100f;
            return m;
        }

        /// <summary>
        /// Heal bonus for allies near you, up to the full bonus within the full range and fading to none
        /// at the zero range. Measured live.
        /// </summary>
        public static float DevotionFactor(Character target)
        {
            float bonus = Talents.Stat("devotionnear");
            Player me = Pal.Me;
            if (bonus <= 0f || me == null || target == null) return 1f;
            // The paladin always gets the full bonus on self-heals, with no distance falloff.
            if (target == me) return 1f + bonus / 100f;
            float full = Mathf.Max(0f, PalConfig.DevotionFullRange?.Value ?? 10f);
            // The zero range is kept at least 0.01 past the full range, so the falloff never
            // divides by zero. Example: full 10, zero 30, distance 20 gives t = 0.5, and a 20
            // bonus becomes 1.1.
            float zero = Mathf.Max(full + 0.01f, PalConfig.DevotionZeroRange?.Value ?? 30f);
            float d = Vector3.Distance(me.transform.position, target.transform.position);
            float t = d <= full ? 1f : d >= zero ? 0f : 1f - (d - full) / (zero - full);
            return 1f + bonus / 100f * t;
        }

        public static void Heal(Character target, float amount, bool showText = true)
        {
            if (target == null || target.IsDead() || amount <= 0f) return;
            // Devotion scales first, then the holy school's HealAmount; PalBeacon.Share receives
            // the final amount.
            amount *= DevotionFactor(target);
            amount = MagicSchools.HealAmount(MagicSchools.Holy, target, amount);
            target.Heal(amount, showText);
            PalBeacon.Share(target, amount);
        }

        /// <summary>The camera ray — where the player is actually looking. Falls back to the character's gaze.</summary>
        public static Ray CrosshairRay()
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam != null) return new Ray(cam.position, cam.forward);
            Player me = Pal.Me;
            // The fallback dereferences Pal.Me, so it needs a local player when no game camera
            // exists, and starts 1.6 units above their feet.
            return new Ray(me.transform.position + Vector3.up * 1.6f, me.GetLookDir());
        }

        /// <summary>
        /// Masks are built lazily, with 0 meaning not yet computed.
        /// </summary>
        internal static int CharMask => _charMask != 0 ? _charMask : (_charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv"));
        internal static int WorldMask => _worldMask != 0 ? _worldMask : (_worldMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"));
        private static int _charMask, _worldMask;

        /// <summary>
        /// What the player is aiming at. The character sphere cast stops at the first wall on the ray, and
        /// the nearest accepted character within range wins.
        /// </summary>
        public static Character UnderCrosshair(float range, System.Func<Character, bool> accept)
        {
            Player me = Pal.Me;
            if (me == null) return null;
            Ray ray = CrosshairRay();
            // The ray starts at the camera, so the limit adds the camera-to-player distance plus 2
            // to still reach range from the player.
            float limit = range + Vector3.Distance(ray.origin, me.transform.position) + 2f;
            float wall = limit;
            // The sweep stops 0.5 past the first world hit, so a character standing against the
            // wall is still found.
            if (Physics.Raycast(ray, out RaycastHit world, limit, WorldMask, QueryTriggerInteraction.Ignore)) wall = world.distance + 0.5f;
            RaycastHit[] hits = Physics.SphereCastAll(ray, 0.8f, Mathf.Min(limit, wall), CharMask, QueryTriggerInteraction.Ignore);
            // SphereCastAll results are sorted by distance here so the nearest accepted character
            // is returned first.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                Character c = h.collider != null ? h.collider.GetComponentInParent<Character>() : null;
                if (c == null || c == me || c.IsDead() || !accept(c)) continue;
                // Range is measured from the player to the character, allowing the character's
                // radius beyond it.
                if (Vector3.Distance(me.transform.position, c.transform.position) > range + c.GetRadius()) continue;
                return c;
            }
            return null;
        }

        /// <summary>A world point to project at: what the crosshair is on, else the far end of the ray.</summary>
        public static Vector3 AimPoint(float range)
        {
            Ray ray = CrosshairRay();
            // Characters also stop this ray, which reaches 15 past range; with no hit the point
            // sits exactly range along the ray.
            if (Physics.Raycast(ray, out RaycastHit hit, range + 15f, WorldMask | CharMask, QueryTriggerInteraction.Ignore)) return hit.point;
            return ray.origin + ray.direction * range;
        }
    }
}
