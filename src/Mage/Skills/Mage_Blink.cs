using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZallaRex.AnimationHelpers;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Blink: the Mage vanishes and reappears further ahead, toward the crosshair. The way there is
    /// walked a metre at a time along the ground, so walls and slopes too steep to climb stop it short,
    /// and it always lands on the ground (or the water's surface). Blink Surge, a short barrier
    /// (SE_ZallaRex_BlinkBarrier), follows.
    /// </summary>
    public sealed class Mage_Blink : MageSkill
    {
        public const string InternalName = "Mage_Blink";

        private const float Step = 1f;      // the way ahead is tested a metre at a time
        private const float Climb = 1.2f;   // the highest rise one step may take
        private const float Keep = 0.6f;    // how far from a wall it lands

        private static readonly Color Arcane = new Color(0.55f, 0.6f, 1f);
        private static readonly int WallMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "terrain", "vehicle");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> MaxAir =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        private readonly ConfigEntry<float> _surge;
        private readonly ConfigEntry<float> _surgeTime;

        public Mage_Blink()
            : base(InternalName, "Blink",
                "Vanish and reappear further ahead, toward where you're aiming. Walls and slopes too steep to " +
                "climb stop you short, and you always land on your feet. Blink Surge then shields you for a " +
                "moment, absorbing some damage.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Distance (m)", 12f, "How far you blink (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Distance (m)", 20f, "How far you blink (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 20f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 30f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 15f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 10f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 12, "Required Level");
            _surge = Cfg("Blink Surge Absorb (percent of max Eitr)", 15f,
                "After a blink, Blink Surge absorbs damage up to this share of your max Eitr. 0 = no Blink Surge.");
            _surgeTime = Cfg("Blink Surge Duration (s)", 4f, "How long Blink Surge lasts.");
            SetAnimation(CastAnimations.CastAnim.MageBuff, 0.1f, "");
        }

        public override Color SkillColor => Arcane;

        public override void Execute(Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            Vector3 from = p.transform.position;
            Vector3 to = Destination(p, ZallarexUtils.CalculateSkillValue(this, -1));
            MageFx.ElementBlast(from + Vector3.up, Arcane, Color.white, true);
            Move(p, to);
            MageFx.ElementBlast(to + Vector3.up, Arcane, Color.white, true);

            int absorb = Mathf.RoundToInt(p.GetMaxEitr() * Mathf.Max(0f, _surge.Value) / 100f);
            if (absorb > 0 && _surgeTime.Value > 0f)
                p.GetSEMan().AddStatusEffect(SE_ZallaRex_BlinkBarrier.Hash, true, absorb, _surgeTime.Value);
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
        }

        /// <summary>Where a blink of up to <paramref name="range"/> metres toward the crosshair lands.</summary>
        private static Vector3 Destination(Player p, float range)
        {
            Vector3 from = p.transform.position;
            Vector3 flat = AimPoint(p, range + 10f, out Character enemy) - from;
            flat.y = 0f;
            Vector3 dir = flat.sqrMagnitude > 0.01f ? flat.normalized : p.transform.forward;
            // An enemy under the crosshair is met in front of it, not inside it.
            float dist = Mathf.Min(range, flat.magnitude - (enemy != null ? enemy.GetRadius() + 0.5f : 0f));
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;

            Vector3 at = from;
            for (float gone = 0f; gone < dist - 0.05f;)
            {
                float step = Mathf.Min(Step, dist - gone);
                if (Physics.Raycast(at + Vector3.up * Climb, dir, out RaycastHit wall, step + Keep, WallMask))
                {
                    // A wall ahead: the last step ends short of it.
                    step = wall.distance - Keep;
                    if (step < 0.05f) break;
                    dist = gone + step;
                }
                Vector3 next = at + dir * step;
                if (!Physics.Raycast(next + Vector3.up * (Climb + 1f), Vector3.down, out RaycastHit ground, 60f, WallMask)) break;
                float y = Mathf.Max(ground.point.y, water);
                if (y - at.y > Climb) break;
                at = new Vector3(next.x, y, next.z);
                gone += step;
            }
            return at;
        }

        private static void Move(Player p, Vector3 to)
        {
            Vector3 look = to - p.transform.position;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(look.normalized);
            p.transform.position = to;
            Rigidbody body = Body(p);
            if (body != null)
            {
                body.position = to;
                body.linearVelocity = Vector3.zero;
            }
            MaxAir(p) = to.y;   // no fall is measured from before the blink
        }

        public override string GetSpecialTags() => "<color=#9fb0ff>Movement, Instant, Absorb Shield</color>";

        public override string BuildDescription()
        {
            float pct = _surge.Value;
            return Describe("Distance", "m", false, null, pct > 0f && _surgeTime.Value > 0f
                ? "Blink Surge: absorbs " + Fmt(pct) + "% of your max Eitr in damage for " + Fmt(_surgeTime.Value) + "s"
                : null);
        }
    }
}
