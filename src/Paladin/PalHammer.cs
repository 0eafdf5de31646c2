using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Paladin
{
    // Light's Hammer's cast: the caster swings his weapon, the warhammers come down in
    // front of him (PalVisuals.LightHammer), and everything in the radius takes holy
    // damage and, bosses aside, is staggered.
    public static class PalHammer
    {
        /// <summary>
        /// Seconds before the strike lands without a swing hit. The caster stays rooted that long.
        /// </summary>
        public const float Fallback = 1.5f;
        public const float Reach = 2.5f;

        private static float _rootedUntil;
        private static float _pendingUntil;
        private static float _damage;
        private static float _radius;
        private static bool _pending;

        public static bool Rooted => Time.time < _rootedUntil;

        /// <summary>
        /// Blocks a new cast while a strike is pending or the caster is rooted.
        /// </summary>
        public static bool Busy => Rooted || _pending;

        internal static void Reset() { _pending = false; _pendingUntil = 0f; _rootedUntil = 0f; }

        public static bool CanCast(Player p, out string reason)
        {
            reason = null;
            if (Busy) return false;
            if (p.InWater() || p.IsSwimming()) { reason = "Can't use that in water"; return false; }
            return true;
        }

        public static CastResult Swing(Player me, int rank)
        {
            PalSkill skill = PalSkills.LightsHammer;
            // The caster turns to face the crosshair, so the swing and the strike share
            // one bearing.
            Vector3 aim = PalCombat.CrosshairRay().direction;
            aim.y = 0f;
            // Skipped when the crosshair points nearly straight up or down and the flattened aim
            // is too short to turn by.
            if (aim.sqrMagnitude > 0.01f) me.transform.rotation = Quaternion.LookRotation(aim.normalized);

            // The rank's flat damage plus a share of the weapon's damage.
            _damage = skill.Get("flat", rank) + WeaponDamage(me) * skill.Get("weapon", rank) / 100f;
            _radius = skill.Get("radius", rank);
            _pending = true;
            _pendingUntil = Time.time + Fallback;
            _rootedUntil = _pendingUntil;

            // A heavy two-hander's swing.
            string anim = FindAnimation(new[] { "SledgeIron", "SledgeStagbreaker", "SledgeDemolisher" });
            if (!string.IsNullOrEmpty(anim)) Zanim(me)?.SetTrigger(anim);
            PalVisuals.LightHammer(me, 1.7f);
            me.StartCoroutine(FallbackStrike(me));
            return CastResult.Done;
        }

        // Hooked from PalCombat when the swing's own hit arrives: the hammer lands where
        // the blow does.
        internal static void OnSwingHit(Player me)
        {
            // Whichever comes first, the swing hit or the fallback, lands the strike. The other
            // finds _pending cleared.
            if (!_pending || me == null) return;
            Strike(me);
        }

        private static IEnumerator FallbackStrike(Player me)
        {
            // Without the hit event (a blow that never connects) the strike lands when
            // the fallback time runs out.
            while (_pending && Time.time < _pendingUntil) yield return null;
            if (_pending && me != null && !me.IsDead()) Strike(me);
        }

        private static void Strike(Player me)
        {
            // Cleared first so the fallback coroutine can't strike a second time.
            _pending = false;
            _rootedUntil = Time.time + .3f;
            Vector3 spot = me.transform.position + me.transform.forward * Reach;
            spot.y = PalVisuals.GroundY(spot, me.transform.position.y);

            var within = new List<Character>();
            foreach (var c in PalCombat.EnemiesInRange(spot, _radius))
            {
                // Enemies more than 4 m above or below the spot are left out.
                if (Mathf.Abs(c.transform.position.y - spot.y) <= 4f) within.Add(c);
            }

            float total = _damage + PalCombat.SpellPowerFor("Paladin_LightsHammer");
            // Spending Conviction on the hammer: each point spent adds onto every strike.
            float spend = Talents.Stat("hammerspend");
            // Conviction is only spent when something is in the radius, and all points go at once.
            // With 3 points at 10% each, the damage is multiplied by 1.3.
            if (spend > 0f && within.Count > 0)
            {
                int spent = PalConviction.Spend(PalConviction.Points);
                total *= 1f + spent * spend / 100f;
            }

            foreach (Character c in within)
            {
                PalCombat.HolyDamage(c, total, spot, 50f, 2f, true, null);
                Vector3 from = c.transform.position - spot; from.y = 0f;
                // An enemy standing on the spot is pushed along the caster's facing instead.
                if (!c.IsBoss()) c.Stagger(from.sqrMagnitude > 0.01f ? from.normalized : me.transform.forward);
            }
            PalVisuals.LightHammerImpact(me, spot, _radius);
        }

        internal static void PlaySwing(Player me, params string[] items)
        {
            string anim = FindAnimation(items);
            if (!string.IsNullOrEmpty(anim)) Zanim(me)?.SetTrigger(anim);
        }

        internal static float WeaponDamage(Player me)
        {
            ItemDrop.ItemData weapon = me.GetCurrentWeapon();
            if (weapon == null) return 0f;
            try
            {
                return Mathf.Max(0f, weapon.GetDamage().GetTotalDamage());
            }
            catch { return 0f; }
        }

        // Reads the attack animation from the item prefab; chained attacks start at their first step.
        private static string FindAnimation(params string[] items)
        {
            foreach (string name in items)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                Attack attack = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack : null;
                if (attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation))
                {
                    if (attack.m_attackChainLevels <= 1) return attack.m_attackAnimation;
                    // Chained attacks are triggered by name with a step suffix, and "0" is the
                    // first step.
                    return attack.m_attackAnimation + "0";
                }
            }
            return null;
        }

        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        // Stops the caster's sideways motion, keeping the vertical speed.
        internal static void HoldStill(Player p)
        {
            var rb = Body(p);
            if (rb == null) return;
            var v = rb.linearVelocity;
            // Keeping the vertical speed lets the caster still fall.
            rb.linearVelocity = new Vector3(0f, v.y, 0f);
        }
    }
}
