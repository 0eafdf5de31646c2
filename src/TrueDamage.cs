/*
 * Adds extra damage to the local player's direct hits on non-player characters and sends it by RPC
 * to the target's owner. A Character.Damage prefix calls OnOutgoing, which adds a flat bonus to a
 * percentage of the hit and passes the sum to Deal. An Awake postfix registers the handler on
 * every character. Apply then checks the sender, ownership, dodge, attacker type and PvP before
 * applying the damage.
 */
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    public static class TrueDamage
    {
        private const string Rpc = "ZallaRex_TrueDamage";

        public static void Deal(Character target, float amount, Character attacker, Vector3 point)
        {
            if (target == null || amount <= 0f || target.IsDead()) return;
            ZNetView nv = target.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // With no attacker this sends ZDOID.None, which Apply rejects.
            ZDOID att = attacker != null ? attacker.GetZDOID() : ZDOID.None;
            nv.InvokeRPC(Rpc, att, amount, point);
        }

        internal static float PerHit()
        {
            // A negative sum of talent and item bonuses is clamped to zero.
            return Mathf.Max(0f, Talents.Stat("truedamage") + EpicLootStats.Value(EpicLootStats.TrueDamage));
        }

        internal static float Percent()
        {
            return Mathf.Max(0f, Talents.Stat("truedamagepct"));
        }

        internal static void Register(Character c)
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            // The type arguments must match the order Deal sends: ZDOID, float, Vector3.
            nv.Register<ZDOID, float, Vector3>(Rpc,
                (long sender, ZDOID att, float amount, Vector3 point) => Apply(c, sender, att, amount, point));
        }

        private static void Apply(Character c, long sender, ZDOID att, float amount, Vector3 point)
        {
            if (c == null || c.IsDead())
                return;
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f)
                return;
            // accept the strike only from the named attacker's own peer
            if (att.IsNone() || att.UserID != sender)
                return;
            ZNetView nv = c.GetComponent<ZNetView>();
            // Only the owner applies the damage, so a hit lands once even though every client
            // registers the handler.
            if (nv == null || !nv.IsOwner())
                return;
            if (c.IsDodgeInvincible())
                return;
            Character shooter = null;
            try {
                GameObject asrc = att.IsNone() || ZNetScene.instance == null ? null
                    : ZNetScene.instance.FindInstance(att);
                shooter = asrc != null ? asrc.GetComponent<Character>() : null;
            } catch { }
            // If the attacker's instance cannot be found, shooter stays null and the hit still
            // goes through.
            if (shooter != null && !(shooter is Player))
                return;
            Player tp = c as Player;
            if (tp != null && !tp.IsPVPEnabled())
                return;
            var hit = new HitData();
            hit.m_damage.m_damage = amount;
            hit.m_point = point;
            hit.m_attacker = att;
            // A null shooter falls back to EnemyHit.
            hit.m_hitType = shooter is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            if (!att.IsNone()) {
                // Stores this hit as the target's last hit, through the private field accessor
                // below.
                try { LastHit(c) = hit; } catch { }
            }
            // Calling ApplyDamage instead of Damage keeps this extra hit out of the Damage prefix,
            // so it does not add more true damage.
            c.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }

        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        // Flat bonus plus a percentage of the hit on every direct strike the local player lands.
        internal static void OnOutgoing(Character target, HitData hit)
        {
            Player local = Player.m_localPlayer;
            if (local == null || target == null || hit == null
                || target == local || target.IsDead())
                return;
            if (hit.GetAttacker() != local || target.IsPlayer() || !HitKinds.IsDirectHit(hit))
                return;
            float raw = hit.GetTotalDamage();
            if (raw <= 0f)
                return;
            // With PerHit 5, Percent 10 and raw 80, dmg is 5 + 80 × 10 / 100 = 13.
            float dmg = PerHit() + raw * Percent() / 100f;
            if (dmg > 0f)
                Deal(target, dmg, local, hit.m_point);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class TrueDamageRpcPatch
    {
        private static void Postfix(Character __instance)
        {
            // Exceptions are swallowed so a failed registration never stops Awake.
            try { TrueDamage.Register(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class TrueDamageHitPatch
    {
        /// <summary>
        /// Harmony runs higher priorities first, so at 250 this prefix runs after prefixes at the
        /// default 400.
        /// </summary>
        [HarmonyPriority(250)]
        private static void Prefix(Character __instance, HitData hit)
        {
            try { TrueDamage.OnOutgoing(__instance, hit); } catch { }
        }
    }
}
