/*
 * Runs a targeted area skill from aim to collapse. Execute starts an aiming coroutine. When that
 * aim yields a target, Execute starts the cooldown, sends the effect through SingularityNet, and
 * starts a local Damage coroutine that hits enemies and, if enabled, chops wood every tick. Every
 * rank-scaled value is a lerp between a min and a max config entry by the 0-to-1 factor from T.
 * SingularityNet registers one routed RPC handler, again after each Game.Start, and falls back to
 * creating the effect locally when no routed RPC instance exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Opens a singularity at the marked spot and holds it for its whole
    /// duration. It drags every enemy caught inside toward its heart and
    /// hurts it every tick while it is open.
    ///
    /// For the whole time it is open it also tears down every tree and log
    /// inside it. What it cuts is decided by the skill's rank, from beech,
    /// fir and pine up to Yggdrasil shoots.
    /// </summary>
    public sealed class Mage_Singularity : MageSkill
    {
        public const string InternalName = "Mage_Singularity";

        private readonly ConfigEntry<float> _minRange;
        private readonly ConfigEntry<float> _maxRange;
        private readonly ConfigEntry<float> _tick;
        private readonly ConfigEntry<float> _pull;
        private readonly ConfigEntry<float> _minChop;
        private readonly ConfigEntry<float> _maxChop;
        private readonly ConfigEntry<bool> _fellTrees;
        internal static ConfigEntry<string> CastSound;
        internal static ConfigEntry<string> OrbSound;
        internal static ConfigEntry<bool> PullsPlayers;
        internal static ConfigEntry<float> CasterPull;
        private readonly ConfigEntry<string> _type;

        private static readonly Collider[] Overlaps = new Collider[512];

        // Layers the trees and logs are searched on.
        private static int _treeMask;
        public Mage_Singularity() : base(InternalName, "Singularity",
            "Hold to aim, release to open a singularity at the marked spot. It drags every enemy around it into its heart, crushing them every second until it collapses, and tears down the trees caught inside. Right-click while aiming to cancel.")
        {
            // Each stat is stored as a min-rank and max-rank pair, and the shared helpers and the
            // local lerps below interpolate between the two by rank.
            _definition.MinLvlValue = Cfg("MIN Lvl Damage Per Second", 40f, "Damage each second to each enemy inside (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Damage Per Second", 126f, "Damage each second to each enemy inside (Max Lvl)");
            _definition.MinLvlDuration = Cfg("MIN Lvl Duration", 8f, "How long it lasts, in seconds (Min Lvl)");
            _definition.MaxLvlDuration = Cfg("MAX Lvl Duration", 8f, "How long it lasts, in seconds (Max Lvl)");
            _definition.MinLvlAoE = Cfg("MIN Lvl Pull Radius (m)", 8, "How far it reaches (Min Lvl). The pull reaches 5% further than the damage.");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Pull Radius (m)", 15, "How far it reaches (Max Lvl). 15 since the update after 0.1.30 (was 20).");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 30f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 60f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 40f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 26f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 30, "Required Level");
            _minRange = Cfg("MIN Lvl Cast Range (m)", 40f, "How far away you can open it (Min Lvl)");
            _maxRange = Cfg("MAX Lvl Cast Range (m)", 60f, "How far away you can open it (Max Lvl)");
            _tick = Cfg("Seconds Between Hits", 1f, "How often enemies inside take damage (damage per second stays the same).");
            _pull = Cfg("Pull Strength", 1f, "How hard enemies are dragged in. 1 = the Black Hole's pull, 0 = no pull.");
            _type = Cfg("Damage Type", "blunt", "blunt, spirit, lightning, fire or frost.");
            // Static, unlike most entries, so these values can be read without an instance of the
            // skill.
            PullsPlayers = Cfg("Pulls Players", true, "The Mage who opened it is dragged toward the centre too, at \"Pull on the caster\" of the pull. Other players are never pulled.");
            CasterPull = Cfg("Pull on the caster", 0.5f, "How hard the Mage who opened it is dragged, as a share of Pull Strength (0.5 = half). Other players are never pulled.");

            _fellTrees = Cfg("Fells Trees", true,
                "Chop trees and logs inside once a second. What it can cut grows with rank.");
            _minChop = Cfg("MIN Lvl Chop Per Second", 20f, "Chop damage to trees and logs each second (Min Lvl)");
            _maxChop = Cfg("MAX Lvl Chop Per Second", 100f, "Chop damage each second (Max Lvl)");

            SetReleaseAnimation("MagicAttackDirect2H01");
            _definition.AnimationTime = 0f;
        }

        public override Color SkillColor
        {
            get
            {
                return new Color(0.6f, 0.35f, 1f);
            }
        }

        public override bool CanExecute()
        {
            // The skill cannot be started without a local player or while the player is in water.
            return Player.m_localPlayer != null && !ZallarexUtils.InWater();
        }
        /// <summary>
        /// Maps a rank to 0..1 for the lerps, where a negative level means the current Level. With
        /// MaxLevel 10, level 4 gives (4-1)/9 = 0.333. Level 0 is raised to 1 and gives 0, and
        /// InverseLerp clamps ranks above the max to 1. The upper bound is at least 2, so with
        /// MaxLevel 1 every rank stays at the min values.
        /// </summary>
        private float T(int level)
        {
            if (level < 0)
            {
                level = Level;
            }
            return Mathf.InverseLerp(1, Mathf.Max(2, MaxLevel), Mathf.Max(1, level));
        }

        internal float RangeAt(int level)
        {
            // With the defaults at level 4 of 10, 40 + 20 × 0.333 = 46.7 m, before WithRange
            // adjusts it.
            return WithRange(Mathf.Lerp(_minRange.Value, _maxRange.Value, T(level)));
        }

        internal float ChopAt(int level)
        {
            // With the defaults at level 4 of 10, 20 + 80 × 0.333 = 46.7 chop per second.
            return Mathf.Lerp(_minChop.Value, _maxChop.Value, T(level));
        }

        /// <summary>
        /// The tool tier it cuts with: 1 beech, fir and pine, 2 adds birch
        /// and oak, 3 adds ancient trees, 4 adds Yggdrasil shoots. Spread
        /// over the ranks rather than jumping at one of them.
        /// </summary>
        internal int TierAt(int level)
        {
            // Multiplying by 3.999 instead of 4 keeps T = 1 at tier 4 rather than 5. With MaxLevel
            // 10, ranks 1–3 give tier 1, ranks 4–5 give tier 2, ranks 6–7 give tier 3 and ranks
            // 8–10 give tier 4. For example, rank 6 gives 0.556 × 3.999 = 2.22, which floors to 2,
            // so tier 3.
            return 1 + Mathf.FloorToInt(T(level) * 3.999f);
        }

        public override void Execute(Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            // The radius is computed once before aiming, so the aim marker, the broadcast effect
            // and the damage all use the same value.
            float radius = ZallarexUtils.CalculateSkillAoe(this, -1);
            Plugin.Instance.StartCoroutine(MageAim.Run(p, RangeAt(-1), radius, new Color(0.65f, 0.4f, 1f), stopCondition, Caster.Defer(),
                delegate (Vector3 target)
                {
                    PlayRelease(p);
                    StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
                    float duration = ZallarexUtils.CalculateSkillDuration(this, -1);
                    // The centre is raised 1.5 m above the marked point, and that one raised point
                    // is passed to both the effect and the damage coroutine.
                    Vector3 c = target + Vector3.up * 1.5f;
                    // A negative pull setting is clamped to 0.
                    SingularityNet.Broadcast(c, radius, duration, Mathf.Max(0f, _pull.Value));
                    // The tick is floored at 0.1 s so that a zero or negative setting cannot make
                    // the damage run every frame. Passing 0 chop when felling is off makes Damage
                    // skip Chop entirely.
                    Plugin.Instance.StartCoroutine(Damage(p, c, ZallarexUtils.CalculateSkillValue(this, -1), duration, radius, Mathf.Max(0.1f, _tick.Value), _type.Value, _fellTrees.Value ? ChopAt(-1) : 0f, TierAt(-1)));
                }));
        }

        private static IEnumerator Damage(Player p, Vector3 center, float dps, float duration, float radius, float tick, string type, float chop, int tier)
        {
            // The timer starts at one full tick, so the first hit lands one tick after opening,
            // not at once.
            float timer = tick;
            float t = 0f;
            // The loop also stops early if the caster object is gone. The closing effects below
            // still play in that case.
            while (t < duration && p != null)
            {
                timer -= Time.deltaTime;
                if (timer <= 0f)
                {
                    // Adding the tick, rather than resetting the timer to it, carries a frame's
                    // overshoot into the next interval, so hits stay on schedule. Damage per hit
                    // scales with the tick: 40 dps at a 0.5 s tick gives 20 per hit.
                    timer += tick;
                    float per = dps * tick;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (!IsEnemy(c))
                        {
                            continue;
                        }
                        // Adding the character's own radius lets large bodies whose centre is just
                        // outside the circle still be hit.
                        if (Vector3.Distance(c.transform.position, center) > radius + c.GetRadius())
                        {
                            continue;
                        }
                        HitData hit = new HitData();
                        // A null or unrecognised type string falls through to blunt.
                        switch ((type ?? "").ToLowerInvariant())
                        {
                            case "spirit":
                                hit.m_damage.m_spirit = per;
                                break;
                            case "lightning":
                                hit.m_damage.m_lightning = per;
                                break;
                            case "fire":
                                hit.m_damage.m_fire = per;
                                break;
                            case "frost":
                                hit.m_damage.m_frost = per;
                                break;
                            default:
                                hit.m_damage.m_blunt = per;
                                break;
                        }
                        hit.m_point = c.GetCenterPoint();
                        hit.m_ranged = true;
                        // The hit direction points toward the centre. Within 0.1 m of it (squared
                        // distance 0.01), it points up instead to avoid normalising a near-zero
                        // vector.
                        hit.m_dir = (center - c.transform.position).sqrMagnitude > 0.01f
                            ? (center - c.transform.position).normalized : Vector3.up;
                        // Zero push keeps the hits from knocking enemies away from the centre.
                        hit.m_pushForce = 0f;
                        // Light stagger, so constant hits do not tie the
                        // enemy down for the whole duration.
                        hit.m_staggerMultiplier = 0.3f;
                        SpellHit(c, hit, SpellPower.Share(InternalName), InternalName);
                    }
                    if (chop > 0f)
                    {
                        // Chop per second is converted to per-tick damage in the same way as the
                        // enemy damage.
                        Chop(p, center, radius, chop * tick, tier);
                    }
                }
                yield return null;
                t += Time.deltaTime;
            }
            MageFx.Impact("StaffLightning", center, 1f, false);
            Fx.PlayFirst(center, "fx_GP_Activation");
        }

        /// <summary>
        /// Cuts down trees and logs in the area. Each one is struck with chop
        /// damage at the given tool tier, and each one is hit once per tick
        /// however many colliders it has.
        /// </summary>
        private static void Chop(Player p, Vector3 center, float radius, float chop, int tier)
        {
            // The mask is built on first use and cached in the static field.
            if (_treeMask == 0)
            {
                _treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small");
            }
            // The set is rebuilt every call, so each destructible is hit at most once per tick
            // even when several of its colliders overlap.
            HashSet<IDestructible> hit = new HashSet<IDestructible>();
            // The sphere is raised 1 m. The 512-slot buffer is static and shared, so only up to
            // 512 colliders are seen per call, and the contents are valid only until the next
            // query.
            int n = Physics.OverlapSphereNonAlloc(center + Vector3.up, radius, Overlaps, _treeMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = Overlaps[i];
                if (col == null)
                {
                    continue;
                }
                IDestructible d = col.GetComponentInParent<IDestructible>();
                // Destructibles that MageFx.IsWoody rejects are skipped, as are ones already
                // struck this tick, since Add returns false for those.
                if (!MageFx.IsWoody(d) || !hit.Add(d))
                {
                    continue;
                }
                HitData data = new HitData();
                data.m_damage.m_chop = chop;
                data.m_toolTier = (short)tier;
                // If the closest-point lookup throws, the collider's transform position is used as
                // the hit point instead.
                try
                {
                    data.m_point = Warrior.VisualFx.SafeClosestPoint(col, center);
                }
                catch
                {
                    data.m_point = col.transform.position;
                }
                // The direction points outward from the centre, with forward as the fallback when
                // the hit point is nearly on the centre.
                data.m_dir = (data.m_point - center).sqrMagnitude > 0.01f ? (data.m_point - center).normalized : Vector3.forward;
                data.m_hitCollider = col;
                data.SetAttacker(p);
                // Exceptions from a single object are caught so the remaining overlaps are still
                // processed.
                try
                {
                    d.Damage(data);
                }
                catch
                {
                }
            }
        }
        public override string GetSpecialTags()
        {
            return "<color=#c9a8ff>Targeted, Area, Pull, Damage Over Time, Fells Trees</color>";
        }

        /// <summary>
        /// Builds the tooltip from per-level stats. The chop line and the cuts line appear only
        /// when felling is enabled.
        /// </summary>
        public override string BuildDescription()
        {
            StringBuilder card = new StringBuilder();
            StringBuilder calc = new StringBuilder();
            card.AppendLine(Localization.instance.Localize(Description));
            card.AppendLine();

            AppendStat(card, calc, "Damage Per Second",
                delegate (int l)
                {
                    return ZallarexUtils.CalculateSkillValue(this, l);
                }, "");
            AppendStat(card, calc, "Radius",
                delegate (int l)
                {
                    return ZallarexUtils.CalculateSkillAoe(this, l);
                }, "m");
            AppendStat(card, calc, "Cast Range",
                delegate (int l)
                {
                    return RangeAt(l);
                }, "m");
            AppendStat(card, calc, "Duration",
                delegate (int l)
                {
                    return ZallarexUtils.CalculateSkillDuration(this, l);
                }, "s");

            // Uses the same 0.1 s floor and type parsing as Damage, so the per-tick figure matches
            // what is dealt.
            float tick = Mathf.Max(0.1f, _tick.Value);
            string type = (_type.Value ?? "").ToLowerInvariant();
            // The four named kinds pass -1 to AppendPowerCalc, and anything else, which Damage
            // treats as blunt, passes 0.
            bool resisted = type == "spirit" || type == "lightning" || type == "fire" || type == "frost";
            // Unlike the other lines, this figure uses CurrentLevel and not -1.
            AppendPowerCalc(card, ZallarexUtils.CalculateSkillValue(this, CurrentLevel) * tick, "Per Tick", tick, resisted ? -1f : 0f);

            if (_fellTrees.Value)
            {
                AppendStat(card, calc, "Chop Per Second",
                    delegate (int l)
                    {
                        return ChopAt(l);
                    }, "");
            }
            AppendStat(card, calc, "Cooldown",
                delegate (int l)
                {
                    return ZallarexUtils.CalculateSkillCooldown(this, l, false);
                }, "s");
            AppendStat(card, calc, "Eitr Cost",
                delegate (int l)
                {
                    return ZallarexUtils.CalculateSkillManacost(this, l, false);
                }, "");

            if (_fellTrees.Value)
            {
                // Index 0 is an empty placeholder, so the names line up with tiers 1–4 directly,
                // and the clamp keeps the index inside the array.
                string[] tierNames = { "", "beech, fir and pine", "+ birch and oak", "+ ancient trees", "+ Yggdrasil shoots" };
                card.AppendLine("Cuts: " + tierNames[Mathf.Clamp(TierAt(-1), 1, 4)]);
            }

            return FinishDescription(card, calc);
        }
    }

    internal static class SingularityNet
    {
        private const string Rpc = "ZallaRex_Singularity";
        private static bool _registered;

        internal static void Register()
        {
            // If no routed RPC instance exists yet, the flag stays false, so a later call tries to
            // register again.
            if (_registered || ZRoutedRpc.instance == null)
            {
                return;
            }
            _registered = true;
            ZRoutedRpc.instance.Register<Vector3, float, float, float>(Rpc, delegate (long sender, Vector3 center, float radius, float duration, float pull)
            {
                // The last argument is true only on the client that sent the RPC, which lets the
                // effect tell the caster's own copy apart.
                SingularityFx.Create(center, radius, duration, pull, ZNet.GetUID() == sender);
            });
        }

        internal static void Broadcast(Vector3 center, float radius, float duration, float pull)
        {
            Register();
            if (ZRoutedRpc.instance != null)
            {
                // Target 0L is passed as the receiver for the routed call, and the same handler
                // runs on every receiver.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { center, radius, duration, pull });
                return;
            }
            // Without a routed RPC instance, the effect is created only locally and marked as the
            // caster's.
            SingularityFx.Create(center, radius, duration, pull, true);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            private static void Postfix()
            {
                // Clearing the flag before registering lets the handler be registered on whatever
                // routed RPC instance exists when a game starts, even if an earlier session
                // already set the flag.
                _registered = false;
                Register();
            }
        }
    }
}
